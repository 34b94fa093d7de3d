/*
 * Extension methods that read an XmlNode attribute as text, as bool or as int. A missing
 * attribute, or a node with no attribute collection, yields an empty string rather than null. The
 * numeric and boolean readers then throw FormatException on that empty text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace FileCollector
{
    public static class XmlSerializing
    {
        public static bool HasAttribute(this XmlNode node, string attributeName)
        {
            return node.Attributes?[attributeName] != null;
        }

        public static string AttributeValue(this XmlNode node, string attributeName)
        {
            return node.Attributes?[attributeName]?.Value ?? "";
        }

        public static bool BooleanAttributeValue(this XmlNode node, string attributeName)
        {
            // Convert.ToBoolean accepts only "True" or "False", ignoring case and surrounding
            // whitespace; "1" or "yes" throws.
            return Convert.ToBoolean(AttributeValue(node, attributeName));
        }
        public static int IntegerAttributeValue(this XmlNode node, string attributeName)
        {
            return Convert.ToInt32(AttributeValue(node, attributeName));
        }
    }
}
