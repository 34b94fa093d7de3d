/*
 * Extension methods read a named XmlNode attribute as a string, a presence flag, a bool or an int.
 */
using System;
using System.Xml;

namespace FileCollector
{
    public static class XmlSerializing
    {
        public static string AttributeValue(this XmlNode node, string name)
        {
            return node.Attributes[name]?.Value;
        }

        public static Boolean HasAttribute(this XmlNode node, string name)
        {
            return node.Attributes[name] != null;
        }

        public static Boolean BooleanAttributeValue(this XmlNode node, string name)
        {
            // A missing attribute gives null, which Convert.ToBoolean turns into false; any text
            // other than true or false throws FormatException.
            return Convert.ToBoolean(node.Attributes[name]?.Value);
        }

        public static int IntegerAttributeValue(this XmlNode node, string name)
        {
            // A missing attribute gives 0; non-numeric text throws FormatException.
            return Convert.ToInt32(node.Attributes[name]?.Value);
        }
    }
}
