/*
 * Loads the XML file named on the command line and builds an object from it through XmlReflection.
 * It then prints the object's type name, followed by each of its properties on its own line.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace calnolix.Example
{
    public class Book
    {
        public string Title { get; set; }
        public int Pages { get; set; }
        public List<string> Tags { get; } = new List<string>();

        public void AddTag(string tag)
        {
            Tags.Add(tag);
        }
    }

    /// <summary>
    /// Usage: mono calnolix.Example.exe sample.xml
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            object book = XmlReflection.XmlToObject(XElement.Load(args[0]), null, true);
            Console.WriteLine(book.GetType().GetTypeName());
            foreach (var name in ReflectionExtension.GetPropertyNames(book))
            {
                object value = book.GetType().GetProperty(name).GetValue(book);
                // A string collection, such as a list of tags, is printed as one comma-separated
                // line; any other value is printed through GetStringValue.
                Console.WriteLine("  {0} = {1}", name, value is IEnumerable<string> ? string.Join(", ", (IEnumerable<string>)value) : value.GetStringValue());
            }
        }
    }
}
