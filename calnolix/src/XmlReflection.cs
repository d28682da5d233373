/*
 * Builds objects from XML. Each element names a type in its Type attribute and either gives a
 * Value attribute to convert from string, or child Object elements that set properties by Name
 * plus Method elements that call methods on the new instance. ParseToObject is the recursive core:
 * XmlToObject calls it for the root, and FillObjectProperties and InvokeMethod call it again for
 * each child Object element, so nesting follows the XML. Without throwException, failures leave
 * nulls or unset properties instead of propagating; with it, they are wrapped in
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace calnolix
{
    public static class XmlReflection
    {
        /// <summary>
        /// Matches a closed generic type's full name. TypeName captures the definition with its
        /// backtick arity, such as Namespace.Pair`2, and GenericTypeName captures the text up to
        /// the last closing square bracket.
        /// </summary>
        private static Regex genericClassRegex = new Regex(@"(?<TypeName>([\w\.]+`([0-9]+)))\[(?<GenericTypeName>(([\w\.\[\],`]+)))\]", RegexOptions.Compiled);
        /// <summary>
        /// Matches a method name followed by angle-bracketed type names, such as
        /// Add&lt;System.String,System.Int32&gt;, and captures the name and the comma-separated
        /// list.
        /// </summary>
        private static Regex genericMethodRegex = new Regex(@"(?<MethodName>([\w]+))<(?<GenericTypes>(([\w\.\[\],`]+)))>", RegexOptions.Compiled);

        public const string XmlNode_ObjectItem = "Object";
        public const string XmlNode_MethodItem = "Method";

        public const string XmlAttribute_Type = "Type";
        public const string XmlAttribute_Value = "Value";
        public const string XmlAttribute_Name = "Name";

        /// <summary>
        /// Assemblies default to those loaded in the AppDomain. Type lookup itself goes through
        /// ReflectionExtension.GetType, which searches the AppDomain, so the list is only passed
        /// along and null-checked.
        /// </summary>
        public static object XmlToObject(XElement xmlNode, IEnumerable<Assembly> assemblies = null, bool throwException = false)
        {

            if (assemblies == null)
                assemblies = ReflectionExtension.GetAppDomainAssemblies();
            return ParseToObject(xmlNode, assemblies == null ? ReflectionExtension.GetAppDomainAssemblies() : assemblies, throwException);
        }

        public static T XmlToObject<T>(XElement xmlNode, IEnumerable<Assembly> assemblies = null, bool throwException = false)
        {
            // The cast throws InvalidCastException when the result is not a T. It throws
            // NullReferenceException for a value-type T when parsing gave null, and throwException
            // has no effect on either.
            return (T)XmlToObject(xmlNode, assemblies, throwException);
        }

        /// <summary>
        /// Parses one element and stores it under its Name attribute, replacing any existing entry;
        /// an element without a Name is ignored.
        /// </summary>
        private static void FillObjectCollection(Dictionary<string, object> container, XElement xmlNode, IEnumerable<Assembly> assemblies, bool throwException = false)
        {
            try
            {
                container.CheckNullObject("container");
                xmlNode.CheckNullObject("xmlNode");
                assemblies.CheckNullObject("assemblies");

                var key = xmlNode.GetAttributeValue(XmlAttribute_Name);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    var value = ParseToObject(xmlNode, null, false);
                    if (container.ContainsKey(key))
                    {
                        container[key] = value;
                    }
                    else
                    {
                        container.Add(key, value);
                    }

                }
            }
            catch (Exception exception)
            {
                if (throwException)
                {
                    throw new InvalidOperationException(
                        "Failed to FillObjectCollection, Data: " + xmlNode.ToString() + "\n\r", exception);
                }
            }
        }

        private static void FillObjectProperties(Type containerType, object container, XElement objectRootNode, IEnumerable<Assembly> assemblies, bool throwException = false)
        {
            {
                try
                {
                    containerType.CheckNullObject("containerType");
                    container.CheckNullObject("container");
                    objectRootNode.CheckNullObject("objectRootNode");
                    assemblies.CheckNullObject("assemblies");
                    // Only direct child Object elements set properties; Method children are left
                    // to InvokeMethods, which ParseToObject calls after this.
                    foreach (var objectNode in objectRootNode.Elements(XmlNode_ObjectItem))
                    {
                        var propertyName = objectNode.GetAttributeValue(XmlAttribute_Name);
                        if (!string.IsNullOrWhiteSpace(propertyName))
                        {
                            // Type.GetProperty(string) finds public properties by case-sensitive
                            // name; an unknown name is skipped unless throwException is set.
                            var propertyInfo = containerType.GetProperty(propertyName);
                            if (propertyInfo != null)
                            {
                                var propertyValue = ParseToObject(objectNode, assemblies, throwException);
                                // A child that parses to null, such as one without a Type
                                // attribute, leaves the property at whatever the constructor set.
                                if (propertyValue != null)
                                {
                                    // SetValue throws when the parsed value does not fit the
                                    // property type. The exception leaves the loop, so the
                                    // remaining properties of this object are not set.
                                    propertyInfo.SetValue(container, propertyValue);
                                }
                            }
                            else
                            {
                                if (throwException)
                                {
                                    throw new InvalidOperationException(
                                        "Failed to FillObjectProperties. Property is not found for: " +
                                        propertyName);
                                }
                            }
                        }
                        else
                        {
                            if (throwException)
                            {
                                throw new InvalidOperationException(
                                    "Failed to FillObjectProperties caused by name of property is null or empty. Xml:" + objectNode.ToString() + "\n\r");
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (throwException)
                    {
                        throw new InvalidOperationException(
                            string.Format("Failed to FillObjectProperties. Type: [{0}], Xml: [{1}].\n\r",
                                containerType.FullName, objectRootNode.ToString()), exception);
                    }
                }
            }
        }

        private static void InvokeMethods(object container, XElement containerObjectXml, IEnumerable<Assembly> assemblies, bool throwException = false)
        {
            try
            {
                containerObjectXml.CheckNullObject("containerObjectXml");
                container.CheckNullObject("container");
                assemblies.CheckNullObject("assemblies");

                var methodXmlNodes = containerObjectXml.Elements(XmlNode_MethodItem);
                if (methodXmlNodes != null)
                {
                    foreach (var methodXmlNode in methodXmlNodes)
                    {
                        InvokeMethod(container, methodXmlNode, assemblies, throwException);
                    }
                }
            }
            catch (Exception exception)
            {
                // This catch rethrows whatever throwException says; ParseToObject's own catch then
                // decides whether the error surfaces.
                throw new InvalidOperationException("InvokeMethods", exception);
            }
        }

        private static void InvokeMethod(object container, XElement methodNode, IEnumerable<Assembly> assemblies, bool throwException = false)
        {
            try
            {
                methodNode.CheckNullObject("methodNode");
                container.CheckNullObject("container");

                var methodName = methodNode.GetAttributeValue(XmlAttribute_Name);
                if (!string.IsNullOrWhiteSpace(methodName))
                {
                    string[] genericTypeNames = null;
                    var genericTypes = new List<Type>();
                    var methodParameters = new List<object>();
                    // A name like Add<System.String> splits into Add and its type-name list. Names
                    // that do not resolve are dropped, so the array can be shorter than the
                    // method's type-parameter count.
                    if (GetGenericMethod(methodName, out methodName, out genericTypeNames))
                    {
                        foreach (var genericTypeName in genericTypeNames)
                        {
                            Type type = ReflectionExtension.GetType(genericTypeName);
                            if (type != null)
                            {
                                genericTypes.Add(type);
                            }
                        }
                    }

                    // Parameters come from child Object elements in document order and are passed
                    // by position; their Name attribute is not used here.
                    foreach (var parameterNode in methodNode.Elements(XmlNode_ObjectItem))
                    {
                        var parameterValue = ParseToObject(parameterNode, assemblies, throwException);
                        methodParameters.Add(parameterValue);
                    }

                    // A null type makes InvokeMethod use the container's runtime type. The return
                    // value is discarded, so these calls matter only for their effect on the
                    // container.
                    ReflectionExtension.InvokeMethod(null, container, methodName, methodParameters.ToArray(), genericTypes.ToArray(), throwException);
                }
            }
            catch (Exception exception)
            {
                if (throwException)
                {
                    throw new InvalidOperationException(string.Format("Failed to invoke method for [{0}] with xml [{1}].",
                       container.GetType().ToString(), methodNode.ToString()), exception);
                }
            }

        }

        private static IEnumerable<Assembly> GetApplicationAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        /// <summary>
        /// Example: &lt;Object Type="System.Int32" Value="5"/&gt; resolves Int32 and converts "5"
        /// to a boxed 5. A missing or unknown Type attribute returns null at once.
        /// </summary>
        private static object ParseToObject(XElement xmlNode, IEnumerable<Assembly> assemblies = null, bool throwException = false)
        {
            object returnObject = null;
            Type objectType = null;
            bool assignFields = false;
            try
            {
                xmlNode.CheckNullObject("xmlNode");
                var objectTypeName = xmlNode.GetAttributeValue(XmlAttribute_Type);

                if (string.IsNullOrEmpty(objectTypeName))
                {
                    return returnObject;
                }
                else
                {
                    try
                    {
                        objectType = ReflectionExtension.GetType(objectTypeName);
                    }
                    catch (Exception exception)
                    {
                        if (throwException)
                        {
                            throw new Exception("Failed to get type for [" + objectTypeName.GetStringValue() + "]", exception);
                        }
                        return returnObject;
                    }
                }

                if (objectType == null)
                {
                    return returnObject;
                }

                var objectValue = xmlNode.GetAttributeValue(XmlAttribute_Value);

                // Strings skip conversion, so a missing Value attribute gives an empty string, not
                // null.
                if (objectType == typeof(string))
                {
                    return objectValue;
                }

                // A reference type without a string converter converts to null, which picks one of
                // two fallbacks. Child elements mean build through the parameterless constructor
                // and fill from the XML; otherwise the object is built from the Value text.
                returnObject = ReflectionExtension.ConvertToObjectByType(objectType, objectValue);
                if (returnObject == null)
                {
                    if (xmlNode.HasElements)
                    {
                        assignFields = true;
                    }
                    else
                    {
                        // try to create instance with value by constructor or by [Value] property
                        returnObject = TryCreateObjectWithValue(objectType, xmlNode.GetAttributeValue(XmlAttribute_Value));
                    }
                }


                if (assignFields)
                {
                    try
                    {
                        // Without throwException, a failed construction such as a missing
                        // parameterless constructor is swallowed and leaves null, so no filling
                        // happens. With it, the exception reaches the outer catch and is wrapped.
                        returnObject = Activator.CreateInstance(objectType);
                    }
                    catch when (!throwException)
                    { }
                    if (returnObject != null)
                    {
                        FillObjectProperties(objectType, returnObject, xmlNode, assemblies, throwException);
                        // Properties are set before methods run, so the invoked methods see the
                        // filled-in values.
                        InvokeMethods(returnObject, xmlNode, assemblies, throwException);
                    }
                }

            }
            catch (Exception exception)
            {
                if (throwException)
                {
                    throw new InvalidOperationException("ParseToObject", exception);
                }
            }

            return returnObject;
        }

        /// <summary>
        /// Tries a constructor taking the string first, then a parameterless constructor followed
        /// by setting a public Value property. A type with a parameterless constructor but no Value
        /// property comes back freshly built with the text ignored, and other failures are
        /// swallowed.
        /// </summary>
        public static object TryCreateObjectWithValue(Type type, string value)
        {
            object returnValue = null;
            // invoke type's constructor with [value] for default data formatting
            try
            {
                returnValue = Activator.CreateInstance(type, value);
            }
            catch { }


            // create instance and set the property [Value]
            if (returnValue == null)
            {
                try
                {
                    returnValue = Activator.CreateInstance(type);
                    PropertyInfo valueProperty = type.GetProperty(XmlAttribute_Value);
                    if (valueProperty != null)
                    {
                        valueProperty.SetValue(returnValue, value);
                    }
                }
                catch { }
            }

            return returnValue;
        }

        /// <summary>
        /// Get generic type name from Full name like:[calnolix.Implicity.Command.Command`2[calnolix.Implicity.Command.DataCell.XmlString[System.String],calnolix.Implicity.Command.DataCell.XmlString[calnolix.Implicity.Command.DataCell.XmlWindow]]]
        /// </summary>
        private static bool GetGenericTypeName(string fullName, out string[] genericTypeNames, out string typeName)
        {
            typeName = string.Empty;
            genericTypeNames = new string[] { };
            var match = genericClassRegex.Match(fullName);
            if (match != null && match.Success)
            {
                // The captured argument list is split on every comma, including commas inside
                // nested brackets, and empty pieces are removed.
                genericTypeNames = match.Result(@"${GenericTypeName}").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                typeName = match.Result(@"${TypeName}");
                return true;
            }
            return false;
        }

        private static bool GetGenericTypeName(string fullName)
        {
            string typeName;
            string[] genericTypeNames;
            return GetGenericTypeName(fullName, out genericTypeNames, out typeName);
        }

        private static bool GetGenericMethod(string input, out string methodName, out string[] genericTypeNames)
        {
            // When the input has no angle brackets, methodName is the input unchanged, so callers
            // can use it either way.
            methodName = input;
            genericTypeNames = new string[] { };
            var match = genericMethodRegex.Match(input);
            if (match != null && match.Success)
            {
                genericTypeNames = match.Result(@"${GenericTypes}").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                methodName = match.Result(@"${MethodName}");
                return true;
            }
            return false;
        }
    }
}
