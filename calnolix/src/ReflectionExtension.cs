/*
 * Reflection utilities that look up types by name across the assemblies loaded in the current
 * AppDomain, list and filter methods, read parameter types, convert strings to typed values
 * through TypeDescriptor converters and invoke methods by name. GetType is the shared lookup
 * behind GetGenericType and the XML reader. ConvertToObjectByType reaches the generic
 * ConvertToObject by reflecting on this class. InvokeMethod returns null instead of throwing
 * unless throwException is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

namespace calnolix
{
    public static class ReflectionExtension
    {
        public const string Path_BinFolder = @"bin";

        public static IEnumerable<Assembly> GetAppDomainAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <summary>
        /// ApplicationBaseDirectory
        /// </summary>
        public static string GetApplicationBaseDirectory(this object anyObject)
        {
            return GetApplicationBaseDirectory();
        }

        /// <summary>
        /// ApplicationBaseDirectory
        /// </summary>
        public static string GetApplicationBaseDirectory()
        {
            var result = AppDomain.CurrentDomain.BaseDirectory;
            // HttpRuntime.AppDomainAppVirtualPath is set only under ASP.NET hosting, where the
            // base directory is the application root, so the bin folder is appended; elsewhere the
            // base directory is returned unchanged.
            result = (!string.IsNullOrWhiteSpace(HttpRuntime.AppDomainAppVirtualPath)) ? Path.Combine(result, Path_BinFolder) : result;
            return result;
        }

        /// <summary>
        /// The first match in load order wins. Assembly.GetType(string) needs the
        /// namespace-qualified name (backtick form such as List`1 for generic definitions) and
        /// returns null when the type is absent, so an unknown name gives null.
        /// </summary>
        public static Type GetType(string typeName)
        {
            var assemblies = GetAppDomainAssemblies();
            if (assemblies != null)
                foreach (var assembly in assemblies)
                {
                    var retValue = assembly.GetType(typeName);
                    if (retValue != null)
                        return retValue;
                }
            return null;
        }


        /// <summary>
        /// Each argument name is resolved on its own with GetType; if the definition is not found,
        /// the null-conditional call gives null instead of throwing.
        /// </summary>
        public static Type GetGenericType(string typeName, string[] genericTypeNames)
        {
            Type genericType = null;

            var genericTypeModel = GetType(typeName);

            var genericParameterTypes = new List<Type>();
            foreach (var genericParameterTypeName in genericTypeNames)
            {
                genericParameterTypes.Add(GetType(genericParameterTypeName));
            }
            genericType = genericTypeModel?.MakeGenericType(genericParameterTypes.ToArray());

            return genericType;
        }


        public static IEnumerable<string> GetPropertyNames(object obj)
        {
            IEnumerable<string> result = null;
            if (obj != null)
            {
                // The sequence is lazy and covers public properties only; a null object gives
                // null, not an empty sequence.
                result = obj.GetType().GetProperties().Select(one => one.Name);
            }
            return result;
        }

        /// <summary>
        /// Without a filter or an IncludedAttribute, every public method from GetMethods is
        /// returned, including inherited ones such as ToString.
        /// </summary>
        public static List<MethodInfo> GetMethodsFromType(Type type, MethodFiltering methodAccessFiltering = null)
        {
            var result = new List<MethodInfo>();
            if (type != null)
            {
                if (methodAccessFiltering == null)
                {
                    methodAccessFiltering = new MethodFiltering()
                    {
                    };
                }

                var methodInfoList = type.GetMethods();

                foreach (var methodInfo in methodInfoList)
                {
                    if (methodAccessFiltering.IncludedAttribute == null || methodInfo.HasAttribute(methodAccessFiltering.IncludedAttribute))
                    {
                        result.Add(methodInfo);
                    }
                }


            }
            return result;
        }

        public static Type GetParameterTypeFromMethodInfo(MethodInfo methodInfo, int index = 0)
        {
            Type result = null;
            if (methodInfo != null)
            {
                var parameterInfos = methodInfo.GetParameters();
                // An index past the last parameter gives null instead of throwing.
                if (parameterInfos != null && index < parameterInfos.Length)
                {
                    result = parameterInfos[index].ParameterType;
                }
            }
            return result;
        }

        public static Type GetParameterTypeFromMethodInfo(MethodInfo methodInfo, string parameterName)
        {
            Type result = null;
            if (methodInfo != null && !string.IsNullOrWhiteSpace(parameterName))
            {
                var parameterInfos = methodInfo.GetParameters();
                // Name matching is exact and case-sensitive; no match gives null.
                result = parameterInfos.Where(one => one.Name.Equals(parameterName)).Select(
                        one => one.ParameterType).FirstOrDefault();
            }
            return result;
        }

        /// <summary>
        /// Method has attribute [T]
        /// </summary>
        public static bool HasAttribute<T>(this MethodInfo method) where T : Attribute
        {
            return method != null && method.GetCustomAttribute<T>() != null;
        }


        /// <summary>
        /// Method has attribute [attribute]
        /// </summary>
        public static bool HasAttribute(this MethodInfo method, Attribute attribute)
        {
            // Only the runtime type of the passed attribute is compared; its property values play
            // no part.
            return method != null && method.GetCustomAttribute(attribute.GetType()) != null;
        }


        /// <summary>
        /// Get file version of the executing assembly
        /// </summary>
        public static string GetAssemblyVersion(this object anyObject)
        {
            Assembly assemblyObject = Assembly.GetExecutingAssembly();
            // Reads the Win32 file version of the file holding this class's assembly, not the
            // caller's. That value can differ from the assembly version.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyObject.Location);
            return fvi.FileVersion;
        }


        public static string GetTypeName(this Type type)
        {
            string result = string.Empty;
            if (type != null)
            {
                if (type.IsGenericType)
                {
                    var genericTypeNames = new System.Text.StringBuilder();
                    foreach (var genericType in type.GetGenericArguments())
                    {
                        genericTypeNames.Append(genericType.GetTypeName() + ",");
                    }
                    if (genericTypeNames.Length > 0)
                    {
                        genericTypeNames.Remove(genericTypeNames.Length - 1, 1);
                    }
                    // Example: Dictionary<string, List<int>> has Name Dictionary`2, so the
                    // backtick suffix is cut and the arguments are rendered recursively, giving
                    // Dictionary<String,List<Int32>>. The trailing comma from the loop was removed
                    // just above.
                    result = string.Format("{0}<{1}>", type.Name.Split('`')[0], genericTypeNames.ToString());
                }
                else
                {
                    result = type.Name;
                }
            }
            return result;
        }


        public static object ConvertToObjectByType(Type type, string value)
        {
            // Lookup by name works because ConvertToObject has a single overload here.
            // MakeGenericMethod lets a Type known only at runtime choose the converter, and
            // exceptions from the call arrive wrapped in TargetInvocationException.
            MethodInfo convertMethod = typeof(ReflectionExtension).GetMethod("ConvertToObject");
            MethodInfo method = convertMethod.MakeGenericMethod(new Type[] { type });
            return method.Invoke(null, new object[] { value });
        }


        public static T ConvertToObject<T>(this string value)
        {
            try
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));
                // For example, int with "42" gives 42 through the Int32 converter. A type whose
                // converter cannot read strings gives default(T): null for reference types and
                // zero or its equivalent for value types.
                if (converter != null && converter.CanConvertFrom(typeof(string)))
                {
                    return (T)converter.ConvertFromString(value);
                }
                return default(T);
            }
            catch (Exception exception)
            {
                // A converter failure, such as "abc" to int, is rethrown with the input and the
                // target type name, and the original becomes the inner exception.
                throw new Exception(string.Format("Failed to convert from string[\"{0}\"] to object[{1}].", value.GetStringValue(), typeof(T).FullName), exception);
            }
        }


        /// <summary>
        /// Dynamic invoke type method.
        /// </summary>
        public static object InvokeMethod(Type objectType, object instance, string methodName, object[] invokeParameters, Type[] genericTypes = null, bool throwException = false)
        {
            try
            {
                if (objectType == null && instance == null)
                {
                    throw new InvalidCastException("Neither objectType or instance is valid.");
                }

                if (objectType == null)
                {
                    objectType = instance.GetType();
                }

                // GetMethod(string) sees public methods only and throws AmbiguousMatchException
                // for overloaded names. That exception and the null check below both land in the
                // catch, so without throwException a missing method just returns null.
                var method = objectType.GetMethod(methodName);
                method.CheckNullObject("methodName");
                if (!method.IsStatic)
                {
                    instance.CheckNullObject("instance");
                }
                else
                {
                    // A static method is invoked with a null target even when an instance was
                    // passed.
                    instance = null;
                }

                if (method.IsGenericMethod)
                {
                    // genericTypes must be non-null, and its length must match the method's type
                    // parameters or MakeGenericMethod throws into the catch.
                    genericTypes.CheckNullObject("genericTypes");
                    method = method.MakeGenericMethod(genericTypes);
                }

                return method.Invoke(instance, invokeParameters);
            }
            catch (Exception exception)
            {
                if (throwException)
                {
                    throw new InvalidOperationException(string.Format("InvokeMethod of [{0}] in [{1}]",
                        methodName.GetStringValue(), objectType == null ? "null" : objectType.FullName), exception);
                }
            }
            // Null is returned both for void methods and for swallowed failures, so callers cannot
            // tell the two apart.
            return null;
        }

    }
}
