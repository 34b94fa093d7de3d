/*
 * Converts values between XML and .NET types. XmlSerializing reads a node's inner text as bool,
 * int, float, arrays or string lists, and its matching WriteElement overloads emit them. The
 * object overload and ToObject pick the conversion by runtime or requested type, so callers can
 * round-trip values they hold only as object. IndentedXmlWriter creates the output file and
 * indents raw text lines written inside elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;
using System.Resources;
using System.Globalization;

namespace WinPanel
{
    public static class XmlSerializing
    {
        /// <summary>
        /// Floats are parsed, and numbers written, with this fixed culture created without user
        /// overrides, so the machine's regional settings do not change the decimal separator.
        /// </summary>
        static readonly CultureInfo CULTURE = new CultureInfo("en-US", false);
        public static bool ToBool(this XmlNode node) { return bool.Parse(node.InnerText); }
        public static int ToInt(this XmlNode node) { return int.Parse(node.InnerText); }
        public static float ToFloat(this XmlNode node) { return float.Parse(node.InnerText, CULTURE); }
        /// <summary>
        /// Each child node's inner text becomes one element, in document order; child names are not
        /// checked, so the Element children written by WriteElement(bool[]) read back directly.
        /// </summary>
        public static bool[] ToBoolArray(this XmlNode node)
        {
            var list = new List<bool>();
            foreach (XmlNode n in node)
                list.Add(n.ToBool());
            return list.ToArray();
        }
        public static Int32[] ToIntArray(this XmlNode node)
        {
            var list = new List<Int32>();
            foreach (XmlNode n in node)
                list.Add(n.ToInt());
            return list.ToArray();
        }
        public static List<string> ToStringList(this XmlNode node)
        {
            var list = new List<string>();
            foreach (XmlNode n in node)
                list.Add(n.InnerText);
            return list;
        }

        // Write data to xml
        public static void WriteElement(this XmlTextWriter writer, string name, string value) { writer.WriteElementString(name, value); }
        /// <summary>
        /// bool.ToString gives True or False, which bool.Parse in ToBool reads back.
        /// </summary>
        public static void WriteElement(this XmlTextWriter writer, string name, bool value) { writer.WriteElementString(name, value.ToString(CULTURE)); }
        public static void WriteElement(this XmlTextWriter writer, string name, int value) { writer.WriteElementString(name, value.ToString(CULTURE)); }
        public static void WriteElement(this XmlTextWriter writer, string name, float value) { writer.WriteElementString(name, value.ToString(CULTURE)); }
        public static void WriteElement(this XmlTextWriter writer, string name, double value) { writer.WriteElementString(name, value.ToString(CULTURE)); }
        public static void WriteElement(this XmlTextWriter writer, string name, bool[] value)
        {
            writer.WriteStartElement(name);
            for (int i = 0; i < value.Length; ++i)
                writer.WriteElement("Element", value[i]);
            writer.WriteEndElement();
        }
        public static void WriteElement(this XmlTextWriter writer, string name, int[] value)
        {
            writer.WriteStartElement(name);
            for (int i = 0; i < value.Length; ++i)
                writer.WriteElement("Element",value[i]);
            writer.WriteEndElement();
        }
        /// <summary>
        /// Each string becomes a Line child; ToStringList reads every child's text back in order.
        /// </summary>
        public static void WriteElement(this XmlTextWriter writer, string name, List<string> value)
        {
            writer.WriteStartElement(name);
            value.ForEach(s => writer.WriteElementString("Line",s));
            writer.WriteEndElement();
        }
        /// <summary>
        /// Dispatches on the runtime type to the typed overloads above; a null value matches none
        /// and reaches the exception with an empty type name.
        /// </summary>
        public static void WriteElement(this XmlTextWriter writer, string name, object value)
        {
            if (value is string) writer.WriteElement(name, (string)value);
            else if (value is bool) writer.WriteElement(name, (bool)value);
            else if (value is int) writer.WriteElement(name, (int)value);
            else if (value is float) writer.WriteElement(name, (float)value);
            else if (value is double) writer.WriteElement(name, (double)value);
            else if (value is bool[]) writer.WriteElement(name, (bool[])value);
            else if (value is int[]) writer.WriteElement(name, (int[])value);
            else if (value is List<string>) writer.WriteElement(name, (List<string>)value);
            else throw new Exception($"Cannot write type '{value?.GetType()}' to xml ({value})");
        }

        /// <summary>
        /// Reverse of WriteElement(object): the type argument selects the parser, and any type not
        /// listed throws.
        /// </summary>
        public static object ToObject(this XmlNode value, Type type)
        {
            if (type == typeof(string)) return value.InnerText;
            if (type == typeof(bool)) return value.ToBool();
            if (type == typeof(int)) return value.ToInt();
            if (type == typeof(float)) return value.ToFloat();
            if (type == typeof(bool[])) return value.ToBoolArray();
            if (type == typeof(int[])) return value.ToIntArray();
            if (type == typeof(List<string>)) return value.ToStringList();
            throw new Exception($"Cannot read as type '{type}' from xml ({value.InnerText})");
        }
    }

    public class IndentedXmlWriter : XmlTextWriter
    {
        /// <summary>
        /// FileMode.Create replaces any existing file; output is UTF-8 with the built-in indented
        /// formatting.
        /// </summary>
        public IndentedXmlWriter(string fileName)
            : base(new FileStream(fileName, FileMode.Create, FileAccess.Write), System.Text.Encoding.UTF8)
        {
            Formatting = Formatting.Indented;
            Namespaces = false;
        }

        /// <summary>
        /// Returns a newline plus two spaces per level; for example, level 3 gives a newline and
        /// six spaces.
        /// </summary>
        public static string Indent(int level) { return "\n" + new string(' ', level * 2); }
        private void WriteNewLine() { WriteRaw(Indent(_indentLevel)); }
        /// <summary>
        /// Each element start raises the level and each end lowers it, so the level follows nesting
        /// depth for raw text lines.
        /// </summary>
        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            ++_indentLevel;
            base.WriteStartElement(prefix, localName, ns);
        }
        public override void WriteEndElement()
        {
            // Lowering the level before the newline puts the end tag one level left of its text:
            // after opening <A> (level 1) and writing line x, the output is newline, two spaces,
            // x, newline, </A>.
            --_indentLevel;
            if (_isInInnerText)
            {
                WriteNewLine();
                _isInInnerText = false;
            }
            base.WriteEndElement();
        }
        /// <summary>
        /// Writes text raw on its own indented line; null or empty text writes nothing and leaves
        /// the flag unchanged.
        /// </summary>
        public void WriteInnerTextLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            WriteNewLine();
            WriteRaw(text);
            _isInInnerText = true;
        }
        private int _indentLevel = 0;
        private bool _isInInnerText = false;
    }

}
