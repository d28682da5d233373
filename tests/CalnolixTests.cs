/*
 * Exercises a reflection and XML helper library through xUnit facts, using three small fixture
 * types: a marker attribute, a Label built only from text, and a Point whose properties nest and
 * whose methods record each call. The facts build a Point graph from an XML description, resolve
 * and name types from strings, list and filter members, convert text to typed values, and invoke
 * instance, static and generic methods by name. Later facts check application metadata and XML and
 * dictionary helpers. The last fact shows that lookups which find nothing return null or are
 * skipped, unless the caller passes a flag that makes them throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace calnolix.Tests
{
    /// <summary>
    /// Empty marker attribute; only Point.Note carries it, so filtering Point's methods by it must
    /// yield exactly one method.
    /// </summary>
    public class MarkedAttribute : Attribute
    {
    }

    /// <summary>
    /// Label has no parameterless constructor, so a Label built from a Value string shows that the
    /// helpers pass the text to this constructor.
    /// </summary>
    public class Label
    {
        public Label(string text)
        {
            Text = text;
        }

        /// <summary>
        /// The private setter means Text can only come from the constructor, which is what the
        /// assertions rely on.
        /// </summary>
        public string Text { get; private set; }
    }

    public class Point
    {
        public int X { get; set; }
        public Point Inner { get; set; }
        public Label Caption { get; set; }
        /// <summary>
        /// Get-only and filled at construction; facts read it to see which methods ran and in what
        /// order.
        /// </summary>
        public List<string> Notes { get; } = new List<string>();

        [Marked]
        public void Note(string text)
        {
            Notes.Add(text);
        }

        /// <summary>
        /// Records the generic argument's short name with the value and returns that entry, e.g.
        /// Put&lt;int&gt;(5) adds and returns "Int32=5".
        /// </summary>
        public string Put<T>(T value)
        {
            Notes.Add(typeof(T).Name + "=" + value);
            return Notes.Last();
        }

        /// <summary>
        /// Static, so it serves to check invocation with a null target: Twice(4) returns 8.
        /// </summary>
        public static int Twice(int value)
        {
            return value * 2;
        }
    }

    public class CalnolixTests
    {
        /// <summary>
        /// Children with a Name set properties; a Value is text to convert, while a child without
        /// one (Inner) becomes a nested object. Method elements take their arguments from child
        /// Object elements, and the escaped angle brackets carry a generic argument in the method
        /// name.
        /// </summary>
        private const string PointXml = @"
<Object Type=""calnolix.Tests.Point"">
  <Object Name=""X"" Type=""System.Int32"" Value=""3""/>
  <Object Name=""Caption"" Type=""calnolix.Tests.Label"" Value=""top""/>
  <Object Name=""Inner"" Type=""calnolix.Tests.Point"">
    <Object Name=""X"" Type=""System.Int32"" Value=""7""/>
  </Object>
  <Method Name=""Note""><Object Type=""System.String"" Value=""n1""/></Method>
  <Method Name=""Put&lt;System.Int32&gt;""><Object Type=""System.Int32"" Value=""5""/></Method>
</Object>";

        [Fact]
        public void XmlToObject_BuildsPropertiesNestedObjectsAndCallsMethods()
        {
            var point = XmlReflection.XmlToObject<Point>(XElement.Parse(PointXml));

            Assert.Equal(3, point.X);
            Assert.Equal(7, point.Inner.X);
            Assert.Equal("top", point.Caption.Text);
            // The order follows the Method elements: Note("n1") runs first, then Put<Int32>(5).
            Assert.Equal(new[] { "n1", "Int32=5" }, point.Notes);
            Assert.Equal("v", ((Label)XmlReflection.TryCreateObjectWithValue(typeof(Label), "v")).Text);
        }

        [Fact]
        public void GetType_FindsTypesByNameAndNamesThemReadably()
        {
            Assert.Equal(typeof(Point), ReflectionExtension.GetType("calnolix.Tests.Point"));
            Assert.Null(ReflectionExtension.GetType("calnolix.Tests.NoSuchType"));

            // The open type is named with its backtick arity, and its arguments are given as a
            // separate array of full names.
            var type = ReflectionExtension.GetGenericType("System.Collections.Generic.Dictionary`2", new[] { "System.String", "calnolix.Tests.Point" });

            Assert.Equal(typeof(Dictionary<string, Point>), type);
            // Namespaces and the arity suffix are dropped, and generic arguments are named
            // recursively, as the nested List case shows.
            Assert.Equal("Dictionary<String,Point>", type.GetTypeName());
            Assert.Equal("List<List<Int32>>", typeof(List<List<int>>).GetTypeName());
        }

        [Fact]
        public void TypeMembers_AreListedAndFilteredByAttribute()
        {
            Assert.Contains("Caption", ReflectionExtension.GetPropertyNames(new Point()));

            var marked = ReflectionExtension.GetMethodsFromType(typeof(Point), new MethodFiltering { IncludedAttribute = new MarkedAttribute() });
            var method = Assert.Single(marked);
            Assert.Equal("Note", method.Name);
            Assert.True(method.HasAttribute<MarkedAttribute>());
            Assert.Contains(ReflectionExtension.GetMethodsFromType(typeof(Point)), one => one.Name == "Twice");

            var twice = typeof(Point).GetMethod("Twice");
            Assert.Equal(typeof(int), ReflectionExtension.GetParameterTypeFromMethodInfo(twice, 0));
            Assert.Equal(typeof(int), ReflectionExtension.GetParameterTypeFromMethodInfo(twice, "value"));
            // An index or parameter name that matches nothing gives null rather than an exception.
            Assert.Null(ReflectionExtension.GetParameterTypeFromMethodInfo(twice, 1));
            Assert.Null(ReflectionExtension.GetParameterTypeFromMethodInfo(twice, "other"));
        }

        [Fact]
        public void ConvertToObject_TurnsTextIntoTypedValues()
        {
            Assert.Equal(42, "42".ConvertToObject<int>());
            Assert.True("true".ConvertToObject<bool>());
            Assert.Equal(new DateTime(2026, 1, 2), ReflectionExtension.ConvertToObjectByType(typeof(DateTime), "2026-01-02"));
            // Point has no text conversion, so the result is null instead of a thrown error.
            Assert.Null(ReflectionExtension.ConvertToObjectByType(typeof(Point), "anything"));
        }

        [Fact]
        public void InvokeMethod_CallsInstanceStaticAndGenericMethods()
        {
            var point = new Point();

            // With a null type argument, the method is looked up on the instance passed in.
            ReflectionExtension.InvokeMethod(null, point, "Note", new object[] { "hi" });
            Assert.Equal(8, ReflectionExtension.InvokeMethod(typeof(Point), null, "Twice", new object[] { 4 }));
            // The final array supplies the generic argument, so Put<string>("s") runs and returns
            // "String=s".
            Assert.Equal("String=s", ReflectionExtension.InvokeMethod(typeof(Point), point, "Put", new object[] { "s" }, new[] { typeof(string) }));
            Assert.Equal(new[] { "hi", "String=s" }, point.Notes);
        }

        [Fact]
        public void ApplicationFacts_AreRead()
        {
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, ReflectionExtension.GetApplicationBaseDirectory());
            Assert.Equal("1.0.0.0", new object().GetAssemblyVersion());
            Assert.Contains(typeof(XmlReflection).Assembly, ReflectionExtension.GetAppDomainAssemblies());
        }

        [Fact]
        public void CommonExtension_ReadsXmlAndMergesDictionaries()
        {
            var element = XElement.Parse("<a Name=\"n\"><b/></a>");
            Assert.Equal("n", element.GetAttributeValue("Name"));
            // A missing attribute reads as an empty string, not null.
            Assert.Equal(string.Empty, element.GetAttributeValue("Missing"));
            Assert.True(element.HasElements("b"));
            Assert.False(element.HasElements("c"));
            Assert.False(((XElement)null).HasElements());

            var values = new Dictionary<string, int> { { "a", 1 } };
            // Merge overwrites existing keys and adds new ones: "a" goes from 1 to 2 and "b" is
            // added.
            values.Merge(new Dictionary<string, int> { { "a", 2 }, { "b", 3 } });
            Assert.Equal(new Dictionary<string, int> { { "a", 2 }, { "b", 3 } }, values);

            Assert.Equal(string.Empty, ((object)null).GetStringValue());
            Assert.Equal("5", 5.GetStringValue());
            // The thrown message includes the given name in square brackets.
            Assert.Contains("[thing]", Assert.Throws<NullReferenceException>(() => ((object)null).CheckNullObject("thing")).Message);
        }

        [Fact]
        public void Failures_AreThrownOnlyWhenAskedFor()
        {
            // Unlike the nullable lookups, a failed text conversion throws, and the message names
            // the target type.
            Assert.Contains("System.Int32", Assert.Throws<Exception>(() => "abc".ConvertToObject<int>()).Message);

            var unknownProperty = XElement.Parse(@"<Object Type=""calnolix.Tests.Point""><Object Name=""Y"" Type=""System.Int32"" Value=""1""/></Object>");
            // Point has no property Y; with the third argument true this throws, and without it Y
            // is skipped and X stays 0.
            Assert.Throws<InvalidOperationException>(() => XmlReflection.XmlToObject(unknownProperty, null, true));
            Assert.Equal(0, XmlReflection.XmlToObject<Point>(unknownProperty).X);
            Assert.Null(XmlReflection.XmlToObject(XElement.Parse(@"<Object Type=""calnolix.Tests.NoSuchType"" Value=""1""/>")));

            // The trailing true makes a missing method throw; without it the call returns null.
            Assert.Throws<InvalidOperationException>(() => ReflectionExtension.InvokeMethod(null, new Point(), "Missing", new object[0], null, true));
            Assert.Null(ReflectionExtension.InvokeMethod(null, new Point(), "Missing", new object[0]));
        }
    }
}
