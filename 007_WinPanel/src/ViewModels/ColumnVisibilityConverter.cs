/*
 * Keeps a column-visibility menu as XML elements serialized to strings in an observable
 * collection: one entry per grid column, then a "-" separator and a "Default" entry. Establish
 * builds the list once from the columns and a stored bool array. Toggle, Update and the Default
 * entry change entries in place by parsing a string, changing attributes and writing it back.
 * StoreVisibilitySelections copies the user's choices back into the array. The converters parse
 * the same strings for menu bindings, and IsVisible combines the user's choice with whether the
 * column is allowed in the current view.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using DynamicData;
using System;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace WinPanel.ViewModels;

public static class ColumnVisibilityConverter
{
    const string DESCRIPTOR = "ColumnVisibilityDescriptor";
    const string HEADER = "Header";
    const string ISENABLED = "IsEnabled";
    const string VISIBLE_SELECTED = "IsVisibleSelected";
    const string ISVISIBLE = "IsVisible";
    const string ISDEFAULT = "IsDefaultMenuItem";

    const string COMPARE_VIEW_ONLY = "CompareViewOnly";

    public const string COMPARE_VIEW = "CompareView";

    /// <summary>
    /// A missing attribute gives null, which Convert.ToBoolean turns into false. Text that is not a
    /// boolean throws a FormatException.
    /// </summary>
    static bool BooleanAttributeValue(this XElement x, string attribute) =>
        System.Convert.ToBoolean(x.Attribute(attribute)?.Value);

    /// <summary>
    /// For example, a CompareViewOnly column outside compare view gets IsEnabled false, so
    /// IsVisible is false even when IsVisibleSelected is true. The selection itself is kept, so the
    /// column shows again when compare view returns.
    /// </summary>
    static void UpdateDescriptor(this XElement x, bool isCompareView)
    {
        bool isEnabled = isCompareView || !x.BooleanAttributeValue(COMPARE_VIEW_ONLY);
        x.SetAttributeValue(ISENABLED, isEnabled);
        bool isSelected = x.BooleanAttributeValue(VISIBLE_SELECTED);
        x.SetAttributeValue(ISVISIBLE, isSelected && isEnabled);
    }

    public static void Establish(
        ObservableCollection<string> descriptors,
        ObservableCollection<DataGridColumn>? columns,
        Property<bool[]> visibilities,
        bool isCompareView)
    {
        // Builds only once: it returns if entries already exist or if there are no columns.
        if (descriptors.Count > 0 || columns is not { Count: > 0 })
        {
            return;
        }

        // A stored array whose length differs from the default is reset to the default. The loop
        // below reads visibilities.Value at each column index, so every column position must fall
        // inside that array.
        if (visibilities.Value.Length != visibilities.DefaultValue.Length)
        {
            visibilities.SetValueDefault();
        }

        int i = 0;
        foreach (DataGridColumn column in columns)
        {
            XElement xElement = new XElement(DESCRIPTOR);
            xElement.Add(new XAttribute(HEADER, column.Header));
            xElement.Add(new XAttribute(ISENABLED, true));
            xElement.Add(new XAttribute(VISIBLE_SELECTED, visibilities.Value[i]));
            xElement.Add(new XAttribute(ISVISIBLE, visibilities.Value[i]));

            // Only columns tagged with the string CompareViewOnly get the attribute, and only
            // those can be disabled by UpdateDescriptor.
            if (column.Tag as string == COMPARE_VIEW_ONLY)
            {
                xElement.Add(new XAttribute(COMPARE_VIEW_ONLY, true));
            }
            xElement.UpdateDescriptor(isCompareView);

            descriptors.Add($"{xElement}");
            i++;
        }

        // These two trailing entries are not columns, which is why Num subtracts 2.
        XElement separatorElement = new XElement(DESCRIPTOR);
        separatorElement.Add(new XAttribute(HEADER, "-"));
        separatorElement.Add(new XAttribute(ISENABLED, true));
        descriptors.Add($"{separatorElement}");

        XElement defaultElement = new XElement(DESCRIPTOR);
        defaultElement.Add(new XAttribute(HEADER, "Default"));
        defaultElement.Add(new XAttribute(ISDEFAULT, true));
        defaultElement.Add(new XAttribute(ISENABLED, true));
        descriptors.Add($"{defaultElement}");
    }

    /// <summary>
    /// Counts the column entries by assuming the two trailing entries are present. For example, 5
    /// columns make 7 strings, so this returns 5.
    /// </summary>
    static int Num(ObservableCollection<string> descriptors) => descriptors.Count - 2;

    /// <summary>
    /// When the user closes a display window, we want to store their last selections,
    /// those which are live in the descriptors
    /// 
    /// Do not use this function to store the default selections
    /// </summary>
    public static void StoreVisibilitySelections(ObservableCollection<string> descriptors, Property<bool[]> visibilityProperty)
    {
        // Both bounds stop the loop, so a length mismatch leaves the extra slots unchanged instead
        // of throwing.
        for (int i = 0; i < visibilityProperty.Value.Length && i < Num(descriptors); i++)
        {
            XElement x = XElement.Parse(descriptors[i]);
            visibilityProperty.Value[i] = x.BooleanAttributeValue(VISIBLE_SELECTED);
        }
    }

    public static void Toggle(
        string descriptor,
        ObservableCollection<string> descriptors,
        Property<bool[]> visibilityProperty,
        bool isCompareView)
    {
        XElement rightClickedXElement = XElement.Parse(descriptor);

        // Picking the Default entry resets every column's selection from DefaultValue, then
        // recomputes its enabled and visible state for the current view.
        if (rightClickedXElement.BooleanAttributeValue(ISDEFAULT))
        {
            for (int i = 0; i < visibilityProperty.DefaultValue.Length && i < Num(descriptors); i++)
            {
                XElement xElement = XElement.Parse(descriptors[i]);
                xElement.SetAttributeValue(VISIBLE_SELECTED, visibilityProperty.DefaultValue[i]);
                xElement.UpdateDescriptor(isCompareView);
                descriptors[i] = $"{xElement}";
            }
            return;
        }

        // Columns are matched by header text and the loop stops at the first match, so with
        // duplicate headers only the first one toggles.
        string? header = rightClickedXElement.Attribute(HEADER)?.Value;
        for (int i = 0; i < Num(descriptors); i++)
        {
            XElement xElement = XElement.Parse(descriptors[i]);

            if (xElement.Attribute(HEADER)?.Value == header)
            {
                // found the corrsponding item in the descriptors
                bool isVisibleSelected = xElement.BooleanAttributeValue(VISIBLE_SELECTED);

                xElement.SetAttributeValue(VISIBLE_SELECTED, !isVisibleSelected);
                xElement.UpdateDescriptor(isCompareView);
                // Assigning a new string through the indexer raises a replace notification, so
                // bound menu items run their converters again.
                descriptors[i] = $"{xElement}";
                break;
            }
        }
    }

    /// <summary>
    /// Recomputes IsEnabled and IsVisible for a change of view while leaving the user's selections
    /// untouched.
    /// </summary>
    public static void Update(
        ObservableCollection<string> descriptors,
        bool isCompareView)
    {
        for (int i = 0; i < Num(descriptors); i++)
        {
            XElement xElement = XElement.Parse(descriptors[i]);
            xElement.UpdateDescriptor(isCompareView);
            descriptors[i] = $"{xElement}";
        }
    }


    /// <summary>
    /// Every converter returns null or false for null input. The separator and Default entries have
    /// no IsVisibleSelected or IsVisible attribute, so those converters give false for them.
    /// </summary>
    public static FuncValueConverter<string, string?> MenuHeader { get; } = new FuncValueConverter<string, string?>(s =>
    {
        if (s == null) return null;
        XElement x = XElement.Parse(s);
        return x.Attribute(HEADER)?.Value;
    });

    public static FuncValueConverter<string, bool> IsMenuEnabled { get; } = new FuncValueConverter<string, bool>(s =>
    {
        if (s == null) return false;

        XElement x = XElement.Parse(s);

        return x.BooleanAttributeValue(ISENABLED);
    });

    public static FuncValueConverter<string, bool> VisibleSelected { get; } = new FuncValueConverter<string, bool>(s =>
    {
        if (s == null) return false;
        XElement x = XElement.Parse(s);
        return x.BooleanAttributeValue(VISIBLE_SELECTED);
    });

    public static FuncValueConverter<string, bool> IsVisible { get; } = new FuncValueConverter<string, bool>(s =>
    {
        if (s == null) return false;
        XElement x = XElement.Parse(s);
        return x.BooleanAttributeValue(ISVISIBLE);
    });
}
