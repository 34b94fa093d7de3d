/*
 * Builds the header and cell controls for a grid of tunables in code, with each static factory
 * returning a new control on every call. Header factories mostly go through CreateHeaderText,
 * which shows the header's data context as text and attaches a fixed tooltip. Cell factories bind
 * by name to properties of the row object. The error cell uses Error and ErrorFlyOutText, while
 * the value cell and its editor use CurrentValueError and CurrentValue. No state is shared between
 * calls, so cells never share a control instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WinPanel.Views;

public partial class TunableWindow : Window
{
    private static TextBlock CreateHeaderText(string toolTip)
    {
        var textBlock = new TextBlock();
        // An empty Binding has no path, so the displayed text is the data context object itself
        // rather than one of its properties.
        textBlock.Bind(TextBlock.TextProperty, new Binding());
        ToolTip.SetTip(textBlock, toolTip);
        return textBlock;
    }

    private static Control CreateErrorHeader()
    {
        return CreateHeaderText("Error or warning \n(click row for details)");
    }

    private static Control CreateErrorCell()
    {
        var button = new Button();
        button.Bind(ContentControl.ContentProperty, new Binding("Error"));
        button.Classes.Add("transparent_button");
        // 0xFFFF0000 is opaque red in ARGB, and together with the ExtraBold weight it makes the
        // error marker stand out.
        button.Foreground = new ImmutableSolidColorBrush(0xFFFF0000u);
        button.FontWeight = FontWeight.ExtraBold;
        // The button is enabled only while Error is non-null and non-empty, so rows without an
        // error cannot open the flyout.
        button.Bind(InputElement.IsEnabledProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });

        var flyout = new Flyout();
        flyout.Placement = PlacementMode.BottomEdgeAlignedLeft;
        flyout.FlyoutPresenterClasses.Add("RoundedCorners");

        var flyoutText = new TextBlock();
        flyout.Content = flyoutText;
        // The flyout shows the longer ErrorFlyOutText, while the button itself shows only the
        // short Error value.
        flyoutText.Bind(TextBlock.TextProperty, new Binding("ErrorFlyOutText"));
        flyoutText.FontWeight = FontWeight.Normal;

        button.Flyout = flyout;
        return button;
    }

    private static Control CreateModifiedHeader()
    {
        return CreateHeaderText("Modified \n(current value is different from initial value)");
    }

    private static Control CreateDataTypeHeader()
    {
        return CreateHeaderText("Data type");
    }

    private static Control CreateFullNameHeader()
    {
        return CreateHeaderText("Full tunable name \n(cat.block.field)");
    }

    private static Control CreateCategoryHeader()
    {
        return CreateHeaderText("Block category name");
    }

    private static Control CreateBlockHeader()
    {
        return CreateHeaderText("Block name");
    }

    private static Control CreateFieldHeader()
    {
        return CreateHeaderText("Block field name");
    }

    private static Control CreateCurrentValueHeader()
    {
        return CreateHeaderText("Current value");
    }

    private static Control CreateCurrentValueCell()
    {
        var stackPanel = new StackPanel();
        stackPanel.Orientation = Orientation.Horizontal;

        var errorText = new TextBlock();
        stackPanel.Children.Add(errorText);
        // The error marker is added first to the horizontal panel, so it sits left of the value.
        // Both texts get the same 5-unit top padding so they line up at the same height.
        errorText.Bind(TextBlock.TextProperty, new Binding("CurrentValueError"));
        errorText.Foreground = new ImmutableSolidColorBrush(0xFFFF0000u);
        errorText.FontWeight = FontWeight.ExtraBold;
        errorText.Padding = new Thickness(0.0, 5.0, 0.0, 0.0);

        var valueText = new TextBlock();
        stackPanel.Children.Add(valueText);
        valueText.Bind(TextBlock.TextProperty, new Binding("CurrentValue"));
        valueText.Padding = new Thickness(0.0, 5.0, 0.0, 0.0);

        return stackPanel;
    }

    private static Control CreateCurrentValueEditor()
    {
        var textBox = new TextBox();
        // With OneWay mode, the text box follows CurrentValue, but text typed into it is not
        // written back to CurrentValue through this binding.
        textBox.Bind(TextBox.TextProperty, new Binding("CurrentValue") { Mode = BindingMode.OneWay });
        textBox.CaretIndex = 9999;
        return textBox;
    }

    private static Control CreateInitialValueHeader()
    {
        return CreateHeaderText("Initial value");
    }

    private static Control CreateLowRangeHeader()
    {
        return CreateHeaderText("Low range value");
    }

    private static Control CreateHighRangeHeader()
    {
        return CreateHeaderText("High range value");
    }

    private static Control CreateDifferenceTypeHeader()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding());
        // This works like CreateHeaderText but adds a 10-unit left margin, which indents this one
        // header's text.
        textBlock.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);
        ToolTip.SetTip(textBlock, "Difference type");
        return textBlock;
    }

    private static Control CreateComparandHeader()
    {
        return CreateHeaderText("Current value of comparand");
    }
}
