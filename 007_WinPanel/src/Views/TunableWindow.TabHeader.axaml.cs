/*
 * Builds the header of a tab in code: a close button, two overlaid mode icons, error, warning,
 * modified and title text, and a "..." button whose flyout shows file details. Every binding has
 * only a path, so values resolve against the DataContext the header inherits, which must expose
 * CloseTabCommand, IsCompareBaseline, IsCompareView, TabStackMargin, Error, Warning, Modified,
 * TabTitle and the detail properties. BuildTabHeader calls CreateModeImage and BuildDetailsGrid,
 * and the grid uses three small factories that put captions in column 0 and values in column 1.
 */
using WinPanel.ViewModels;
using System;
using System.IO;
using System.Runtime.Loader;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Net.Http;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Platform;
using Path = System.IO.Path;
using ReactiveUI;
using System.Xml.Serialization;


using ChilkatDnCore;

using analysis;
using PackageCore.Messages;
using Utility;
using Utility.Logging;
using Utility.Monads;
using Application = Avalonia.Application;

namespace WinPanel.Views;

public partial class TunableWindow : Window
{
    /// <summary>
    /// Each call builds a new control tree, so every tab gets its own controls. Children are added
    /// left to right in this order: close button, mode icons, status and title stack, details
    /// button.
    /// </summary>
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
        // The binding names no source, so the command is looked up on the header's inherited
        // DataContext.
        closeButton.Bind(Button.CommandProperty, new Binding("CloseTabCommand"));
        header.Children.Add(closeButton);

        // A plain Panel stacks its children in one slot, so the two icons share one 18 by 18
        // place. Which one shows depends on the two bound flags, and if both flags are true the
        // icons overlap.
        var modePanel = new Panel();
        modePanel.Children.Add(CreateModeImage("/Assets/compareBaseline.png", "IsCompareBaseline"));
        modePanel.Children.Add(CreateModeImage("/Assets/compareView.png", "IsCompareView"));
        header.Children.Add(modePanel);

        var tabStack = new StackPanel { Orientation = Orientation.Horizontal };
        // The stack's margin comes from the view model, so the spacing of the status and title
        // text can change at run time.
        tabStack.Bind(Layoutable.MarginProperty, new Binding("TabStackMargin"));

        var errorText = new TextBlock
        {
            Foreground = Brushes.Red,
            Height = 30,
            FontWeight = FontWeight.ExtraBold,
            FontSize = 20
        };
        errorText.Bind(TextBlock.TextProperty, new Binding("Error"));
        tabStack.Children.Add(errorText);

        var warningText = new TextBlock
        {
            Foreground = Brushes.Orange,
            Height = 30,
            FontWeight = FontWeight.ExtraBold,
            FontSize = 20
        };
        warningText.Bind(TextBlock.TextProperty, new Binding("Warning"));
        tabStack.Children.Add(warningText);

        var modifiedText = new TextBlock
        {
            Height = 30,
            FontSize = 20
        };
        modifiedText.Bind(TextBlock.TextProperty, new Binding("Modified"));
        tabStack.Children.Add(modifiedText);

        var titleText = new TextBlock
        {
            Margin = new Thickness(5, 0, 5, 0)
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("TabTitle"));
        tabStack.Children.Add(titleText);

        header.Children.Add(tabStack);

        var detailsButton = new Button
        {
            Content = "...",
            Width = 18,
            Height = 18,
            Margin = new Thickness(5, 0, 0, 0)
        };
        detailsButton.Classes.Add("transparent_button");

        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.FlyoutPresenterClasses.Add("RoundedCorners");
        // The flyout content is built once, together with the header, not each time the flyout
        // opens.
        flyout.Content = BuildDetailsGrid();
        detailsButton.Flyout = flyout;

        header.Children.Add(detailsButton);

        return header;
    }

    private static Image CreateModeImage(string assetPath, string visibilityPath)
    {
        var image = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://WinPanel" + assetPath))),
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 10, 0)
        };
        image.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return image;
    }

    private static Grid BuildDetailsGrid()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto")
        };
        // A dynamic resource is used, so the background follows later changes to the "Background2"
        // resource, not only its value at build time.
        grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("Background2"));

        var extendedNameLabel = new Label { Padding = new Thickness(2) };
        Grid.SetRow(extendedNameLabel, 0);
        Grid.SetColumn(extendedNameLabel, 0);
        Grid.SetColumnSpan(extendedNameLabel, 2);
        extendedNameLabel.Bind(ContentControl.ContentProperty, new Binding("ExtendedName"));
        // The converter hides the row when ExtendedName is null or empty, so the label takes no
        // space in that case.
        extendedNameLabel.Bind(Visual.IsVisibleProperty, new Binding("ExtendedName") { Converter = StringConverters.IsNotNullOrEmpty });
        grid.Children.Add(extendedNameLabel);

        // Rows 1 to 3 always show their captions. Rows 4 and 5 show theirs only in compare view.
        grid.Children.Add(CreateCaptionLabel(1, "File name:", null));
        grid.Children.Add(CreateCaptionLabel(2, "Application name:", null));
        grid.Children.Add(CreateCaptionLabel(3, "GAP date:", null));
        grid.Children.Add(CreateCaptionLabel(4, "Application name(2):", "IsCompareView"));
        grid.Children.Add(CreateCaptionLabel(5, "GAP date(2):", "IsCompareView"));

        grid.Children.Add(CreateValueLabel(1, "FileNameLabel", null));
        // Rows 2 and 3 each get a TextBox and a Label in the same cell. The TextBox is shown when
        // IsCompareView is false and the Label when it is true, so only one of them is visible at
        // a time.
        grid.Children.Add(CreateValueTextBox(2, "ApplicationName"));
        grid.Children.Add(CreateValueTextBox(3, "GAPDate"));
        grid.Children.Add(CreateValueLabel(2, "ApplicationName", "IsCompareView"));
        grid.Children.Add(CreateValueLabel(3, "GAPDate", "IsCompareView"));
        grid.Children.Add(CreateValueLabel(4, "ApplicationName2", "IsCompareView"));
        grid.Children.Add(CreateValueLabel(5, "GAPDate2", "IsCompareView"));

        return grid;
    }

    /// <summary>
    /// When visibilityPath is null, no visibility binding is added and the caption is always shown.
    /// </summary>
    private static Label CreateCaptionLabel(int row, string caption, string visibilityPath)
    {
        var label = new Label { Content = caption };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        if (visibilityPath != null)
        {
            label.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }
        return label;
    }

    /// <summary>
    /// The value is shown read-only. MinWidth keeps column 1 at least 100 wide even when the bound
    /// value is empty.
    /// </summary>
    private static Label CreateValueLabel(int row, string contentPath, string visibilityPath)
    {
        var label = new Label
        {
            MinWidth = 100,
            Padding = new Thickness(2)
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 1);
        label.Bind(ContentControl.ContentProperty, new Binding(contentPath));
        if (visibilityPath != null)
        {
            label.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        }
        return label;
    }

    private static TextBox CreateValueTextBox(int row, string textPath)
    {
        var textBox = new TextBox
        {
            MinWidth = 100,
            BorderThickness = new Thickness(0)
        };
        Grid.SetRow(textBox, row);
        Grid.SetColumn(textBox, 1);
        // TwoWay sends edits back to the bound property, so typing changes ApplicationName or
        // GAPDate on the view model.
        textBox.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
        // The "!" prefix negates the bound boolean, which makes the visibility of this box the
        // opposite of the matching compare-view label.
        textBox.Bind(Visual.IsVisibleProperty, new Binding("!IsCompareView"));
        return textBox;
    }
}
