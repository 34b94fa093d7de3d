/*
 * Names a set of serializable properties, kept sorted by name so they are written in a stable
 * order.
 */
using System.Collections.Generic;

namespace WinPanel;

public class PropertyGroup
{
    readonly string _name;
    readonly List<IXmlSerializableProperty> _properties;

    public PropertyGroup(string name, params IXmlSerializableProperty[] properties)
    {
        _name = name;
        _properties = new List<IXmlSerializableProperty>(properties.Length);
        _properties.AddRange(properties);
        _properties.Sort((p1, p2) => p1.Name.CompareTo(p2.Name));
    }

    public string Name => _name;
    /// <summary>
    /// Returns the live list, so changes made by callers affect the group.
    /// </summary>
    public List<IXmlSerializableProperty> Properties => _properties;
}
