/*
 * Loads the window's XAML layout and maps Ctrl key shortcuts to commands on the view model. A
 * static helper builds, in code, a row that shows a bound name beside a small "..." button, whose
 * flyout displays a bound file name.
 */
using System;
using System.IO;
using System.Reactive.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace WinPanel.Views;

public partial class DatalogCfgWindow : Window
{
    public DatalogCfgWindow()
    {
        InitializeComponent();

        // A shortcut matches only when Control is the sole modifier, so Ctrl+Shift+N or Ctrl+Alt+S
        // do nothing here.
        KeyUp += async (sender, e) =>
        {
            KeyModifiers km = e.KeyModifiers;
            if (km == KeyModifiers.Control)
            {
                Key key = e.Key;
                switch (key)
                {
                    case Key.N:
                        // Execute returns an observable that does nothing until it is subscribed,
                        // so Subscribe starts the command without waiting. Open and Save are
                        // awaited instead, so the handler goes on only after they finish.
                        ViewModel.NewCommand.Execute().Subscribe();
                        break;
                    case Key.O:
                        await ViewModel.OpenCommand.Execute();
                        break;
                    case Key.S:
                        await ViewModel.SaveCommand.Execute();
                        break;
                    case Key.F:
                        ViewModel.FindCommand.Execute().Subscribe();
                        break;
                    case Key.W:
                        ViewModel.ShowWinPanelCommand.Execute().Subscribe();
                        break;
                    case Key.T:
                        ViewModel.ShowTunableWindowCommand.Execute().Subscribe();
                        break;
                    default:
                        // Returning here skips setting Handled, so other handlers still receive
                        // Ctrl combinations that are not shortcuts.
                        return;
                }
                e.Handled = true;
            }
        };
    }
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Every binding here resolves against the DataContext the row inherits. The item must expose
    /// Name, IsFileNameButtonVisible and SidFileName.
    /// </summary>
    private static Control BuildNameItem()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Hides the text block when Name is null or empty, so the button is not pushed aside by an
        // empty block.
        nameText.Bind(Visual.IsVisibleProperty, new Binding("Name") { Converter = StringConverters.IsNotNullOrEmpty });
        panel.Children.Add(nameText);

        var button = new Button
        {
            Content = "...",
            Width = 18,
            Height = 18,
            Margin = new Thickness(5, 0, 0, 0)
        };
        button.Classes.Add("transparent_button");
        button.Bind(Visual.IsVisibleProperty, new Binding("IsFileNameButtonVisible"));
        panel.Children.Add(button);

        var flyout = new Flyout { Placement = PlacementMode.Bottom };
        flyout.FlyoutPresenterClasses.Add("RoundedCorners");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto")
        };
        // A dynamic resource lets the flyout background follow later changes to the Background2
        // resource.
        grid.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("Background2"));
        flyout.Content = grid;

        var captionLabel = new Label { Content = "File name:" };
        Grid.SetRow(captionLabel, 0);
        Grid.SetColumn(captionLabel, 0);
        grid.Children.Add(captionLabel);

        var fileNameLabel = new Label
        {
            MinWidth = 100,
            Padding = new Thickness(2, 2, 2, 2)
        };
        Grid.SetRow(fileNameLabel, 0);
        Grid.SetColumn(fileNameLabel, 1);
        fileNameLabel.Bind(ContentControl.ContentProperty, new Binding("SidFileName"));
        grid.Children.Add(fileNameLabel);

        // Clicking the button opens the flyout below it.
        button.Flyout = flyout;

        return panel;
    }
}
