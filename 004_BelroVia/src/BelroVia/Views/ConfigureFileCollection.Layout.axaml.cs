/*
 * Builds the whole Configure File Collection window in code: window settings, a top menu, and a
 * body grid. The body holds the IP address entry with row buttons, an editable configuration
 * DataGrid with a column-hiding context menu, settings-time and purge options, and Save/Close
 * buttons. BuildLayout creates each control and wires its Click or grid events to the window's
 * handler methods. It registers every named control in one NameScope, which is attached to the
 * window and completed only at the end. The static helpers at the bottom load image assets and
 * create DataGrid headers and columns. The grid's rows and selected row come from bindings on the
 * window's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;

namespace BelroVia.Views;

public partial class ConfigureFileCollection : Window
{
    /// <summary>
    /// Prefix of every asset URI built here; the window icon and CreateImage append a file name, so
    /// "save.png" becomes this prefix followed by save.png. Changing it moves the lookup for all
    /// icons at once.
    /// </summary>
    private const string AssetRoot = "avares://AppManager/Assets/";

    /// <summary>
    /// Creates the entire visual tree and sets Content. Controls only become findable by name once
    /// the scope is attached at the very end, so this must run before anything looks a control up
    /// by name.
    /// </summary>
    private void BuildLayout()
    {
        // Collects every control passed to Named; it stays detached from the window until all
        // registrations are done.
        var nameScope = new NameScope();

        // Sets Name, registers the element in the shared scope and returns it, so creating, naming
        // and adding can be chained in one expression. Avalonia rejects the same name registered
        // for a second, different element, so each name passed here must be unique within the
        // window.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // Sets the Grid row and column attached properties and returns the control for chaining;
        // they only take effect once the control sits in a Grid's Children.
        T Place<T>(T control, int row, int column) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            return control;
        }

        // Builds one entry of the Hide Columns submenu: a menu item and its check mark image, both
        // named so they can be looked up, with the check mark hidden to start. All toggles share
        // the ToggleColumnVisibility handler, so the sender is the only thing that tells which
        // entry was clicked.
        MenuItem CreateColumnToggle(string header, string name, string checkMarkName)
        {
            var checkMark = Named(CreateImage("BlueCheck.png"), checkMarkName);
            checkMark.IsVisible = false;
            var item = Named(new MenuItem
            {
                Header = header,
                Background = Brushes.LightGray,
                Icon = checkMark
            }, name);
            item.Click += ToggleColumnVisibility;
            return item;
        }

        // Loaded through the same asset root as the images; a missing asset makes AssetLoader.Open
        // throw while the window is being built.
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetRoot + "FileCollector.ico")));
        Width = 974;
        MinWidth = 586;
        MinHeight = 476;
        // Only the height follows the content, so the window opens as tall as the body needs but
        // keeps the 974 width; the minimums still bound later resizing.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = "Configure File Collection";

        // DockPanel root: the menu docks to the top, and the body border, added last, fills the
        // remaining space because a DockPanel's last child fills by default.
        var mainPanel = Named(new DockPanel(), "MainPanel");
        Content = mainPanel;

        // Main menu
        var mainMenu = Named(new Menu
        {
            Background = Brushes.Gray,
            Foreground = Brushes.White
        }, "MainMenu");
        DockPanel.SetDock(mainMenu, Dock.Top);
        // Style scoped to the main menu: every MenuItem beneath it gets a light gray background
        // and black text, while the bar itself keeps the gray/white set above.
        mainMenu.Styles.Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.LightGray),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black)
            }
        });
        mainPanel.Children.Add(mainMenu);

        // The underscore marks the access key, so "_File" can be opened with Alt+F and "_Help"
        // with Alt+H.
        var fileMenu = new MenuItem { Header = "_File" };
        mainMenu.Items.Add(fileMenu);

        var loadFileMenuItem = Named(new MenuItem
        {
            Header = "_Open configuration file...",
            Icon = CreateImage("folder_out.png")
        }, "LoadFileMenuItem");
        ToolTip.SetTip(loadFileMenuItem, "Load a different configuration file");
        // ShowOnDisabled lets the tooltip appear even while the item is disabled; the same pairing
        // recurs on most tooltips below.
        ToolTip.SetShowOnDisabled(loadFileMenuItem, true);
        loadFileMenuItem.Click += LoadFileCommand;
        fileMenu.Items.Add(loadFileMenuItem);

        // Save starts disabled, like the Save button at the bottom; both use SaveFileCommand, and
        // neither is enabled anywhere in this method.
        var saveFileMenuItem = Named(new MenuItem
        {
            Header = "_Save configuration file...",
            IsEnabled = false,
            Icon = CreateImage("save.png")
        }, "SaveFileMenuItem");
        ToolTip.SetTip(saveFileMenuItem, "Save current configuration file");
        ToolTip.SetShowOnDisabled(saveFileMenuItem, true);
        saveFileMenuItem.Click += SaveFileCommand;
        fileMenu.Items.Add(saveFileMenuItem);

        var saveFileAsMenuItem = Named(new MenuItem
        {
            Header = "Save configuration file _as...",
            Icon = CreateImage("save_as.png")
        }, "SaveFileAsMenuItem");
        ToolTip.SetTip(saveFileAsMenuItem, "Save current configuration file to a different location");
        ToolTip.SetShowOnDisabled(saveFileAsMenuItem, true);
        saveFileAsMenuItem.Click += SaveAsFileCommand;
        fileMenu.Items.Add(saveFileAsMenuItem);

        var helpMenu = new MenuItem { Header = "_Help" };
        mainMenu.Items.Add(helpMenu);

        // Not passed to Named, so unlike the File items it cannot be found by name; F1 is shown as
        // its gesture.
        var helpMenuItem = new MenuItem
        {
            Header = "Help...",
            InputGesture = KeyGesture.Parse("F1"),
            Icon = CreateImage("Help.png")
        };
        helpMenuItem.Click += HelpCommand;
        helpMenu.Items.Add(helpMenuItem);

        // Dialog body
        var dialogBorder = Named(new Border
        {
            Background = Brushes.Gray,
            Padding = new Thickness(10)
        }, "DialogBorder");
        DockPanel.SetDock(dialogBorder, Dock.Bottom);
        dialogBorder.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.SteelBlue),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.LightBlue),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(Layoutable.MarginProperty, new Thickness(7, 4, 0, 4)),
                new Setter(Layoutable.WidthProperty, 90d),
                new Setter(Layoutable.HeightProperty, 30d)
            }
        });
        // Transparent text boxes with white text and caret on the gray body; the grid adds its own
        // TextBox style further in, which is nearer to its editing cells and so takes precedence
        // there.
        dialogBorder.Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TextBox.CaretBrushProperty, Brushes.White),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.LightBlue),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(5)),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        dialogBorder.Styles.Add(new Style(x => x.OfType<Label>())
        {
            Setters =
            {
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Gives any VirtualizingStackPanel inside the body the same gray background as the border.
        dialogBorder.Styles.Add(new Style(x => x.OfType<VirtualizingStackPanel>())
        {
            Setters =
            {
                new Setter(Panel.BackgroundProperty, Brushes.Gray)
            }
        });
        mainPanel.Children.Add(dialogBorder);

        // Five rows: label, address bar, configuration grid, options, dialog buttons. Only row 2
        // is star-sized, so any height beyond what the content needs goes to the configuration
        // grid.
        var dialogGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto")
        };
        dialogBorder.Child = dialogGrid;

        var ipAddressLabel = Named(new Label { Content = "IPAddress:" }, "IPAddressLabel");
        Grid.SetRow(ipAddressLabel, 0);
        dialogGrid.Children.Add(ipAddressLabel);

        // Address entry and row buttons
        var addressGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(1, 4, 0, 4)
        };
        Grid.SetRow(addressGrid, 1);
        dialogGrid.Children.Add(addressGrid);

        var onlinePanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(onlinePanel, 0);
        addressGrid.Children.Add(onlinePanel);

        var ipAddressPanel = new StackPanel { Orientation = Orientation.Horizontal };
        onlinePanel.Children.Add(ipAddressPanel);

        // Free-text entry; the placeholder only shows the expected dotted format and does not
        // restrict what can be typed.
        var ipAddressTextBox = Named(new TextBox
        {
            Margin = new Thickness(0),
            Width = 108,
            PlaceholderText = "###.###.###.###"
        }, "IPAddressTextBox");
        ipAddressPanel.Children.Add(ipAddressTextBox);

        // Not added to any panel; it appears only as the content of the drop-down button's flyout,
        // and is named so its items can be reached by name.
        var ipAddressListBox = Named(new ListBox
        {
            BorderThickness = new Thickness(0),
            Width = 122
        }, "IPAddressListBox");

        // Opens the address list flyout below the button with its right edge aligned to the
        // button's. The width, margin and square corners override the body's button style so the
        // button sits flush against the text box.
        var ipAddressListButton = Named(new Button
        {
            Content = "▼",
            Margin = new Thickness(0),
            Width = 24,
            CornerRadius = new CornerRadius(0),
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Content = ipAddressListBox
            }
        }, "IPAddressListButton");
        ipAddressPanel.Children.Add(ipAddressListButton);

        var addOnlineButton = Named(new Button
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = CONNECT
        }, "AddOnlineButton");
        ToolTip.SetTip(addOnlineButton, "Retrieve configuration information from the specified IP Address and add it to the collection list");
        ToolTip.SetShowOnDisabled(addOnlineButton, true);
        addOnlineButton.Click += AddOnlineCommand;
        onlinePanel.Children.Add(addOnlineButton);

        // Starts hidden beside the connect button, already holding the CONNECTING_STATUS text.
        var connectionStatus = Named(new Label
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Foreground = Brushes.Goldenrod,
            IsVisible = false,
            Content = CONNECTING_STATUS
        }, "ConnectionStatus");
        onlinePanel.Children.Add(connectionStatus);

        var rowButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(rowButtonPanel, 1);
        addressGrid.Children.Add(rowButtonPanel);

        var addSftpOfflineButton = Named(new Button
        {
            Width = 120,
            Content = "Add SFTP (offline)"
        }, "AddSftpOfflineButton");
        addSftpOfflineButton.Click += AddSftpOfflineCommand;
        ToolTip.SetTip(addSftpOfflineButton, "Add a new control entry with default values (values can be modified).\rThe IP address and control name must be specified manually.");
        ToolTip.SetShowOnDisabled(addSftpOfflineButton, true);
        rowButtonPanel.Children.Add(addSftpOfflineButton);

        var addFtpOfflineButton = Named(new Button
        {
            Width = 120,
            Content = "Add FTP (offline)"
        }, "AddFtpOfflineButton");
        addFtpOfflineButton.Click += AddFtpOfflineCommand;
        ToolTip.SetTip(addFtpOfflineButton, "Add a new control entry with default values (values can be modified).\rThe IP address and control name must be specified manually.");
        ToolTip.SetShowOnDisabled(addFtpOfflineButton, true);
        rowButtonPanel.Children.Add(addFtpOfflineButton);

        // Remove starts disabled. Its IsEnabled is also the binding source for the three row
        // commands in the grid's context menu, so enabling or disabling this button toggles Move
        // row up, Move row down and Remove row together.
        var removeSelected = Named(new Button
        {
            IsEnabled = false,
            Content = "Remove"
        }, "RemoveSelected");
        ToolTip.SetTip(removeSelected, "Remove the selected row from the collection list");
        ToolTip.SetShowOnDisabled(removeSelected, true);
        removeSelected.Click += RemoveSelectedCommand;
        rowButtonPanel.Children.Add(removeSelected);

        var refresh = Named(new Button { Content = "Refresh" }, "Refresh");
        refresh.Click += RefreshCommand;
        rowButtonPanel.Children.Add(refresh);

        // Configuration grid
        var configurationGridBorder = Named(new Border
        {
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1)
        }, "ConfigurationGridBorder");
        Grid.SetRow(configurationGridBorder, 2);
        dialogGrid.Children.Add(configurationGridBorder);

        // Editable single-selection grid. Its binding paths are plain strings, so a property name
        // that no longer matches the row type leaves that column empty instead of failing to
        // compile.
        var configurationGrid = Named(new DataGrid
        {
            GridLinesVisibility = DataGridGridLinesVisibility.None,
            IsReadOnly = false,
            CanUserResizeColumns = true,
            SelectionMode = DataGridSelectionMode.Single
        }, "ConfigurationGrid");
        configurationGridBorder.Child = configurationGrid;
        // ItemsSource and SelectedItem resolve against the window's DataContext. The selection
        // binding is two-way, so clicking a row updates SelectedConfigurationRow and setting that
        // property selects a row; OnSelectionChanged also fires on the same change.
        configurationGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("ConfigurationList"));
        configurationGrid.LoadingRow += OnLoadingRow;
        configurationGrid.CellEditEnded += OnCellEditEnded;
        configurationGrid.SelectionChanged += OnSelectionChanged;
        configurationGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedConfigurationRow") { Mode = BindingMode.TwoWay });

        // Text boxes inside the grid appear while a text cell is being edited, so the cell under
        // edit shows yellow with black text.
        configurationGrid.Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Yellow),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
                new Setter(TextBox.CaretBrushProperty, Brushes.Black)
            }
        });
        configurationGrid.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Gray),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.WhiteSmoke),
                new Setter(DataGridColumnHeader.SeparatorBrushProperty, Brushes.DimGray)
            }
        });
        // Styles the grid's own context menu, which is attached below as the grid's ContextMenu.
        configurationGrid.Styles.Add(new Style(x => x.OfType<ContextMenu>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.LightGray),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.Black),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Gray),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(1))
            }
        });

        // Column order here is the order shown in the grid. Each Build...Cell function is called
        // for every cell realized in its template column.
        var columns = configurationGrid.Columns;
        columns.Add(CreateTemplateColumn(
            CreateHeader("★", "Favorite: A star symbol in this row indicates that it will serve as the template for configuration of new rows"),
            BuildFavoriteCell));
        columns.Add(CreateTemplateColumn(
            CreateHeader("△", "A warning symbol in this column indicates that the control PKI fingerprint verification has not been cached"),
            BuildFingerprintCell));
        // Text columns edit the named property through a two-way binding. Multi-line headers stack
        // their words with \n, so "Update\nInterval\n(secs)" shows as three lines.
        columns.Add(CreateTextColumn("Control Name", "ControlName"));
        columns.Add(CreateTextColumn(CreateHeader("IP", "Primary IP address"), "IP"));
        columns.Add(CreateTextColumn("Backup\nIP", "BackupIP"));
        columns.Add(CreateTemplateColumn("Collect\nDatalog\nfiles", BuildCollectDatalogCell));
        columns.Add(CreateTemplateColumn("Collect\nSystem\nlogs", BuildCollectSystemLogsCell));
        columns.Add(CreateTemplateColumn("Collect\nApp.\nfiles", BuildCollectAppFilesCell));
        columns.Add(CreateTemplateColumn("Collect\nSettings\nfiles", BuildCollectSettingsCell));
        columns.Add(CreateTextColumn("Update\nInterval\n(secs)", "UpdateInterval"));
        columns.Add(CreateTemplateColumn("Path\nincludes\nGroup", BuildPathIncludesGroupCell));
        columns.Add(CreateTemplateColumn("Path\nincludes\nDate", BuildPathIncludesDateCell));
        columns.Add(CreateTemplateColumn("Delete\ndatalog files\nafter collect", BuildDeleteDatalogsCell));
        columns.Add(CreateTemplateColumn("Notify\ncontrol upon\ncollect", BuildNotifyControlCell));
        columns.Add(CreateTemplateColumn("Control\ntime is\nUTC", BuildControlTimeIsUtcCell));
        columns.Add(CreateTemplateColumn("Datalog\nfilenames\nnot localized", BuildDatalogFilenamesNotLocalizedCell));
        columns.Add(CreateTextColumn("Minimum\nsystem info.\ncreation minutes", "MinimumSystemInfoCreationMinutes"));
        columns.Add(CreateTextColumn("Protocol", "Protocol"));
        columns.Add(CreateTextColumn("Account\nName", "AccountName"));
        columns.Add(CreateTextColumn("Password\n(encrypted)", "AccountPasswordEncrypted"));
        columns.Add(CreateTextColumn("Control\nGroup", "GroupName"));
        columns.Add(CreateTextColumn("Application folder", "ApplicationFolder"));
        columns.Add(CreateTextColumn("Application data folder", "ApplicationDataFolder"));
        columns.Add(CreateTextColumn("NV Datalog folder", "NvDatalogFolder"));
        columns.Add(CreateTextColumn("Ram Datalog folder", "RamDatalogFolder"));
        columns.Add(CreateTextColumn("System logs folder", "SystemlogsFolder"));

        // Grid context menu
        var gridContextMenu = new ContextMenu();
        configurationGrid.ContextMenu = gridContextMenu;

        // Holds 17 toggles, one per hideable column. The two symbol columns, Control Name, IP, the
        // four Collect columns and Update Interval have no entry, so they always stay visible
        // through this menu.
        var hideColumnsMenuItem = new MenuItem { Header = "Hide Columns" };
        ToolTip.SetTip(hideColumnsMenuItem, "Specify which configuration grid columns to show/hide");
        ToolTip.SetShowOnDisabled(hideColumnsMenuItem, true);
        gridContextMenu.Items.Add(hideColumnsMenuItem);

        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Backup IP column", "HideBackupIPColumn", "HideBackupIPCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Path includes Group column", "HideIncludeGroupInPathColumn", "HideIncludeGroupInPathCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Path includes Date column", "HideIncludeDateInPathColumn", "HideIncludeDateInPathCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Delete datalog files after collection column", "HideDeleteDatalogsColumn", "HideDeleteDatalogsCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Notify control upon collection column", "HideNotifyControlUponCollectionColumn", "HideNotifyControlUponCollectionCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Control time is UTC column", "HideControlTimeIsUtcColumn", "HideControlTimeIsUtcCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Datalog filenames not localized column", "HideDataogFilenamesNotLocalizedColumn", "HideDatalogFilenamesNotLocalizedCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Minimum system info. creation minutes column", "HideMinimumSystemInfoCreationMinutesColumn", "HideMinimumSystemInfoCreationMinutesCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Protocol column", "HideProtocolColumn", "HideProtocolCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Account Name column", "HideAccountNameColumn", "HideAccountNameCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Password (encrypted) column", "HideAccountPasswordColumn", "HideAccountPasswordCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Control Group column", "HideControlGroupColumn", "HideControlGroupCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Application folder column", "HideApplicationFolderColumn", "HideApplicationFolderCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Application data folder column", "HideApplicationDataFolderColumn", "HideApplicationDataFolderCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide NV Datalog folder column", "HideNVDatalogFolderColumn", "HideNVDatalogFolderCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide Ram Datalog folder column", "HideRamDatalogFolderColumn", "HideRamDatalogFolderCheckMark"));
        hideColumnsMenuItem.Items.Add(CreateColumnToggle("Hide System logs folder column", "HideSystemLogsFolderColumn", "HideSystemLogsFolderCheckMark"));

        gridContextMenu.Items.Add(new Separator());

        var moveRowUp = Named(new MenuItem
        {
            Header = "Move row up",
            Background = Brushes.LightGray,
            InputGesture = KeyGesture.Parse("Ctrl+Up"),
            Icon = CreateImage("MoveUp.png")
        }, "MoveRowUp");
        // Move up and down are enabled exactly when the Remove button is, through a binding that
        // uses the button itself as its source, so no separate selection check is made here.
        moveRowUp.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Source = removeSelected });
        moveRowUp.Click += MoveRowUpClick;
        gridContextMenu.Items.Add(moveRowUp);

        var moveRowDown = Named(new MenuItem
        {
            Header = "Move row down",
            Background = Brushes.LightGray,
            InputGesture = KeyGesture.Parse("Ctrl+Down"),
            Icon = CreateImage("MoveDown.png")
        }, "MoveRowDown");
        moveRowDown.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Source = removeSelected });
        moveRowDown.Click += MoveRowDownClick;
        gridContextMenu.Items.Add(moveRowDown);

        // Shares RemoveSelectedCommand with the Remove button, so both routes remove a row the
        // same way. It is not named, so unlike the move items it cannot be looked up by name.
        var removeRowMenuItem = new MenuItem
        {
            Header = "Remove row",
            Background = Brushes.LightGray,
            InputGesture = KeyGesture.Parse("Delete"),
            Icon = CreateImage("Delete.png")
        };
        ToolTip.SetTip(removeRowMenuItem, "Remove the selected row from the collection list");
        ToolTip.SetShowOnDisabled(removeRowMenuItem, true);
        removeRowMenuItem.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled") { Source = removeSelected });
        removeRowMenuItem.Click += RemoveSelectedCommand;
        gridContextMenu.Items.Add(removeRowMenuItem);

        // Settings collection and purge options
        var optionsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
        };
        Grid.SetRow(optionsGrid, 3);
        dialogGrid.Children.Add(optionsGrid);

        optionsGrid.Children.Add(Place(Named(new Label
        {
            Content = "Settings Collection time of day:"
        }, "SettingsDownloadLabel"), 0, 0));

        // Steps in 15-minute increments and starts at 00:00, since TimeSpan.Zero is midnight.
        var settingsDownloadTime = Place(Named(new TimePicker
        {
            MinuteIncrement = 15,
            SelectedTime = TimeSpan.Zero
        }, "SettingsDownloadTime"), 0, 1);
        ToolTip.SetTip(settingsDownloadTime, "If 'Collect Settings files' is selected, it will occur every day at this time.");
        ToolTip.SetShowOnDisabled(settingsDownloadTime, true);
        optionsGrid.Children.Add(settingsDownloadTime);

        optionsGrid.Children.Add(Place(Named(new Label
        {
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 8, 0, 0),
            Content = "Purge Options:"
        }, "PurgeOptionsHeading"), 1, 0));

        optionsGrid.Children.Add(Place(Named(new Label
        {
            Content = "Purge filename pattern:"
        }, "PurgeFilePatternLabel"), 2, 0));

        // Defaults here and below are plain text ("*.log", "1", "30", "5") with no input
        // restriction, so non-numeric text can be typed into the numeric boxes.
        var purgeFilePattern = Place(Named(new TextBox
        {
            Margin = new Thickness(7, 0, 7, 0),
            Text = "*.log"
        }, "PurgeFilePattern"), 2, 2);
        ToolTip.SetTip(purgeFilePattern, "Files in the folder which match this filename pattern are candidates for purging (deleting)");
        ToolTip.SetShowOnDisabled(purgeFilePattern, true);
        optionsGrid.Children.Add(purgeFilePattern);

        optionsGrid.Children.Add(Place(Named(new Label
        {
            Content = "Minimum GB free for auto-purging:"
        }, "MinGBFreeForAutoPurgingLabel"), 3, 0));

        var minGBFreeForAutoPurging = Place(Named(new TextBox
        {
            Margin = new Thickness(7, 0, 7, 0),
            Text = "1"
        }, "MinGBFreeForAutoPurging"), 3, 1);
        ToolTip.SetTip(minGBFreeForAutoPurging, "When available disk space drops below this number of gigabytes, purging will be activated");
        ToolTip.SetShowOnDisabled(minGBFreeForAutoPurging, true);
        optionsGrid.Children.Add(minGBFreeForAutoPurging);

        optionsGrid.Children.Add(Place(Named(new Label
        {
            Content = "Purge file minimum age (days):"
        }, "PurgeFileMinDaysLabel"), 4, 0));

        var purgeFileMinDays = Place(Named(new TextBox
        {
            Margin = new Thickness(7, 0, 7, 0),
            Text = "30"
        }, "PurgeFileMinDays"), 4, 1);
        ToolTip.SetTip(purgeFileMinDays, "Only files older than this value will be candidates for purging");
        ToolTip.SetShowOnDisabled(purgeFileMinDays, true);
        optionsGrid.Children.Add(purgeFileMinDays);

        optionsGrid.Children.Add(Place(Named(new Label
        {
            Content = "Purge maximum batch size:"
        }, "PurgeMaxBatchSizeLabel"), 5, 0));

        var purgeMaxBatchSize = Place(Named(new TextBox
        {
            Margin = new Thickness(7, 0, 7, 0),
            Text = "5"
        }, "PurgeMaxBatchSize"), 5, 1);
        ToolTip.SetTip(purgeMaxBatchSize, "FileCollector will pace itself by only attempting to delete at most this many files per cycle");
        ToolTip.SetShowOnDisabled(purgeMaxBatchSize, true);
        optionsGrid.Children.Add(purgeMaxBatchSize);

        // Save / Close buttons
        var dialogButtonPanel = Place(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        }, 4, 1);
        dialogGrid.Children.Add(dialogButtonPanel);

        // IsDefault makes Enter activate Save and IsCancel makes Escape activate Close. Enter does
        // nothing while Save is disabled, which is its starting state.
        var saveFileButton = Named(new Button
        {
            IsDefault = true,
            IsEnabled = false,
            Content = "Save"
        }, "SaveFileButton");
        saveFileButton.Click += SaveFileCommand;
        dialogButtonPanel.Children.Add(saveFileButton);

        var cancelButton = Named(new Button
        {
            IsCancel = true,
            Content = "Close"
        }, "CancelButton");
        cancelButton.Click += CloseCommand;
        dialogButtonPanel.Children.Add(cancelButton);

        // Attached and completed only after every Named call. Avalonia refuses registrations into
        // a completed scope, so every Named call must come before these two lines.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Opens the asset stream and decodes it into a Bitmap at once. Each call returns a new Image
    /// because a control can have only one parent, so one Image can't serve two menu items.
    /// </summary>
    private static Image CreateImage(string assetName)
    {
        return new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(AssetRoot + assetName)))
        };
    }

    /// <summary>
    /// Used for headers that need a tooltip; plain string headers passed to the column helpers get
    /// none.
    /// </summary>
    private static TextBlock CreateHeader(string text, string tip)
    {
        var header = new TextBlock { Text = text };
        ToolTip.SetTip(header, tip);
        return header;
    }

    /// <summary>
    /// The header can be a string or a control such as one from CreateHeader. The two-way binding
    /// writes an edit back to the row's property when the cell edit commits.
    /// </summary>
    private static DataGridTextColumn CreateTextColumn(object header, string bindingPath)
    {
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(bindingPath) { Mode = BindingMode.TwoWay }
        };
    }

    /// <summary>
    /// Wraps the builder in a template that ignores both its item and name-scope arguments and
    /// calls buildCell for every cell it realizes, so each cell gets its own control. Row data
    /// reaches that control only through bindings resolved against its data context.
    /// </summary>
    private static DataGridTemplateColumn CreateTemplateColumn(object header, Func<Control> buildCell)
    {
        return new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new FuncDataTemplate<object>((_, _) => buildCell())
        };
    }
}
