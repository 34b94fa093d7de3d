using System;
using System.Xml;

namespace WinPanel;

/// <summary>
/// A named, typed value that PersistentProperties reads from and writes to its XML file.
/// </summary>
public interface IXmlSerializableProperty
{
    string Name { get; }
    Type Type { get; }
    void Initialize(XmlNode element);
    void Store(XmlTextWriter writer, string elementName);
}
