/*
 * Holds a typed named value with a default that can be stored to and loaded from XML. Assigning
 * through Value raises ValueSet. Loading from XML sets the field directly and calls the optional
 * initialize callback instead.
 */
using System;
using System.Xml;

namespace WinPanel;

public class Property<T> : IXmlSerializableProperty
{
    readonly string _name;
    readonly T _defaultValue;
    T _value;
    readonly Action<Property<T>> _initialize;

    public event Action ValueSet;

    public Property(string name, T defaultValue, Action<Property<T>> initialize = null)
    {
        _name = name;
        _value = _defaultValue = defaultValue;
        _initialize = initialize;
    }

    public string Name => _name;
    public Type Type => typeof(T);
    public T DefaultValue => _defaultValue;

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            ValueSet?.Invoke();
        }
    }

    public void SetValueDefault()
    {
        Value = _defaultValue;
    }

    public void Initialize(XmlNode element)
    {
        // Writing the field rather than Value means a load raises no ValueSet event.
        _value = (T)XmlSerializing.ToObject(element, Type);
        _initialize?.Invoke(this);
    }

    public void Store(XmlTextWriter writer, string elementName)
    {
        XmlSerializing.WriteElement(writer, elementName, Value);
    }
}
