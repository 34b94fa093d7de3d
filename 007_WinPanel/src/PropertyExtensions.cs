/*
 * Boolean shortcuts that assign through Value, so each raises ValueSet and returns the new value.
 */
namespace WinPanel;

public static class PropertyExtensions
{
    public static bool Toggle(this Property<bool> property)
    {
        return property.Value = !property.Value;
    }

    public static bool Set(this Property<bool> property)
    {
        return property.Value = true;
    }

    public static bool Reset(this Property<bool> property)
    {
        return property.Value = false;
    }
}
