/*
 * Builds the header and cell controls for the datalog configuration window's columns. Each static
 * template field calls one of four builder methods. The builders create controls bound to the
 * current data context. Headers show the bound header object as text plus a fixed tooltip, while
 * cells bind to the row item's Error, ErrorFlyOutText, Detail or Tag properties. The templates are
 * created once and shared, and their builder runs each time a template builds a control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WinPanel.Views;
public partial class DatalogCfgWindow : Window
{
    /// <summary>
    /// Header templates supply only the tooltip text; the visible header text comes from the bound
    /// object itself.
    /// </summary>
    private static readonly IDataTemplate ErrorHeaderTemplate =
        new FuncDataTemplate<object>((_, _) => BuildHeader("Error or warning \n(click row for details)"));

    private static readonly IDataTemplate ErrorCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildErrorButton());

    private static readonly IDataTemplate CommentedOutHeaderTemplate =
        new FuncDataTemplate<object>((_, _) => BuildHeader("Parameter commented out"));

    private static readonly IDataTemplate FullNameHeaderTemplate =
        new FuncDataTemplate<object>((_, _) => BuildHeader("Full parameter name (cat.block.field)"));

    private static readonly IDataTemplate DetailCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPaddedText("Detail"));

    /// <summary>
    /// Pairs with the Detail text template above but uses a one-way text box, so typing in it never
    /// changes the row's Detail value.
    /// </summary>
    private static readonly IDataTemplate DetailEditTemplate =
        new FuncDataTemplate<object>((_, _) => BuildReadOnlyBox("Detail"));

    private static readonly IDataTemplate DescriptiveNameHeaderTemplate =
        new FuncDataTemplate<object>((_, _) => BuildHeader("Descriptive name"));

    private static readonly IDataTemplate TagCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildPaddedText("Tag"));

    private static readonly IDataTemplate TagEditTemplate =
        new FuncDataTemplate<object>((_, _) => BuildReadOnlyBox("Tag"));

    private static Control BuildHeader(string tip)
    {
        var header = new TextBlock();
        // A binding with no path binds to the whole data context, so the header shows that
        // object's string form.
        header.Bind(TextBlock.TextProperty, new Binding());
        ToolTip.SetTip(header, tip);
        return header;
    }

    private static Control BuildErrorButton()
    {
        var button = new Button();
        button.Bind(ContentControl.ContentProperty, new Binding("Error"));
        button.Classes.Add("transparent_button");
        button.Foreground = new ImmutableSolidColorBrush(0xFFFF0000);
        button.FontWeight = FontWeight.ExtraBold;
        // Rows whose Error is null or empty get a disabled button, so their flyout cannot be
        // opened.
        button.Bind(InputElement.IsEnabledProperty, new Binding("Error")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };
        flyout.FlyoutPresenterClasses.Add("RoundedCorners");

        var flyoutText = new TextBlock();
        flyout.Content = flyoutText;
        flyoutText.Bind(TextBlock.TextProperty, new Binding("ErrorFlyOutText"));
        flyoutText.FontWeight = FontWeight.Normal;

        button.Flyout = flyout;
        return button;
    }

    private static Control BuildPaddedText(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        // Only the top side is padded, by 5, moving the text down while the other sides stay at 0.
        text.Padding = new Thickness(0, 5, 0, 0);
        return text;
    }

    private static Control BuildReadOnlyBox(string path)
    {
        var box = new TextBox();
        box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        box.CaretIndex = 9999;
        return box;
    }
}
