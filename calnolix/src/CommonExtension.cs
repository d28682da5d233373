/*
 * Null-tolerant helpers used by the reflection and XML code. They turn any object into a string,
 * throw when a required argument is null, and read XML attributes and child elements with empty or
 * false fallbacks. They also merge into dictionaries, where a later value for an existing key
 * replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace calnolix
{
    public static class CommonExtension
    {
        /// <summary>
        /// A null object gives an empty string instead of null, so the result can go straight into
        /// messages and formatting.
        /// </summary>
        public static string GetStringValue(this object anyObject)
        {
            if (anyObject != null)
            {
                return anyObject.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Check the anyObject is null or not.
        /// </summary>
        public static void CheckNullObject(this object anyObject, string objectName)
        {
            if (anyObject == null)
            {
                // Only null triggers this; an empty string or empty collection passes despite the
                // wording of the message.
                throw new NullReferenceException(string.Format("Object [{0}] is null or empty.", objectName));
            }

        }

        /// <summary>
        /// Get Attribute from XElement.
        /// </summary>
        public static string GetAttributeValue(this XElement xElement, string attribute)
        {
            // A null element, a blank attribute name and a missing attribute all give an empty
            // string, so callers cannot tell absence from an empty value.
            var result = string.Empty;
            if (xElement != null && !string.IsNullOrWhiteSpace(attribute))
            {
                XAttribute xAttribute = xElement.Attribute(attribute);
                if (xAttribute != null)
                {
                    result = xAttribute.Value;
                }
            }
            return result;
        }

        public static bool HasElements(this XElement element, string name = null)
        {
            if (element != null)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return element.Elements().Count() > 0;
                }
                else
                {
                    return element.Elements(name).Count() > 0;
                }
            }
            return false;
        }


        /// <summary>
        /// A null key skips only that pair, not the whole merge. Every other pair goes through the
        /// single-pair Merge, so a later pair overwrites an earlier one with the same key.
        /// </summary>
        public static void Merge<T, V>(this Dictionary<T, V> instance, ICollection<KeyValuePair<T, V>> keyValueCollection)
        {
            if (instance != null && keyValueCollection != null && keyValueCollection.Count > 0)
            {
                foreach (var keyValue in keyValueCollection)
                {
                    var key = keyValue.Key;
                    var value = keyValue.Value;
                    if (key != null)
                    {
                        instance.Merge(key, value);
                    }
                }
            }
        }


        public static void Merge<T, V>(this Dictionary<T, V> instance, T key, V value)
        {
            if (instance != null && key != null)
            {
                if (instance.ContainsKey(key))
                {
                    instance[key] = value;
                }
                else
                {
                    instance.Add(key, value);
                }
            }
        }

    }
}
