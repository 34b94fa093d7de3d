/*
 * Sets up a fixed-size capture setup dialog with only a border, centered on its owner, and builds
 * a tab header in code whose parts read their values through bindings on the data context they
 * inherit. The header holds a close button, red error and orange warning texts ahead of the title,
 * and a "..." button whose flyout shows a file name. BuildTabHeader is static and takes no
 * arguments, so what each header shows depends on the data context it lands under.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace WinPanel.Views;

public partial class DatalogCfgWindow : Window
{
    public DatalogCfgWindow()
    {
        // Loading the markup first means the property values set below override any the markup
        // gives.
        AvaloniaXamlLoader.Load(this);

        // Window default properties
        this.Title = "Capture Setup";
        this.Width = 650;
        this.Height = 230;
        this.CanResize = false;
        this.ShowInTaskbar = false;
        this.SystemDecorations = SystemDecorations.BorderOnly;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    private static Control BuildTabHeader()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };

        var closeButton = new Button
        {
            Content = "✕",
            CornerRadius = new CornerRadius(0),
            Width = 18,
            Height = 18,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0)
        };
        closeButton.Classes.Add("closetab_button");
        // The button hides itself when CanClose is false, and CloseTabCommand comes from that same
        // context.
        closeButton.Bind(Visual.IsVisibleProperty, new Binding("CanClose"));
        closeButton.Bind(Button.CommandProperty, new Binding("CloseTabCommand"));
        header.Children.Add(closeButton);

        var textStack = new StackPanel { Orientation = Orientation.Horizontal };
        // The context sets this margin through TabStackMargin, which shifts the error, warning and
        // title as one group.
        textStack.Bind(Layoutable.MarginProperty, new Binding("TabStackMargin"));
        header.Children.Add(textStack);

        var errorText = new TextBlock
        {
            Foreground = Brushes.Red,
            Height = 30,
            FontWeight = FontWeight.ExtraBold,
            FontSize = 20
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
        // Error is added before warning and title, so a non-empty error pushes both to the right.
        textStack.Children.Add(errorText);

        var warningText = new TextBlock
        {
            Foreground = Brushes.Orange,
            Height = 30,
            FontWeight = FontWeight.ExtraBold,
            FontSize = 20
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
        textStack.Children.Add(warningText);

        var titleText = new TextBlock { Margin = new Thickness(5, 0, 5, 0) };
        titleText.Bind(TextBlock.TextProperty, new Binding("TabTitle"));
        textStack.Children.Add(titleText);

        var moreButton = new Button
        {
            Content = "...",
            Width = 18,
            Height = 18,
            Margin = new Thickness(5, 0, 0, 0)
        };
        moreButton.Classes.Add("transparent_button");
        header.Children.Add(moreButton);

        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.FlyoutPresenterClasses.Add("RoundedCorners");

        var flyoutGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        // The background follows the Background2 resource as it changes, instead of being read
        // once.
        flyoutGrid.Bind(Panel.BackgroundProperty, flyoutGrid.GetResourceObservable("Background2"));

        var fileNameCaption = new Label { Content = "File name:" };
        Grid.SetRow(fileNameCaption, 0);
        Grid.SetColumn(fileNameCaption, 0);
        flyoutGrid.Children.Add(fileNameCaption);

        var fileNameValue = new Label
        {
            MinWidth = 100,
            Padding = new Thickness(2)
        };
        Grid.SetRow(fileNameValue, 0);
        Grid.SetColumn(fileNameValue, 1);
        // MinWidth keeps the value cell 100 wide even when FileNameLabel is empty.
        fileNameValue.Bind(ContentControl.ContentProperty, new Binding("FileNameLabel"));
        flyoutGrid.Children.Add(fileNameValue);

        flyout.Content = flyoutGrid;
        // Clicking the "..." button opens this flyout beneath it.
        moreButton.Flyout = flyout;

        return header;
    }
}
