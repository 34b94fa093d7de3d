/*
 * Extension methods that read booleans, ints, floats, bool and int arrays and string lists from
 * XmlNode text and write values back as elements. ToObject and the object overload of WriteElement
 * pick the conversion from the type. Arrays and lists are nested, with one child element per item,
 * and reading walks a node's children in order. Floats and doubles are written, and floats read,
 * with a fixed en-US culture so the decimal separator does not depend on the user's locale.
 * IndentedXmlWriter adds a way to put an element's inner text on its own indented line and move
 * the closing tag to a new line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace WinPanel
{
  public static class XmlSerializing
  {
    /// <summary>
    /// Passing false ignores user overrides of the culture settings, so the stock en-US number
    /// format is always used.
    /// </summary>
    private static readonly CultureInfo CULTURE = new CultureInfo("en-US", false);

    #region Deserializers

    public static bool ToBool(this XmlNode node) => bool.Parse(node.InnerText);
    /// <summary>
    /// int.Parse here uses the current culture, while ToFloat uses the fixed en-US culture.
    /// </summary>
    public static int ToInt(this XmlNode node) => int.Parse(node.InnerText);
    public static float ToFloat(this XmlNode node) => float.Parse(node.InnerText, CULTURE);

    public static bool[] ToBoolArray(this XmlNode node)
    {
      List<bool> l = new List<bool>();
      // Children are parsed in document order, and a node with no children gives an empty array.
      foreach (XmlNode n in node) l.Add(n.ToBool());
      return l.ToArray();
    }

    public static int[] ToIntArray(this XmlNode node)
    {
      List<int> l = new List<int>();
      foreach (XmlNode n in node) l.Add(n.ToInt());
      return l.ToArray();
    }

    public static List<string> ToStringList(this XmlNode node)
    {
      List<string> l = new List<string>();
      foreach (XmlNode n in node) l.Add(n.InnerText);
      return l;
    }

    #endregion

    #region Serializers

    public static void WriteElement(this XmlTextWriter writer, string name, string value) => writer.WriteElementString(name, value);
    public static void WriteElement(this XmlTextWriter writer, string name, bool   value) => writer.WriteElementString(name, value.ToString(CULTURE));
    public static void WriteElement(this XmlTextWriter writer, string name, int    value) => writer.WriteElementString(name, value.ToString(CULTURE));
    public static void WriteElement(this XmlTextWriter writer, string name, float  value) => writer.WriteElementString(name, value.ToString(CULTURE));
    public static void WriteElement(this XmlTextWriter writer, string name, double value) => writer.WriteElementString(name, value.ToString(CULTURE));

    public static void WriteElement(this XmlTextWriter writer, string name, bool[] value)
    {
      writer.WriteStartElement(name);
      // Each item becomes an "Element" child, so {true,false} is written as
      // <name><Element>True</Element><Element>False</Element></name>, which ToBoolArray can read
      // back.
      for (int i = 0; i < value.Length; i++) writer.WriteElement("Element", value[i]);
      writer.WriteEndElement();
    }

    public static void WriteElement(this XmlTextWriter writer, string name, int[] value)
    {
      writer.WriteStartElement(name);
      for (int i = 0; i < value.Length; i++) writer.WriteElement("Element", value[i]);
      writer.WriteEndElement();
    }

    public static void WriteElement(this XmlTextWriter writer, string name, List<string> value)
    {
      writer.WriteStartElement(name);
      // Strings are written as "Line" children. The readers ignore child names, so the naming
      // matters only in the file itself.
      value.ForEach(s => writer.WriteElementString("Line", s));
      writer.WriteEndElement();
    }

    public static void WriteElement(this XmlTextWriter writer, string name, object value)
    {
      // Each case matches one runtime type. A null value, or any other type such as long or
      // double[], reaches the default case and throws.
      switch (value)
      {
        case string s:        writer.WriteElement(name, s);  break;
        case bool b:          writer.WriteElement(name, b);  break;
        case int i:           writer.WriteElement(name, i);  break;
        case float f:         writer.WriteElement(name, f);  break;
        case double d:        writer.WriteElement(name, d);  break;
        case bool[] bb:       writer.WriteElement(name, bb); break;
        case int[] ii:        writer.WriteElement(name, ii); break;
        case List<string> ls: writer.WriteElement(name, ls); break;
        default: throw new Exception($"Cannot write type '{value?.GetType()}' to xml ({value})");
      }
    }
		#endregion

		#region De-serialize cleverly

    public static object ToObject(this XmlNode value, Type type)
    {
      // Matching uses exact Type equality, so a type such as int? or double is not matched and
      // reaches the exception.
      if (type == typeof(string)) return value.InnerText;
      if (type == typeof(bool)) return value.ToBool();
      if (type == typeof(int)) return value.ToInt();
      if (type == typeof(float)) return value.ToFloat();
      if (type == typeof(bool[])) return value.ToBoolArray();
      if (type == typeof(int[])) return value.ToIntArray();
      if (type == typeof(List<string>)) return value.ToStringList();
      throw new Exception($"Cannot read as type '{type}' from xml ({value.InnerText})");
    }
    #endregion
  }

  public class IndentedXmlWriter : XmlTextWriter
  {
    /// <summary>
    /// This rises with each started element and falls with each ended one, and WriteInnerTextLine
    /// uses it to choose the indent.
    /// </summary>
    private int _indentLevel = 0;

    /// <summary>
    /// WriteInnerTextLine sets this so that the next WriteEndElement first moves its closing tag
    /// onto a new line.
    /// </summary>
    private bool _isInInnerText = false;

    public IndentedXmlWriter(string fileName)
      : base(new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write), System.Text.Encoding.UTF8)
    {
      Formatting = Formatting.Indented;
      Namespaces = false;
    }

    /// <summary>
    /// Each level adds two spaces after a newline, so level 3 gives a newline followed by six
    /// spaces.
    /// </summary>
    public static string Indent(int level) => "\n" + new string(' ', level * 2);

    private void WriteNewLine() => WriteRaw(Indent(_indentLevel));

    public override void WriteStartElement(string prefix, string localName, string ns)
    {
      // The level is raised before the tag is written, so inner text of a top-level element is
      // indented one level.
      _indentLevel++;
      base.WriteStartElement(prefix, localName, ns);
    }

    public override void WriteEndElement()
    {
      // The level is lowered before the newline, so the closing tag sits one level left of the
      // inner text.
      _indentLevel--;
      if (_isInInnerText)
      {
        WriteNewLine();
        _isInInnerText = false;
      }
      base.WriteEndElement();
    }

    /// <summary>
    /// Simple support, writes the innerText of an element preceded by a newline and indent
    /// Only supports a single indented line
    /// </summary>
    /// <param name="text">indented line as string</param>
    public void WriteInnerTextLine(string text)
    {
      // Empty text writes nothing and does not set the flag, so the closing tag stays on the same
      // line.
      if (string.IsNullOrEmpty(text)) return;
      WriteNewLine();
      WriteRaw(text);
      _isInInnerText = true;
    }
  }
}
