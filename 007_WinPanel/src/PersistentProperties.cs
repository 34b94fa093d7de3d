/*
 * Saves and loads named groups of properties as XML. Each group element holds property elements
 * identified by a Name attribute. Writing walks the groups in name order and lets each property
 * store its own value element. Reading matches group and property elements to the known objects by
 * name. Unknown groups are traced and skipped, unknown properties are skipped silently, and each
 * property's exceptions are caught so a bad entry does not stop the rest from loading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace WinPanel;

public class PersistentProperties
{
    protected const string GROUP = "PropertyGroup";

    const string PROPERTY = "Property";
    const string PROPERTYNAME = "Name";
    const string PROPERTYTYPE = "Type";
    const string PROPERTYVALUE = "Value";

    readonly List<PropertyGroup> _groups;

    protected PersistentProperties(List<PropertyGroup> groups)
    {
        _groups = groups;
        // Sorting by name gives a stable group order in the written file.
        _groups.Sort((g1, g2) => g1.Name.CompareTo(g2.Name));
    }

    static void ReadPropertyValue(XmlNode propertyNode, List<IXmlSerializableProperty> properties)
    {
        if (propertyNode.Attributes != null)
        {
            foreach (XmlAttribute attribute in propertyNode.Attributes)
            {
                if (attribute.Name == PROPERTYNAME)
                {
                    // The value is converted to the matched property's own type, so the Type
                    // attribute written beside it is not consulted here.
                    IXmlSerializableProperty persistentProperty = properties.Find(p => p.Name == attribute.Value);
                    if (persistentProperty != null)
                    {
                        foreach (XmlNode valueProperty in propertyNode)
                        {
                            if (valueProperty.Name == PROPERTYVALUE)
                            {
                                try
                                {
                                    // Every Value child initializes the property, so when there
                                    // are several, the last one wins.
                                    persistentProperty.Initialize(valueProperty);
                                }
                                catch (Exception x)
                                {
                                    Trace.WriteLine(x);
                                }
                            }
                        }
                    }
                    // Only the first Name attribute is considered, whether or not a property
                    // matched it.
                    break;
                }
            }
        }
    }

    protected void ReadPropertyGroup(XmlNode propertyNode)
    {
        if (propertyNode.Attributes != null)
        {
            foreach (XmlAttribute attribute in propertyNode.Attributes)
            {
                if (attribute.Name == PROPERTYNAME)
                {
                    PropertyGroup group = _groups.Find(g => g.Name == attribute.Value);
                    if (group != null)
                    {
                        foreach (XmlNode property in propertyNode)
                        {
                            if (property.Name == PROPERTY)
                            {
                                try
                                {
                                    // Each property is read inside its own try, so an exception on
                                    // one leaves the others loading.
                                    ReadPropertyValue(property, group.Properties);
                                }
                                catch (Exception x)
                                {
                                    Trace.WriteLine("Exception retrieving property: " + x.Message, "ApplicationProperties");
                                }
                            }
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Property group '" + attribute.Value + "' in properties file ignored", "ApplicationProperties");
                    }
                }
            }
        }
    }

    static void WriteXmlProperty(XmlTextWriter writer, IXmlSerializableProperty property)
    {
        writer.WriteStartElement(PROPERTY);
        writer.WriteAttributeString(PROPERTYNAME, property.Name);
        // Store writes an element named PROPERTYVALUE, the same name ReadPropertyValue searches
        // for on load.
        writer.WriteAttributeString(PROPERTYTYPE, property.Type.ToString());
        property.Store(writer, PROPERTYVALUE);
        writer.WriteEndElement();
    }

    protected void WriteXmlPropertyGroups(XmlTextWriter writer)
    {
        _groups.ForEach(g =>
        {
            writer.WriteStartElement(GROUP);
            writer.WriteAttributeString(PROPERTYNAME, g.Name);
            // Properties appear in the order PropertyGroup sorted them, by name.
            g.Properties.ForEach(p => WriteXmlProperty(writer, p));
            writer.WriteEndElement();
        });
    }
}
