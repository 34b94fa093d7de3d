/*
 * Backs a window for editing file-collection configuration rows. The constructor themes every
 * control with the MainWindow brushes, hides the columns listed in the shared hidden-column list,
 * loads the configuration file if it exists, and attaches change handlers only after a short
 * delay. Adding a control online checks the IP address and starts a connection through MainWindow.
 * The attempt ends in FinishedInitializingControlInterface or ConnectionFailed, and outside
 * callers reach both through the static Instance set by the constructor. _controlInterface is the
 * state these paths share, and the add button's label tells whether an attempt is in progress.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;

using ZalvaniaManager;
using SecureShell;

#pragma warning disable CA1416


namespace BelroVia.Views;

public partial class ConfigureFileCollection : Window
{
    #nullable enable
    
    /// <summary>
    /// The connection this dialog is working with; it is null while none exists or while an attempt
    /// is pending, and ConnectionFailed and a cancel both clear it.
    /// </summary>
    private ControlInterface? _controlInterface = null;
    /// <summary>
    /// Set only by the constructor that takes a control; while it is non-null, AddOnlineCommand
    /// will not switch to a different address.
    /// </summary>
    private readonly ControlInterface? _initialControlInterface = null;
    private string filepath = FileCollectionService.ConfigurationFilepath;
    public const string SHOW_ALL = "<SHOW ALL COLUMNS>";

    /// <summary>
    /// Button labels also act as state: AddOnlineCommand treats a button reading CONNECTING as an
    /// attempt in progress, and both outcome paths set the label back to CONNECT.
    /// </summary>
    private const string CONNECT = "Add (online)";
    private const string CONNECTING = "Connecting...";
    private const string CONNECTING_STATUS = "Connecting. Please wait...";
    private readonly System.Timers.Timer _formLoadedTimer;
    private bool _closeConfirmed = false;
    /// <summary>
    /// Set when the user clicks again during an attempt, checked after the await so the result of
    /// that attempt is thrown away, and reset at the start of each new attempt.
    /// </summary>
    private bool _connectCancelled = false;
    
    /// <summary>
    /// Returns the shared static list itself, so changes a caller makes persist and are applied by
    /// the constructor of every dialog opened later.
    /// </summary>
    public static List<string> FileCollectorHiddenColumns
    {
        get
        {
            return _FileCollectorHiddenColumns;
        }
    }
    
    public static bool DefaultFileCollectorHiddenColumns
    {
        get
        {
            return _DefaultFileCollectorHiddenColumns;
        }
        
        set
        {
            _DefaultFileCollectorHiddenColumns = value;
        }
    }

    public ConfigureFileCollection()
    {
        // Assigned first so OnFinishedInitializingControlInterface and OnConnectionFailed reach
        // the most recently built dialog; any earlier dialog stops receiving them.
        Instance = this;
        InitializeComponent(true, true);

        if (OperatingSystem.IsLinux())
        {
            Width += 50;
        }
        
        ConfigurationList = new ObservableCollection<ConfigurationRow>();

        DialogBorder.Background = MainWindow.BackgroundBrush;
        
        ConfigurationGrid.Background = MainWindow.BackgroundBrush;
        ConfigurationGrid.RowBackground = MainWindow.RowBrush;
        ConfigurationGrid.Foreground = MainWindow.ForegroundBrush;

        // The grid handles taps as they bubble up, while key presses tunnel, so the window sees
        // each key before the focused child control does.
        ConfigurationGrid.AddHandler(InputElement.TappedEvent, OnClickedConfigurationGrid, RoutingStrategies.Bubble);
        AddHandler(InputElement.KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);

        IPAddressLabel.Foreground = MainWindow.ForegroundBrush;
        IPAddressLabel.Background = MainWindow.BackgroundBrush;

        IPAddressTextBox.Foreground = MainWindow.ForegroundBrush;
        IPAddressTextBox.Background = MainWindow.BackgroundBrush;
        IPAddressTextBox.CaretBrush = MainWindow.ForegroundBrush;

        IPAddressListBox.Foreground = MainWindow.ForegroundBrush;
        IPAddressListBox.Background = MainWindow.BackgroundBrush;
        // ToArray takes a snapshot, so the list box shows the addresses cached when the dialog
        // opened; later additions to CachedIPs do not appear.
        IPAddressListBox.ItemsSource = MainWindow.CachedIPs.ToArray();
        IPAddressListBox.AddHandler(SelectingItemsControl.SelectionChangedEvent, IPListBoxSelectionChanged, RoutingStrategies.Bubble);
        IPAddressTextBox.AddHandler(InputElement.KeyDownEvent, NetworkSettings.OnIPAddressKeyDown, RoutingStrategies.Tunnel);
        
        // With an empty cache the text box keeps whatever text the layout gave it.
        if (MainWindow.CachedIPs.Count > 0)
        {
            IPAddressTextBox.Text = MainWindow.CachedIPs[0];
        }
        
        SettingsDownloadLabel.Foreground = MainWindow.ForegroundBrush;
        SettingsDownloadLabel.Background = MainWindow.BackgroundBrush;
        SettingsDownloadTime.Foreground = MainWindow.ForegroundBrush;
        SettingsDownloadTime.Background = MainWindow.BackgroundBrush;
        
        PurgeOptionsHeading.Foreground = MainWindow.ForegroundBrush;
        PurgeOptionsHeading.Background = MainWindow.BackgroundBrush;
        PurgeFilePatternLabel.Foreground = MainWindow.ForegroundBrush;
        PurgeFilePatternLabel.Background = MainWindow.BackgroundBrush;
        PurgeFilePattern.Foreground = MainWindow.ForegroundBrush;
        PurgeFilePattern.CaretBrush = MainWindow.ForegroundBrush;
        PurgeFilePattern.Background = MainWindow.BackgroundBrush;
        MinGBFreeForAutoPurgingLabel.Foreground = MainWindow.ForegroundBrush;
        MinGBFreeForAutoPurgingLabel.Background = MainWindow.BackgroundBrush;
        MinGBFreeForAutoPurging.Foreground = MainWindow.ForegroundBrush;
        MinGBFreeForAutoPurging.CaretBrush = MainWindow.ForegroundBrush;
        MinGBFreeForAutoPurging.Background = MainWindow.BackgroundBrush;
        PurgeFileMinDaysLabel.Foreground = MainWindow.ForegroundBrush;
        PurgeFileMinDaysLabel.Background = MainWindow.BackgroundBrush;
        PurgeFileMinDays.Foreground = MainWindow.ForegroundBrush;
        PurgeFileMinDays.CaretBrush = MainWindow.ForegroundBrush;
        PurgeFileMinDays.Background = MainWindow.BackgroundBrush;
        PurgeMaxBatchSizeLabel.Foreground = MainWindow.ForegroundBrush;
        PurgeMaxBatchSizeLabel.Background = MainWindow.BackgroundBrush;
        PurgeMaxBatchSize.Foreground = MainWindow.ForegroundBrush;
        PurgeMaxBatchSize.CaretBrush = MainWindow.ForegroundBrush;
        PurgeMaxBatchSize.Background = MainWindow.BackgroundBrush;
        
        FileCollectorHiddenColumns.ForEach(header => ChangeColumnVisibility(header, MainWindow.Visibility.Hide));

        // If the file is missing nothing is loaded and the grid starts from the empty list created
        // above.
        if (File.Exists(filepath))
        {
            LoadConfiguration(filepath);
        }
        
        // _formLoadedTimer is required because _controlInterface is initially set to null and allowing any settings
        // changes to occur while the form is opening will cause the changes to be skipped by the change processing
        // working on the ConfigurationRow at ConfigurationGrid.SelectedIndex.
        _formLoadedTimer = new System.Timers.Timer { Interval = 500, AutoReset = false };
        _formLoadedTimer.Elapsed += FormFinishedLoading;
        // AutoReset is false, so FormFinishedLoading runs once, about 500 ms after construction,
        // and each handler is attached only once.
        _formLoadedTimer.Start();
    }

    /// <summary>
    /// Runs the parameterless constructor first, which includes loading and starting the timer, and
    /// then records the control as both the current and the initial one, which ties the dialog to
    /// it.
    /// </summary>
    public ConfigureFileCollection(ControlInterface initialControlInterface)
        : this()
    {
        _initialControlInterface = _controlInterface = initialControlInterface;
    }

    /// <summary>
    /// Until this runs, edits to the time picker and the four purge fields do not enable Save;
    /// after it runs, any change to them does.
    /// </summary>
    private void FormFinishedLoading(object? source, ElapsedEventArgs args)
    {
        SettingsDownloadTime.SelectedTimeChanged += OnTimeSpanOptionChanged;
        PurgeFilePattern.TextChanged += OnOptionChanged;
        PurgeFileMinDays.TextChanged += OnOptionChanged;
        PurgeMaxBatchSize.TextChanged += OnOptionChanged;
        MinGBFreeForAutoPurging.TextChanged += OnOptionChanged;
    }
    
    /// <summary>
    /// Only ever enables Save; nothing here disables it again.
    /// </summary>
    public void OnOptionChanged(object? sender, EventArgs e)
    {
        EnableSaveButton(true);
    }
    
    /// <summary>
    /// Adapts the TimePicker event signature to the shared change handler.
    /// </summary>
    public void OnTimeSpanOptionChanged(object? sender, TimePickerSelectedValueChangedEventArgs e)
    {
        OnOptionChanged(sender, new EventArgs());
    }

    public void IPListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection sets the text to null; hiding the flyout closes the drop-down that
        // holds the list.
        IPAddressTextBox.Text = IPAddressListBox.SelectedItem?.ToString();
        IPAddressListButton.Flyout?.Hide();
    }

    public async void AddOnlineCommand(object? sender, RoutedEventArgs e)
    {
        var ipAddress = IPAddressTextBox.Text;

        if (SecureShell.Utility.ValidIPAddress(ipAddress) == false)
        {
            await MessageBox.Show(this, $"Invalid IP Address (\"{ipAddress}\")", "Add online", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
            return;
        }

        // A second click while connecting acts as a cancel: it drops any connection made so far,
        // flags the pending await so its result is discarded, and resets the status and button.
        if (AddOnlineButton.Content as string == CONNECTING)
        {
            if (_controlInterface != null)
            {
                MainWindow.DoDisconnect(_controlInterface, false, false);
            }
            
            _connectCancelled = true;
            ConnectionFailed();
            return;
        }

        if (string.IsNullOrEmpty(ipAddress))
        {
            return;
        }
        
        if (_controlInterface != null)
        {
            // Already connected to this address, so there is no reconnect; the matching grid row
            // is only brought up to date.
            if (_controlInterface.IPAddress == ipAddress)
            {
                FinishedInitializingControlInterface();
                
                return;
            }
            
            // A dialog opened for a given control refuses to switch to another address.
            if (_initialControlInterface != null)
            {
                await MessageBox.Show(this, $"Please disconnect from \"{_initialControlInterface.IPAddress}\" in the main window before connecting to another control.", "Add on-line", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                
                return;
            }
            
            // Otherwise the previous connection made by this dialog is dropped before the new
            // attempt.
            MainWindow.DoDisconnect(_controlInterface, false, false);
            _controlInterface = null;
        }

        AddOnlineButton.Content = CONNECTING;
        ConnectionStatus.Content = CONNECTING_STATUS;
        ConnectionStatus.IsVisible = true;
        _controlInterface = null;
        _connectCancelled = false;

        // Only an Ok result leads to fetching the connected control; any other result leaves
        // _controlInterface null.
        MessageBox.MessageBoxResult result = await MainWindow.EstablishCI_forFileCollector(ipAddress, this);

        if (result == MessageBox.MessageBoxResult.Ok)
        {
            MainWindow.GetConnectedControlInterface(out _controlInterface);
        }

        // The user cancelled while the attempt was pending: drop any connection it produced.
        if (_connectCancelled)
        {
            if (_controlInterface != null)
            {
                MainWindow.DoDisconnect(_controlInterface, false, false);
            }

            _controlInterface = null;
            return;
        }

        // On success this method leaves the button reading CONNECTING; only
        // FinishedInitializingControlInterface or ConnectionFailed set it back.
        if (_controlInterface == null)
        {
            ConnectionFailed();
        }
    }

    /// <summary>
    /// Looks for a row with the same ControlName (the first one if names repeat) and refreshes it
    /// with the flag false. If none is found, it builds a new row with the flag true. A new row is
    /// the default only when the list was empty: the first control added becomes the default, and a
    /// second control with a different name does not.
    /// </summary>
    private void FinishedInitializingControlInterface()
    {
        ConfigurationRow? row = null;

        if (_controlInterface != null)
        {
            if (ConfigurationList.Count > 0)
            {
                row = ConfigurationList.FirstOrDefault(r => r.ControlName == _controlInterface.ControlName);
            }
            
            if (row != null)
            {
                PopulateRowFromControlInterface(_controlInterface, row, false, _controlInterface.FileCollectionType);
            }
            else
            {
                row = new()
                {
                    IsDefaultConfiguration = ConfigurationList.Count < 1
                };
                
                PopulateRowFromControlInterface(_controlInterface, row, true, _controlInterface.FileCollectionType);
                
                ConfigurationList.Add(row);
            }

            ConnectionStatus.Content = $"(added control {_controlInterface.ControlName})";
            // ConnectionStatus: remains with IsVisible = true
            AddOnlineButton.Content = CONNECT;
        }
    }
    
    public static void OnFinishedInitializingControlInterface()
    {
        Instance?.FinishedInitializingControlInterface();
    }

    /// <summary>
    /// Reports the address currently in the text box, which the user may have edited since the
    /// attempt began.
    /// </summary>
    private void ConnectionFailed()
    {
        _controlInterface = null;
        ConnectionStatus.Content = $"(connection to {IPAddressTextBox.Text} failed)";
        ConnectionStatus.IsVisible = true;
        
        AddOnlineButton.Content = CONNECT;
    }
    
    public static void OnConnectionFailed()
    {
        Instance?.ConnectionFailed();
    }
    
    private void RefreshGrid()
    {
        // Clearing the source first makes the grid drop its rows and rebuild them from the current
        // contents of ConfigurationList.
        ConfigurationGrid.ItemsSource = null;
        ConfigurationGrid.ItemsSource = ConfigurationList;
    }
    
    public void RefreshCommand(object? sender, RoutedEventArgs e)
    {
        RefreshGrid();
    }
    
    /// <summary>
    /// Encrypts with a fixed key through SecureShell.Utility and returns the string it writes to
    /// the out parameter.
    /// </summary>
    private static string EncryptPassword(string value)
    {
        const string ENCRYPTION_KEY = "PLACEHOLDER_KEY_";
        
        SecureShell.Utility.EncryptString(value, ENCRYPTION_KEY, out string encryptedPassword);
        return encryptedPassword;
    }

    /// <summary>
    /// SFTP is tested first because "SFTP" also contains "FTP". For example, "SFTP server" and
    /// "Cyber link" give SFTP, while "Hybrid" and "plain FTP" give FTP. Any other input falls
    /// through to SFTP.
    /// </summary>
    private static string CollectionProtocol(string rawProtocolString)
    {
        if ((rawProtocolString.Contains("SFTP", StringComparison.OrdinalIgnoreCase))
          || (rawProtocolString.Contains("Cyber", StringComparison.OrdinalIgnoreCase)))
        {
            return "SFTP";
        }
        
        if ((rawProtocolString.Contains("FTP", StringComparison.OrdinalIgnoreCase))
          || (rawProtocolString.Contains("Hybrid", StringComparison.OrdinalIgnoreCase)))
        {
            return "FTP";
        }
        
        return "SFTP";
    }
}
