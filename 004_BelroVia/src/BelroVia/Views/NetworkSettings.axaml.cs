/*
 * Edits one control's network settings in a window: each adapter's mode, IP address and subnet
 * mask, plus a shared gateway, the NTP server and polling interval, and the auto-discovery beacon.
 * PrepareDialog copies the control's current values into working lists and wires the handlers.
 * Edits land in those lists, and each change refreshes the Apply button and colours fields that
 * differ from the control's values. Apply validates the working state, lists the differences for
 * confirmation, sends them to the control in a fixed order and, on success, copies the working
 * state back as the new baseline. The working state can also be saved to and loaded from XML,
 * which drives the restore flow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

using ZalvaniaManager;
using SecureShell;
using System.Xml;

namespace BelroVia.Views
{
    public partial class NetworkSettings : Window
    {
        /// <summary>
        /// The window's 1-based position in Instances when it was constructed, used to scale the
        /// cascade offset. Once windows close and are removed, a later window can get the same
        /// number as one that is still open.
        /// </summary>
        private readonly int _iNum;

        /// <summary>
        /// Shown for an empty gateway in the change list. On load it is treated as "no NTP server",
        /// which turns NTP off.
        /// </summary>
        public const string EMPTY_IP_ADDRESS = "0.0.0.0";

        /// <summary>
        /// Source of the baseline values. PrepareDialog dereferences it without a null check, so it
        /// must be called with a non-null control before the dialog is used.
        /// </summary>
        private ControlInterface? _controlInterface;
        private bool _anApplicationIsRunning;
        /// <summary>
        /// Working copies of the adapter settings. These three lists are parallel and indexed by
        /// adapter number. The code uses both _ipAddresses.Count and _adapterModes.Count as the
        /// adapter count, so the lists must stay the same length as each other and as the control's
        /// lists they are compared against.
        /// </summary>
        private List<string> _ipAddresses;
        private List<string> _subnetMasks;
        private List<ControlInterface.ADAPTER_MODE> _adapterModes;
        /// <summary>
        /// The gateway, NTP address and NTP enable flag are read from their controls only in Apply
        /// and during a file load. Between those points they hold the last applied or loaded
        /// values, not what is currently typed.
        /// </summary>
        private string _gatewayAddress;
        private string _ntpAddress;
        private bool _ntpEnabled;
        /// <summary>
        /// Parsed from its text box by VerifyNtp and during a file load. When a loaded value does
        /// not parse, TryParse writes 0 here.
        /// </summary>
        private int _ntpPollingSeconds;
        /// <summary>
        /// Index of the adapter shown in the edit fields. SelectAdapter keeps it in step with the
        /// list box selection.
        /// </summary>
        private int _currentAdapter;
        /// <summary>
        /// Index of the adapter whose address matches the session's IP address, or 0 when none
        /// matches. Changes to this adapter add a session warning and may set the replacement
        /// address.
        /// </summary>
        private int _connectedAdapter;
        private string _connectedIPAddress;
        /// <summary>
        /// Set when Apply runs and the connected adapter's address differs from the session
        /// address. After a successful apply, the main window is repointed to this address.
        /// </summary>
        private string _replacementIPAddress;

        /// <summary>
        /// Pixel step for cascading: window n moves n times this amount right and down, so the
        /// second window shifts 32 pixels each way.
        /// </summary>
        private const int C_INDENT = 16;
        /// <summary>
        /// Accepted NTP polling range in seconds, inclusive, checked by VerifyNtp.
        /// </summary>
        private const int MIN_NTP_POLLING_SECONDS = 1;
        private const int MAX_NTP_POLLING_SECONDS = 256;
        private const uint DISABLED_IP_VALUE = 0u;

        // account levels required for editing network settings and for the beacon
        private const int EDIT_NAT_ACCESS_LEVEL = 11;
        /// <summary>
        /// Both levels are compared with ControlInterface.AccountLevel. Below 11, the network
        /// fields are read-only and SendChangesToControl refuses to send. Below 15, the beacon
        /// checkbox is locked to the control's value.
        /// </summary>
        private const int CONTROL_ACCESS_LEVEL = 15;

        /// <summary>
        /// Help topic passed to MainWindow.GlobalShowHelp by F1 and by the Help button.
        /// </summary>
        private const int HELP_NETWORK_SETTINGS = 26;

        // adapter listbox sizing
        private const int _adapterMenuNormHeight = 8;
        /// <summary>
        /// The adapter list shows up to 8 rows before scrolling. Its height is this spacing plus 20
        /// pixels per visible row.
        /// </summary>
        private const int _adapterMenuSpacingHeight = 6;
        private const int _adapterMenuItemHeight = 20;

        /// <summary>
        /// Becomes true once an adapter matching the session address is found, so the first match
        /// wins.
        /// </summary>
        private bool _assignedConnectedAdapter = false;
        /// <summary>
        /// True after a successful apply, or after an Apply that found nothing to change. OnClosing
        /// treats it as success.
        /// </summary>
        private bool _acceptedChanges = false;
        /// <summary>
        /// Set when PrepareDialog loads a file. Show uses it to report a restore that changes
        /// nothing.
        /// </summary>
        private bool _isRestoreOperation = false;
        /// <summary>
        /// Limits the "no restore changes" report to one per dialog.
        /// </summary>
        private bool _reportedNoRestoreChanges = false;

        /// <summary>
        /// Bound as the list box ItemsSource, with one "Adapter#n" entry per working adapter.
        /// </summary>
        public ObservableCollection<string> Adapters = new ObservableCollection<string>();

        /// <summary>
        /// Every open dialog, shared across instances. Used for cascading and by CloseInstances.
        /// </summary>
        private static readonly List<NetworkSettings> Instances = new List<NetworkSettings>();
        /// <summary>
        /// Result given to the task returned by Show when the window closes. It is static, so all
        /// dialogs share it, and in this class only CloseCommand assigns it.
        /// </summary>
        private static MessageBox.MessageBoxResult _result = MessageBox.MessageBoxResult.Cancel;

        /// <summary>
        /// Sets every field to an empty default so the dialog is consistent before PrepareDialog
        /// fills it from a control.
        /// </summary>
        public NetworkSettings()
        {
            InitializeComponent();

            // living data
            _anApplicationIsRunning = false;
            _ipAddresses = new List<string>();
            _subnetMasks = new List<string>();
            _adapterModes = new List<ControlInterface.ADAPTER_MODE>();
            _gatewayAddress = "";
            _ntpAddress = "";
            _ntpEnabled = false;
            _ntpPollingSeconds = 0;

            _connectedIPAddress = "";
            _replacementIPAddress = "";

            _currentAdapter = 0;
            _connectedAdapter = 0;
            _assignedConnectedAdapter = false;
            _acceptedChanges = false;

            _isRestoreOperation = false;
            _reportedNoRestoreChanges = false;

            Instances.Add(this);
            _iNum = Instances.Count;

            // Only windows after the first are cascaded, and the shift happens 500 ms after
            // construction.
            if (Instances.Count > 1)
            {
                // AutoReset false makes the timer fire once. Its Elapsed event is raised on a
                // thread-pool thread.
                var startupTimer = new System.Timers.Timer(500) { AutoReset = false };
                startupTimer.Elapsed += CascadeWindowPosition;
                startupTimer.Start();
            }
        }

        // offset this window from earlier instances
        void CascadeWindowPosition(object? source, ElapsedEventArgs? args)
        {
            // Runs from the timer's Elapsed event, so the position change goes through
            // MainWindow.DoInvoke. The offset is added to wherever the window is at that moment.
            ZalvaniaManager.MainWindow.DoInvoke(new Action(() =>
                Position = new PixelPoint(Position.X + (C_INDENT * _iNum), this.Position.Y + (C_INDENT * _iNum))));
        }

        // =====================================================================
        // 0. SUPPORTING FUNCTIONS FOR NETWORK ADAPTERS
        // =====================================================================
        #region Supporting functions for network adapters
        private static string AdapterName(int i)
        {
            // Labels are 1-based: index 0 becomes "Adapter#1".
            return "Adapter#" + (i + 1).ToString();
        }
        private static string MaskName(int i)
        {
            // Also 1-based. Used only in the invalid-mask message.
            return "Mask#" + (i + 1).ToString();
        }
        #endregion

        // =====================================================================
        // PUBLIC ACCESSOR FUNCTIONS AND ROUTINES
        // =====================================================================
        #region Public Accessor functions and routines
        public void PrepareDialog(ControlInterface? controlInterface, bool anApplicationIsRunning, string configurationFilePathToLoad = "")
        {
            // set "living" data
            _controlInterface = controlInterface;
            // The lists are copied, so edits in the dialog leave the control's lists untouched
            // until CacheConfigurationChanges replaces them.
            _ipAddresses = new List<string>(_controlInterface.AdapterIPAddresses);  // initialize to whatever the control has now
            _subnetMasks = new List<string>(_controlInterface.SubnetMasks);      // initialize to whatever the control has now
            _gatewayAddress = _controlInterface.GatewayAddress;         // initialize to whatever the control has now
            _adapterModes = new List<ControlInterface.ADAPTER_MODE>(_controlInterface.AdapterModes);
            _ntpEnabled = _controlInterface.NTP_Enabled;
            _ntpPollingSeconds = _controlInterface.NTP_PollingSeconds;
            _ntpAddress = _controlInterface.NTP_Address;

            _anApplicationIsRunning = anApplicationIsRunning;

            Title = "Network settings for " + _controlInterface.ControlName;      // set title for this control

            // set information
            _connectedIPAddress = _controlInterface.IPAddress;
            // The session address is kept separately so it can be compared with each adapter and
            // later replaced in the main window.
            CurrentIPAddress.Content = "Current IP address: " + _connectedIPAddress;

            // set colors to match background
            Foreground = MainWindow.ForegroundBrush;
            DialogBorder.Background = MainWindow.BackgroundBrush;     // match color around tabs to background color
            AdaptersLB.Foreground = MainWindow.ForegroundBrush;
            AdaptersLB.Background = MainWindow.BackgroundBrush;
            IPAddress_TextBox.Background = MainWindow.BackgroundBrush;
            IPAddress_TextBox.Foreground = MainWindow.ForegroundBrush;
            IPAddress_TextBox.CaretBrush = MainWindow.ForegroundBrush;
            SubnetMask_TextBox.Background = MainWindow.BackgroundBrush;
            SubnetMask_TextBox.Foreground = MainWindow.ForegroundBrush;
            SubnetMask_TextBox.CaretBrush = MainWindow.ForegroundBrush;
            GatewayAddress_TextBox.Background = MainWindow.BackgroundBrush;
            GatewayAddress_TextBox.Foreground = MainWindow.ForegroundBrush;
            GatewayAddress_TextBox.CaretBrush = MainWindow.ForegroundBrush;
            EnableNTP.Background = MainWindow.BackgroundBrush;
            EnableNTP.Foreground = MainWindow.ForegroundBrush;
            NTP_IPAddress_TextBox.Background = MainWindow.BackgroundBrush;
            NTP_IPAddress_TextBox.Foreground = MainWindow.ForegroundBrush;
            NTP_IPAddress_TextBox.CaretBrush = MainWindow.ForegroundBrush;
            NTP_PollingSeconds_TextBox.Background= MainWindow.BackgroundBrush;
            NTP_PollingSeconds_TextBox.Foreground = MainWindow.ForegroundBrush;
            NTP_PollingSeconds_TextBox.CaretBrush = MainWindow.ForegroundBrush;
            EnableBeacon.Background = MainWindow.BackgroundBrush;
            EnableBeacon.Foreground = MainWindow.ForegroundBrush;

            // set handlers for keyboard and scrollbar activity
            // Need "true" for handledEventsToo, or else the view won't scroll on the way "up" after the view scrolls on the way "down".
            // Plus - the linux control doesn't respond until the user has scrolled completely back to the first line...
            this.AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel, true);
            this.PointerMoved += OnPointerMoved;
            // The key filters run in the tunnel phase, so a rejected key is marked handled before
            // the text box receives it. The four address boxes use the period-aware filter; the
            // polling box uses the digit-only filter.
            IPAddress_TextBox.AddHandler(KeyDownEvent, OnIPAddressKeyDown, RoutingStrategies.Tunnel, false);
            SubnetMask_TextBox.AddHandler(KeyDownEvent, OnIPAddressKeyDown, RoutingStrategies.Tunnel, false);
            GatewayAddress_TextBox.AddHandler(KeyDownEvent, OnIPAddressKeyDown, RoutingStrategies.Tunnel, false);
            NTP_IPAddress_TextBox.AddHandler(KeyDownEvent, OnIPAddressKeyDown, RoutingStrategies.Tunnel, false);
            NTP_PollingSeconds_TextBox.AddHandler(KeyDownEvent, OnIntEditKeyDown, RoutingStrategies.Tunnel, false);

            // set the two listboxes up for what's selected and how to scroll
            AdaptersLB.AddHandler(global::Avalonia.Controls.ListBox.SelectionChangedEvent, OnAdapterSelected, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            // The role buttons and the list selection are subscribed with handledEventsToo, so
            // they fire even when another handler has marked the event handled. Re-entrant firing
            // caused by code is filtered by InternalCallScope instead.
            Disabled_RadioButton.AddHandler(RadioButton.IsCheckedChangedEvent, OnAdapterRoleChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            DHCP_RadioButton.AddHandler(RadioButton.IsCheckedChangedEvent, OnAdapterRoleChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            Configured_RadioButton.AddHandler(RadioButton.IsCheckedChangedEvent, OnAdapterRoleChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);

            // populate listbox of adapters
            int show = Math.Min(_adapterMenuNormHeight, Math.Max(1, _ipAddresses.Count));
            // Example: 3 adapters give 6 + 3 × 20 = 66 pixels. With no adapters the list is still
            // sized for one row (26), and above 8 adapters it stops growing at 166.
            AdaptersLB.Height = _adapterMenuSpacingHeight + (show * _adapterMenuItemHeight);

            for (int i=0; i<_ipAddresses.Count; i++)
            {
                Adapters.Add(AdapterName(i));
            }
            // assign correct adapter as "selected" or index 0 if none are correct
            for (int i=0; i<_ipAddresses.Count; i++)
            {
                // Finds the first adapter whose working address equals the session address. The
                // _currentAdapter value set here is overwritten by SelectAdapter(0) below, so only
                // _connectedAdapter keeps the match.
                if (!_assignedConnectedAdapter)
                {
                    if (_ipAddresses[i] == _controlInterface.IPAddress)
                    {
                        _currentAdapter = i;
                        _connectedAdapter = i;
                        _assignedConnectedAdapter = true;
                    }
                }
            }
            AdaptersLB.ItemsSource = null;
            AdaptersLB.ItemsSource = Adapters;
            // Always opens on the first adapter, whichever one is connected. This fills the IP,
            // mask and gateway boxes and checks the matching role button.
            SelectAdapter(0);       // current listbox item is selected element. Note that adapter at index 0 is special (it gets gateway IP as well)

            // NTP settings
            EnableNTP.IsChecked = _ntpEnabled;
            NTP_PollingSeconds_TextBox.Text = _ntpPollingSeconds.ToString();
            NTP_IPAddress_TextBox.Text = _ntpAddress;

            // these handlers should be set AFTER we've populated the controls so they don't give us bad data
            IPAddress_TextBox.AddHandler(KeyUpEvent, OnIPAddressChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            // Key-up on the address and mask boxes writes into the working lists. The gateway, NTP
            // and beacon handlers only refresh the Apply state; the fields behind those controls
            // are read at Apply time.
            SubnetMask_TextBox.AddHandler(KeyUpEvent, OnSubnetMaskChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            GatewayAddress_TextBox.AddHandler(KeyUpEvent, OnSomethingChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            EnableNTP.AddHandler(CheckBox.IsCheckedChangedEvent, OnSomethingChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            NTP_IPAddress_TextBox.AddHandler(KeyUpEvent, OnSomethingChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            NTP_PollingSeconds_TextBox.AddHandler(KeyUpEvent, OnSomethingChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);
            EnableBeacon.AddHandler(CheckBox.IsCheckedChangedEvent, OnEnableBeaconChanged, RoutingStrategies.Bubble | RoutingStrategies.Tunnel, true);

            // Adjust labels for linux control
            if (_controlInterface.IsLinuxControl)
            {
                EnableNTP.Content = "Enable NTP";
                NtpIpLabel.Content = "NTP IP address";
                NtpPollingIntervalLabel.Content = "NTP polling interval (seconds)";
            }

            // The beacon checkbox starts from the control's value. The dialog keeps no working
            // copy of it, so every comparison reads the checkbox.
            EnableBeacon.IsChecked = _controlInterface.BeaconEnabled;

            // Correct an edge case where a Linux box didn't previously know which adapters were available in a specific configuration
            if (OperatingSystem.IsLinux())
            {
                // Tests the operating system this program runs on, not the control's. A DHCP
                // adapter with no address becomes Disabled in the working copy only, so its mode
                // then differs from the control's.
                for (int i = 0; i < _ipAddresses.Count && i < _adapterModes.Count; i++)
                {
                    if (_adapterModes[i] == ControlInterface.ADAPTER_MODE.DHCP && string.IsNullOrEmpty(_ipAddresses[i]))
                    {
                        _adapterModes[i] = ControlInterface.ADAPTER_MODE.Disabled;
                    }
                }
            }

            // upon startup, set status according to what we know with interface state
            if (!string.IsNullOrEmpty(configurationFilePathToLoad))
            {
                // The file overwrites the working values and the controls, so its differences show
                // as pending changes once the interface is enabled.
                _isRestoreOperation = true;
                LoadConfigurationFile(configurationFilePathToLoad);
            }

            // Recomputes enablement and the Apply state from whatever was copied or loaded.
            EnableInterface(_isRestoreOperation);
            // Preparation itself never counts as accepted changes, even though EnableInterface ran
            // comparisons.
            _acceptedChanges = false;
        }

        // PUBLIC: for event processing
        public void OnPointerMoved(object? sender, global::Avalonia.Input.PointerEventArgs e)
        {
            // Forwards pointer movement to the main window's shared handler.
            MainWindow.BaseHandlePointerMoved(sender, e);
        }
        #endregion

        // =====================================================================
        // 1. ENABLING CONTROLS (Enable DIG/FAST/SLOW or FAST/SLOW/STATIC)
        // =====================================================================
        #region Enabling Controls
        public class InternalCallScope : IDisposable
        {
            /// <summary>
            /// One flag shared by every dialog and every scope. It is not a counter, so disposing
            /// any scope clears it even if an outer scope is still open.
            /// </summary>
            private static bool _active = false;
            public static bool Active => _active;

            /// <summary>
            /// While the flag is set, SelectAdapter and OnAdapterRoleChanged return at once. This
            /// stops events raised by setting SelectedIndex or IsChecked in code from looping back
            /// into them.
            /// </summary>
            public InternalCallScope()
            {
                _active = true;
            }

            /// <summary>
            /// Clears the shared flag, so later selection and role events are processed normally.
            /// </summary>
            void IDisposable.Dispose()
            {
                _active = false;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Locks out closing and re-applying while changes are being sent. The constructor disables
        /// Close and Apply and sets InEffect, which CloseCommand checks. With a null dialog it does
        /// nothing.
        /// </summary>
        public class ApplyingChangesScope : IDisposable
        {
            /// <summary>
            /// Static, so a send in progress in any dialog blocks CloseCommand in all of them.
            /// </summary>
            private static bool _inEffect = false;
            private readonly NetworkSettings? _dialog;
            public static bool InEffect { get { return _inEffect; } set { _inEffect = value; } }

            public ApplyingChangesScope(NetworkSettings? dialog)
            {
                _dialog = dialog;
                if (dialog != null)
                {
                    dialog.CloseButton.IsEnabled = false;
                    dialog.ApplyButton.IsEnabled = false;
                    InEffect = true;
                }
            }

            /// <summary>
            /// Re-enables Close and Apply even when the send threw, because the using block in
            /// SendChangesToControl disposes the scope on every exit.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (_dialog != null)
                {
                    _dialog.CloseButton.IsEnabled = true;
                    _dialog.ApplyButton.IsEnabled = true;
                    InEffect = false;
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// The colour that marks a value differing from the control's, chosen for the dark or light
        /// theme.
        /// </summary>
        private static IBrush ModifiedBrush => MainWindow.Dark ? Brushes.LimeGreen : Brushes.MediumSeaGreen;
        private static void ShowAsModified(TextBox control, bool modified)
        {
            control.Foreground = modified ? ModifiedBrush : MainWindow.ForegroundBrush; ;
        }
        private static void ShowAsModified(CheckBox control, bool modified)
        {
            control.Foreground = modified ? ModifiedBrush : MainWindow.ForegroundBrush; ;
        }
        private static void ShowAsModified(RadioButton control, bool modified)
        {
            control.Foreground = modified ? ModifiedBrush : MainWindow.ForegroundBrush; ;
        }

        /// <summary>
        /// Enables or disables Apply. When enabling, it recolours each field against the control's
        /// stored values rather than the working copies, so typed or loaded values that differ show
        /// as modified. It is called with the default on every keystroke and checkbox change, so
        /// Apply becomes enabled even when an edit restores the original value.
        /// </summary>
        private void EnableApplyButton(bool enable = true)
        {
            ApplyButton.IsEnabled = enable;

            if (enable && _controlInterface != null)
            {
                // okay to indicate differences "loaded" from the config file if this operation was by restore
                // -->if not restore, these should all indicate they match what we "know" from the control
                bool show = IPAddress_TextBox.Text != null && IPAddress_TextBox.Text != _controlInterface.AdapterIPAddresses[_currentAdapter];
                // Compares the box with the control's entry at _currentAdapter, so the control's
                // lists must have at least as many entries as the working lists. A null text never
                // counts as modified.
                ShowAsModified(IPAddress_TextBox, show);
                show = SubnetMask_TextBox.Text != null && SubnetMask_TextBox.Text != _controlInterface.SubnetMasks[_currentAdapter];
                ShowAsModified(SubnetMask_TextBox, show);
                show = GatewayAddress_TextBox.Text != null && GatewayAddress_TextBox.Text != _controlInterface.GatewayAddress;
                ShowAsModified(GatewayAddress_TextBox, show);
                show = NTP_IPAddress_TextBox.Text != null && NTP_IPAddress_TextBox.Text != _controlInterface.NTP_Address;
                ShowAsModified(NTP_IPAddress_TextBox, show);
                // The polling box is compared as text, so "010" differs from 10.
                show = NTP_PollingSeconds_TextBox.Text != null && NTP_PollingSeconds_TextBox.Text != _controlInterface.NTP_PollingSeconds.ToString();
                ShowAsModified(NTP_PollingSeconds_TextBox, show);

                // okay to indicate differences "loaded" from the config file if this operation was by restore
                // -->if not restore, these should all indicate they match what we "know" from the control
                show = EnableNTP.IsChecked != _controlInterface.NTP_Enabled;
                // Nullable comparison: an indeterminate (null) checkbox state always counts as
                // modified.
                ShowAsModified(EnableNTP, show);
                show = EnableBeacon.IsChecked != _controlInterface.BeaconEnabled;
                ShowAsModified(EnableBeacon, show);
                // All three role buttons are reset first. Then only the button for the current
                // adapter's working mode is coloured, and only when that mode differs from the
                // control's.
                ShowAsModified(Disabled_RadioButton, false);
                ShowAsModified(DHCP_RadioButton, false);
                ShowAsModified(Configured_RadioButton, false);
                if (_adapterModes[_currentAdapter] != _controlInterface.AdapterModes[_currentAdapter])
                {
                    switch (_adapterModes[_currentAdapter])
                    {
                        case ControlInterface.ADAPTER_MODE.Disabled: ShowAsModified(Disabled_RadioButton, true); break;
                        case ControlInterface.ADAPTER_MODE.DHCP: ShowAsModified(DHCP_RadioButton, true); break;
                        case ControlInterface.ADAPTER_MODE.Configurable: ShowAsModified(Configured_RadioButton, true); break;
                    }
                }
            }
        }
        /// <summary>
        /// Returns every field to the normal foreground colour. Used when the working state matches
        /// the control.
        /// </summary>
        private void ValuesUpToDate()
        {
            // everything matches what we "know" from the control
            ShowAsModified(IPAddress_TextBox, false);
            ShowAsModified(SubnetMask_TextBox, false);
            ShowAsModified(GatewayAddress_TextBox, false);
            ShowAsModified(NTP_IPAddress_TextBox, false);
            ShowAsModified(NTP_PollingSeconds_TextBox, false);

            ShowAsModified(EnableNTP, false);
            ShowAsModified(EnableBeacon, false);
            ShowAsModified(Disabled_RadioButton, false);
            ShowAsModified(DHCP_RadioButton, false);
            ShowAsModified(Configured_RadioButton, false);
        }

        // this is the centralized routine where we consider ALL controls to enable
        private void EnableInterface(bool reportIfNoRestoreChanges = false)
        {
            // The scope keeps list and radio-button events raised by the updates below from
            // re-entering the selection handlers.
            using (var scope = new InternalCallScope())
            {
                bool fullAccess = true;
                // A null interface makes the lifted comparison false, so full access is assumed.
                // Below level 11, the NTP controls are disabled and the warning label is shown.
                if (_controlInterface?.AccountLevel < EDIT_NAT_ACCESS_LEVEL)
                {
                    fullAccess = false;
                    NTP_IPAddress_TextBox.IsEnabled = false;
                    NTP_PollingSeconds_TextBox.IsEnabled = false;
                    EnableNTP.IsEnabled = false;

                    // indication that we can't modify some stuff because the account level for control is limited
                    DisabledLabel.Text = "Insufficient login credentials to modify network configuration";
                }
                if (!fullAccess)
                {
                    DisabledLabel.IsVisible = true;
                    DisabledLabel.Foreground = Brushes.Salmon;
                }
                else
                {
                    DisabledLabel.IsVisible = false;
                }

                // The address and mask boxes are editable only for a Configurable adapter with
                // full access. DHCP and Disabled adapters show their values read-only.
                if (!AdapterConfigurable(_currentAdapter))
                {
                    IPAddress_TextBox.IsEnabled = false;        // can't set IP address if disabled or DHCP
                    SubnetMask_TextBox.IsEnabled = false;
                }
                else
                {
                    IPAddress_TextBox.IsEnabled = fullAccess;
                    SubnetMask_TextBox.IsEnabled = fullAccess;
                }
                // The gateway box depends only on access level, because the gateway is shared by
                // all adapters.
                GatewayAddress_TextBox.IsEnabled = fullAccess;              // checks the access level to disable it if not enough

                // Role buttons are only disabled here. Re-enabling DHCP and Disabled comes from
                // SelectAdapter's per-adapter support check.
                if (!fullAccess)
                {
                    Disabled_RadioButton.IsEnabled = false;
                    DHCP_RadioButton.IsEnabled = false;
                    Configured_RadioButton.IsEnabled = false;
                }

                // The beacon needs the higher level: a user with network access below 15 can edit
                // addresses but not the beacon.
                if (_controlInterface?.AccountLevel < CONTROL_ACCESS_LEVEL)
                {
                    EnableBeacon.IsEnabled = false;
                }

                // A local variable receives the replacement address, so this check leaves
                // _replacementIPAddress unchanged. Only Apply's call sets that field.
                string replacementIP = "";
                string changeList = ChangesListForConfirmation(ref replacementIP);
                // An empty change list means the working state matches the control, so Apply is
                // disabled and all highlights are cleared.
                if (string.IsNullOrEmpty(changeList))
                {
                    EnableApplyButton(false);
                    ValuesUpToDate();
                }
                else
                {
                    EnableApplyButton();
                }
            } 
        }
        /// <summary>
        /// Counts the modes list. Other loops use _ipAddresses.Count, which relies on the lists
        /// being parallel.
        /// </summary>
        private int AdapterCount => _adapterModes.Count;

        #endregion

        // =====================================================================
        // SHOW ROUTINE
        // =====================================================================
        #region Dialog show

        public static Task<MessageBox.MessageBoxResult> Show(Window parent, NetworkSettings dialog)
        {
            // The returned task completes when the window closes, not when it opens, with the
            // value of the static _result at that moment.
            var tcs = new TaskCompletionSource<MessageBox.MessageBoxResult>();

            dialog.Closed += (_, _) =>
            {
                tcs.TrySetResult(_result);
            };

            // ShowDialog's task is not awaited, so the code below runs as soon as the window is
            // shown.
            if (parent != null)
            {
                dialog.ShowDialog(parent);      
            }
            else
            {
                dialog.Show();  // show a dialog that is not tied to a parent
            }

            // if apply button is disabled, no changes were made
            // MainWindow must check this result later to determine whether or not to set restore result to error
            if (!dialog.ApplyButton.IsEnabled && dialog._isRestoreOperation && !dialog._reportedNoRestoreChanges)
            {
                // A disabled Apply right after preparation means the loaded file matched the
                // control. This is reported once per dialog, to the tab window and in a message
                // box, and only for dialogs prepared with a file.
                string report = "The restore operation did not call for any network settings changes...";
                MainWindow.AddTabWindowMessage("  • " + report + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both);
                MessageBox.Show(dialog, report, "Restore network settings", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Info);
                dialog._reportedNoRestoreChanges = true;
            }

            return tcs.Task;
        }
        #endregion

        // =====================================================================
        // 3. USER ACTIONS
        // =====================================================================
        #region User actions
        private void SelectAdapter(int index)
        {
            // Avoid processing events with reentrancy from CHANGING data in AT events
            if (InternalCallScope.Active)
            {
                // Returns without changing anything if a scope is already open.
                return;
            }

            using (var scope = new InternalCallScope())
            {
                // Setting SelectedIndex can raise OnAdapterSelected, whose SelectAdapter call
                // returns early while this scope is open.
                AdaptersLB.SelectedIndex = index;
                _currentAdapter = index;
                IPLabel.Content = $"IP address for control IP adapter #{index + 1}:";
                MaskLabel.Content = $"Subnet mask for control IP adapter #{index + 1}:";

                if (_controlInterface != null)
                {
                    // The control decides per adapter whether DHCP and disablement are allowed.
                    // The Configured button is left as it is.
                    DHCP_RadioButton.IsEnabled = _controlInterface.AdapterSupportsDHCP(index);
                    Disabled_RadioButton.IsEnabled = _controlInterface.AdapterSupportsDisablement(index);
                }

                // The buttons show the working mode, not the control's. Any mode other than DHCP
                // or Disabled checks Configured.
                switch (_adapterModes[index])
                {
                    case ControlInterface.ADAPTER_MODE.DHCP: DHCP_RadioButton.IsChecked = true; break;
                    case ControlInterface.ADAPTER_MODE.Disabled: Disabled_RadioButton.IsChecked = true; break;
                    default: Configured_RadioButton.IsChecked = true; break;
                }
                // IP and subnet values
                IPAddress_TextBox.Text = _ipAddresses[index];
                // The boxes are filled from the working lists, not from the control, so edits made
                // on another adapter survive switching. Assigning Text raises no key-up, so the
                // working lists are not rewritten here.
                SubnetMask_TextBox.Text = _subnetMasks[index];
                // gateway value
                GatewayAddress_TextBox.Text = _gatewayAddress;
            }
        }
        /// <summary>
        /// Loads the chosen adapter into the fields, then re-runs enablement and the Apply check
        /// for it.
        /// </summary>
        public void OnAdapterSelected(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            SelectAdapter(AdaptersLB.SelectedIndex);
            EnableInterface(false);
        }
        public void OnAdapterRoleChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Avoid processing events with reentrancy from CHANGING data in event handler
            if (InternalCallScope.Active)
            {
                return;
            }

            using (var scope = new InternalCallScope())
            {
                // A radio group raises IsCheckedChanged both for the button turned off and for the
                // one turned on. Only the button now checked writes the current adapter's working
                // mode.
                if (sender is RadioButton rb && rb.IsChecked.GetValueOrDefault())
                {
                    if (rb == Disabled_RadioButton)
                    {
                        _adapterModes[_currentAdapter] = ControlInterface.ADAPTER_MODE.Disabled;
                    } 
                    else if (rb == DHCP_RadioButton)
                    {
                        _adapterModes[_currentAdapter] = ControlInterface.ADAPTER_MODE.DHCP;
                    }
                    else if (rb == Configured_RadioButton)
                    {
                        _adapterModes[_currentAdapter] = ControlInterface.ADAPTER_MODE.Configurable;
                    }
                }
            }
            // Runs after the mode is stored, so the address boxes are enabled or disabled for the
            // new mode and Apply reflects it.
            EnableInterface(false);
        }

        // user is trying to alter IP address
        public void OnIPAddressChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // On each key-up, writes the box text into the working list for the selected adapter.
            // The text can be null.
            _ipAddresses[_currentAdapter] = IPAddress_TextBox?.Text;
            EnableApplyButton();
        }
        // user is trying to alter subnet mask
        public void OnSubnetMaskChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _subnetMasks[_currentAdapter] = SubnetMask_TextBox?.Text;
            EnableApplyButton();
        }
        public void OnEnableBeaconChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // only admin level may change this setting - server won't change it anyway
            if (_controlInterface != null && _controlInterface.AccountLevel < CONTROL_ACCESS_LEVEL)
            {
                // Below level 15, the checkbox snaps back to the control's value, so a locked user
                // cannot create a beacon change. Otherwise Apply is enabled.
                EnableBeacon.IsChecked = _controlInterface.BeaconEnabled;
            }
            else
            {
                EnableApplyButton();
            }
        }
        /// <summary>
        /// Shared by the gateway, NTP address and polling boxes and the NTP checkbox. It only
        /// refreshes Apply and the highlights, because their fields are read in Apply.
        /// </summary>
        public void OnSomethingChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // gets user input from the network adapter listview and changeable textboxes
            EnableApplyButton();
        }
        #endregion

        // =====================================================================
        // 5. CONTROL CONFIGURATION CHANGES
        // =====================================================================
        #region Control configuration changes
        private void CacheConfigurationChanges()
        {
            // After a successful apply, the working state becomes the control's stored state, so
            // later comparisons treat it as unchanged. The lists are copied, so further edits stay
            // separate.
            if (_controlInterface != null)
            {
                _controlInterface.AdapterIPAddresses = new List<string>(_ipAddresses);
                _controlInterface.SubnetMasks = new List<string>(_subnetMasks);
                _controlInterface.GatewayAddress = _gatewayAddress;
                _controlInterface.AdapterModes = new List<ControlInterface.ADAPTER_MODE>(_adapterModes);
                _controlInterface.NTP_Enabled = _ntpEnabled;
                _controlInterface.NTP_PollingSeconds = _ntpPollingSeconds;
                _controlInterface.NTP_Address = _ntpAddress;
            }
        }
        /// <summary>
        /// Builds the confirmation text: one bulleted line per difference between the working state
        /// and the control, or an empty string when nothing differs. Callers treat an empty result
        /// as "no changes". The ref parameter hides the field of the same name, so only the
        /// caller's variable receives the replacement address.
        /// </summary>
        private string ChangesListForConfirmation(ref string _replacementIPAddress)
        {
            if (_controlInterface == null)
            {
                return "";
            }

            // possibly update each adapter, as necessary
            var changes = new List<string>();
            for (int i = 0; i < _ipAddresses.Count; i++)
            {
                // A mode change is reported on its own line. For an adapter newly set to
                // Configurable, the line includes its IP address but not its mask.
                if (_adapterModes[i] != _controlInterface.AdapterModes[i])
                {
                    switch (_adapterModes[i])
                    {
                        case ControlInterface.ADAPTER_MODE.Disabled: changes.Add("  • Disable " + AdapterName(i)); break;
                        case ControlInterface.ADAPTER_MODE.DHCP: changes.Add("  • Set " + AdapterName(i) + " to DHCP"); break;
                        default: changes.Add($"  • Enable {AdapterName(i)} with IP address \"{_ipAddresses[i]}\""); break;
                    }
                }
                else if (_adapterModes[i] == ControlInterface.ADAPTER_MODE.Configurable)
                {
                    // update IP address or subnet if necessary
                    if (_ipAddresses[i] != _controlInterface.AdapterIPAddresses[i])
                    {
                        // For an adapter that stays Configurable, address and mask are compared
                        // separately, giving up to two lines per adapter. Address edits on DHCP or
                        // Disabled adapters are not listed.
                        changes.Add($"  • Change IP address of {AdapterName(i)} to \"{_ipAddresses[i]}\"");
                    }
                    if (_subnetMasks[i] != _controlInterface.SubnetMasks[i])
                    {
                        changes.Add($"  • Change subnet mask of {AdapterName(i)} to \"{_subnetMasks[i]}\"");
                    }
                }
            }

            // update gateway, if necessary
            if (_gatewayAddress != _controlInterface.GatewayAddress)
            {
                string gateway = string.IsNullOrEmpty(_gatewayAddress) ? EMPTY_IP_ADDRESS : _gatewayAddress;
                changes.Add("  • Change the gateway address to \"" + gateway + "\"");
            }

            // update NTP, if necessary
            if (!_ntpEnabled)
            {
                // Turning NTP off is listed only when the control has it on. Turning it on, or
                // changing the rate or address while it is on, produces one combined line.
                if (_controlInterface.NTP_Enabled)
                {
                    changes.Add("  • Disable NTP");
                }
            }
            else if (!_controlInterface.NTP_Enabled || NTP_PollingSeconds_TextBox.Text != _controlInterface.NTP_PollingSeconds.ToString() || _ntpAddress != _controlInterface.NTP_Address)
            {
                // The rate here is taken from the box text, while SendChangesToControl compares
                // the parsed _ntpPollingSeconds. VerifyNtp runs first in Apply and parses the box
                // into that field when NTP is enabled.
                string ntpSettingPhrase = "  • " + (!_controlInterface.NTP_Enabled ? "Enable NTP with " : "Set NTP to ");
                ntpSettingPhrase += $"IP address \"{_ntpAddress}\" and update rate \"{NTP_PollingSeconds_TextBox.Text}\"";
                changes.Add(ntpSettingPhrase);
            }

            // update beacon, if necessary
            if (EnableBeacon.IsChecked.GetValueOrDefault() != _controlInterface.BeaconEnabled)
            {
                // The line names the opposite of the control's current state, matching the single
                // toggle command sent later.
                changes.Add("  • " + (_controlInterface.BeaconEnabled ? "Disable" : "Enable") + " auto-discovery beacon");
            }

            // include warning message if specific adapter IP address has been modified (affects our gRPC connection)
            if (_adapterModes[_connectedAdapter] != _controlInterface?.AdapterModes[_connectedAdapter] ||
                _ipAddresses[_connectedAdapter] != _controlInterface?.AdapterIPAddresses[_connectedAdapter] ||
                _subnetMasks[_connectedAdapter] != _controlInterface?.SubnetMasks[_connectedAdapter])
            {
                // Any change to the mode, address or mask of the session's adapter adds a warning
                // that the session may be disrupted. This adds a line, so the result is non-empty.
                changes.Add($"{Environment.NewLine}NOTE: These changes include modifications to the configuration of {AdapterName(_connectedAdapter)}. {IPValidation.SESSION_DISRUPTION_MSG}");

                // The replacement address is set only when the new address differs from the
                // session address. Mode or mask changes alone leave it as it was passed in.
                if (_connectedIPAddress != _ipAddresses[_connectedAdapter])
                {
                    _replacementIPAddress = _ipAddresses[_connectedAdapter] ?? "";
                }
            }

            // Example: disabling Adapter#2 and enabling the beacon gives two bulleted lines joined
            // by a newline.
            string combinedChangeList = string.Join(Environment.NewLine, changes);
            return combinedChangeList;
        }

        /// <summary>
        /// Sends the validated working state to the control. Below level 11 it does nothing and
        /// returns false. Otherwise it returns true even when a call failed, because failures are
        /// reported through OnAllChangesPerformed.
        /// </summary>
        private bool SendChangesToControl()
        {
            if (_controlInterface == null || _controlInterface.AccountLevel < EDIT_NAT_ACCESS_LEVEL)
            {
                return false;
            }

            string exceptionMessage = "";
            // indicate scope of common processing - disable Close and Apply buttons until done
            using (var scope = new ApplyingChangesScope(this))
            {
                try
                {
                    // Opens a batch of network requests on the control before any individual
                    // setter runs. Errors are later read from NetworkChangeErrors.
                    _controlInterface.StartRequestingNetworkChanges();

                    // first handle NTP
                    if (!_ntpEnabled)
                    {
                        // NTP is handled first. It is disabled only if currently on; otherwise one
                        // call sets both rate and address when the enable state, rate or address
                        // differs.
                        if (_controlInterface.NTP_Enabled)
                        {
                            _controlInterface.DisableNTP();
                        }
                    }
                    else
                    {
                        if (!_controlInterface.NTP_Enabled || _ntpPollingSeconds != _controlInterface.NTP_PollingSeconds || _ntpAddress != _controlInterface.NTP_Address)
                        {
                            _controlInterface.SetNTP_UpdateAndAddress(_ntpPollingSeconds, _ntpAddress);
                        }
                    }

                    // update auto-discovery beacon, if necessary
                    if (EnableBeacon.IsChecked.GetValueOrDefault() != _controlInterface.BeaconEnabled)
                    {
                        // The beacon is toggled rather than set, so the command is sent only when
                        // the checkbox differs from the control's state.
                        _controlInterface.SetBeaconCommand(AMService.BeaconCommand.TOGGLE);
                    }

                    // possibly update each adapter, as necessary
                    bool handleGateway = _controlInterface.SupportsSetInterfaceParameters && _adapterModes[0] != _controlInterface.AdapterModes[0] && _adapterModes[0] == ControlInterface.ADAPTER_MODE.Configurable;
                    // Adapters are processed from the highest index down, so adapter 0 comes last.
                    // handleGateway is true only when the control supports SetInterfaceParameters
                    // and adapter 0 is switching to Configurable. In that case adapter 0's
                    // address, mask and gateway go in one call, and the separate gateway step is
                    // skipped.
                    for (int i = _ipAddresses.Count - 1; i >= 0; i--)
                    {
                        // Can use SetInterfaceParameters where supported, the adapter is Configurable and the adapter is being Enabled
                        if (i == 0 && handleGateway)
                        {
                            // this will also set subnet mask - fewer calls to lower-level control code are better
                            _controlInterface.SetInterfaceParameters(0, _ipAddresses[0], _subnetMasks?[0], _gatewayAddress);
                            // Index 0 is the loop's last iteration, so this break only skips
                            // adapter 0's per-setting calls.
                            break;      // already handled index 0
                        }

                        // For a mode change, Disabled and DHCP need one call each. A switch to
                        // Configurable sets the address, then sets the mask only when it is
                        // non-empty and differs from the control's.
                        if (_adapterModes[i] != _controlInterface.AdapterModes[i])
                        {
                            if (_adapterModes[i] == ControlInterface.ADAPTER_MODE.Disabled)
                            {
                                _controlInterface.DisableAdapter(i);
                            }
                            else if (_adapterModes[i] == ControlInterface.ADAPTER_MODE.DHCP)
                            {
                                _controlInterface.SetIsDHCP(i);
                            }
                            else
                            {
                                _controlInterface.SetIPAddress(i, _ipAddresses[i]);
                                if (!string.IsNullOrEmpty(_subnetMasks?[i]) && _subnetMasks[i] != _controlInterface.SubnetMasks[i])
                                {
                                    _controlInterface.SetSubnetMask(i, _subnetMasks[i]);
                                }
                            }
                        }
                        else if (_adapterModes[i] == ControlInterface.ADAPTER_MODE.Configurable)
                        {
                            // update IP address or subnet if necessary
                            if (_ipAddresses[i] != _controlInterface.AdapterIPAddresses[i])
                            {
                                // For an adapter that stays Configurable, address and mask are
                                // sent separately and only when they differ. DHCP and Disabled
                                // adapters with an unchanged mode get no calls.
                                _controlInterface.SetIPAddress(i, _ipAddresses[i]);
                            }
                            if (!string.IsNullOrEmpty(_subnetMasks?[i]) && _subnetMasks[i] != _controlInterface.SubnetMasks[i])
                            {
                                _controlInterface.SetSubnetMask(i, _subnetMasks[i]);
                            }
                        }
                    } 

                    // set gateway
                    if (!handleGateway && _gatewayAddress != _controlInterface.GatewayAddress)
                    {
                        // The gateway is sent last, after all adapters, unless it already went
                        // with adapter 0.
                        _controlInterface.SetGatewayAddress(_gatewayAddress);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception stops the remaining calls. The message replaces the tab window
                    // text and is kept; when the message is empty, the exception type name is used
                    // instead.
                    MainWindow.AddTabWindowMessage($"Threw exception when transferring network configuration changes to {_controlInterface.ControlName}: {ex.Message}{Environment.NewLine}", MainWindow.DisplayMessageType.Replace, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    exceptionMessage = string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message;
                }
            }

            // Read after the scope has re-enabled Close and Apply. Errors gathered by the control
            // take precedence over the exception text; when both are empty, the send succeeded.
            string networkChangeErrors = _controlInterface.NetworkChangeErrors;
            OnAllChangesPerformed(string.IsNullOrEmpty(networkChangeErrors) ? exceptionMessage : networkChangeErrors);
            return true;
        }
        /// <summary>
        /// On success, shows a confirmation, repoints the main window to a changed session address,
        /// makes the working state the new baseline and disables Apply. On failure, only the error
        /// box is shown, and the working state stays pending with Apply enabled.
        /// </summary>
        private void OnAllChangesPerformed(string errorMessages)
        {
            string title = "Apply network setting changes";
            if (string.IsNullOrEmpty(errorMessages))
            {
                MessageBox.Show(this, $"Successfully performed requested changes to network configuration of {_controlInterface?.ControlName}{Environment.NewLine}{Environment.NewLine}A control reboot may be required for the changes to take effect.", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Check);
                // Uses the field filled by Apply's ChangesListForConfirmation call.
                if (!string.IsNullOrEmpty(_replacementIPAddress))
                {
                    // point control view to the new IP address
                    MainWindow.ReplaceControlIPAddress(_connectedIPAddress, _replacementIPAddress);
                }
                // The baseline is updated only on success, after any main-window repointing.
                CacheConfigurationChanges();
                EnableApplyButton(false);
                _acceptedChanges = true;
            }
            else
            {
                MessageBox.Show(this, $"The following errors were reported when trying to update the network configuration of {_controlInterface?.ControlName}:{Environment.NewLine}{Environment.NewLine}{errorMessages}", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
            }
        }

        #endregion
        // =====================================================================
        // 4. VERIFY ENTERED DATA - ADAPTERS
        // =====================================================================
        #region Verify entered data - adapters
        private bool AdapterConfigurable(int i) => _adapterModes[i] == ControlInterface.ADAPTER_MODE.Configurable;

        private uint IPInteger(int index) => (uint)BitConverter.ToInt32(IPAddress.Parse(_ipAddresses[index]).GetAddressBytes().Reverse().ToArray(), 0);
        private uint MaskInteger(int index) => (uint)BitConverter.ToInt32(IPAddress.Parse(_subnetMasks[index]).GetAddressBytes().Reverse().ToArray(), 0);

        /// <summary>
        /// Compares adapter i1 with each later Configurable adapter and returns the index of the
        /// first conflict, setting phrase to describe it. A return of 0 means no conflict; this is
        /// unambiguous because any conflicting index is greater than i1, so at least 1.
        /// </summary>
        private int OverlapsSubsequentIP(int i1, ref string phrase)
        {
            phrase = "";
            if (!AdapterConfigurable(i1))
            {
                return 0;       // adapter doesn't have a fixed IP
            }

            // Only later adapters are checked, so calling this for every adapter covers each pair
            // once.
            for (int i = i1 + 1; i < AdapterCount; i++)
            {
                if (!AdapterConfigurable(i))
                    continue;

                // Check for identical IP Addresses
                if (_ipAddresses[i1] == _ipAddresses[i])
                {
                    // Identical address text is reported before any range check.
                    phrase = IPValidation.SAME;
                    return i;
                }

                // Check for IP address ranges overlapping
                var ip1 = IPInteger(i1);
                var mask1 = MaskInteger(i1);
                var ip2 = IPInteger(i);
                var mask2 = MaskInteger(i);
                var minAddress1 = ip1 & mask1;
                var maxAddress1 = ip1 | (~mask1);
                var minAddress2 = ip2 & mask2;
                var maxAddress2 = ip2 | (~mask2);

                if (ip1 >= minAddress2 && ip1 <= maxAddress2)
                {
                    phrase = IPValidation.OVERLAP1;
                    return i;       // 'i1' conflicts with 'i'
                }
                if (ip2 >= minAddress1 && ip2 <= maxAddress1)
                {
                    phrase = IPValidation.OVERLAP2;
                    return i;       // 'i' conflicts with 'i1'
                }
            }
            return 0;       // things are okay - no conflicts
        }
        /// <summary>
        /// Adds a two-adapter error line to errorMsgs when a later adapter conflicts. The routing
        /// explanation is added for overlaps but not for identical addresses. The return value is
        /// true in every case, so results reach the caller only through the list.
        /// </summary>
        private bool VerifyNoOverlap(int adapter, List<string> errorMsgs)
        {
            if (AdapterConfigurable(adapter))
            {
                string mess = "";
                int index = OverlapsSubsequentIP(adapter, ref mess);
                if (index > 0)
                {
                    // there is a problem with setting both IPs
                    string phrase = $"{"  • "}Error:  The following two Adapters {mess}{AdapterName(adapter)} ({_ipAddresses[adapter]} ({_subnetMasks[adapter]}))  &&  {AdapterName(index)} ({_ipAddresses[index]} ({_subnetMasks[index]}))  ";
                    // SAME lacks the word "overlap", so only OVERLAP1 and OVERLAP2 get the
                    // explanation, which later triggers the help pointer.
                    if (mess.Contains("overlap"))
                    {
                        phrase += IPValidation.OVERLAP_EXPLANATION;
                    }
                    errorMsgs.Add(phrase);
                }
            }
            return true;
        }
        #endregion

        // =====================================================================
        // 6. VERIFY CONFIGURATION
        // =====================================================================
        #region Verify configuration
        private bool VerifyGateway(ref string errorMessage)
        {
            // An empty gateway is allowed and means none. Any other text must pass
            // Utility.ValidIPAddress.
            if (!string.IsNullOrEmpty(_gatewayAddress) && !Utility.ValidIPAddress(_gatewayAddress))
            {
                errorMessage = "  • Invalid IP Address for gateway: \"" + _gatewayAddress + "\"";
                return false;
            }
            return true;
        }
        private static bool IsPowerOf2(int value)
        {
            // Clearing the lowest set bit leaves zero only for powers of two: 8 & 7 = 0 gives
            // true, 6 & 5 = 4 gives false. Zero and negative values fail the first test.
            return (value > 0) && (value & (value - 1)) == 0;
        }
        /// <summary>
        /// Checks NTP only when it is enabled. It parses the polling box into _ntpPollingSeconds
        /// and, for a Linux control, may rewrite both the field and the box. Every failing check
        /// writes the same message slot, so when both the address and the rate fail, only the rate
        /// message is returned.
        /// </summary>
        private bool VerifyNtp(ref string errorMessage)
        {
            bool ok = true;
            if (_ntpEnabled)
            {
                if (!Utility.ValidIPAddress(_ntpAddress))
                {
                    errorMessage = "  • Invalid IP Address for NTP: \"" + _ntpAddress + "\"";
                    ok = false;
                }
                // The rate checks are alternatives in this order: blank; unparsable or below 1;
                // above 256; then the Linux power-of-two rule.
                if (string.IsNullOrWhiteSpace(NTP_PollingSeconds_TextBox.Text))
                {
                    errorMessage = "NTP update rate may not be left blank: It must be an integer greater than 0";
                    ok = false;
                }
                else if (!int.TryParse(NTP_PollingSeconds_TextBox.Text, out _ntpPollingSeconds) || _ntpPollingSeconds < MIN_NTP_POLLING_SECONDS)
                {
                    errorMessage = $"{"  • "}Invalid NTP update rate (\"{NTP_PollingSeconds_TextBox.Text}\"): It must be an integer >= {MIN_NTP_POLLING_SECONDS}";
                    ok = false;
                }
                else if (_ntpPollingSeconds > MAX_NTP_POLLING_SECONDS)
                {
                    errorMessage = $"{"  • "}NTP update rate ({_ntpPollingSeconds}) cannot be greater than {MAX_NTP_POLLING_SECONDS}";
                    ok = false;
                }
                else if (_controlInterface != null && _controlInterface.IsLinuxControl && _ntpPollingSeconds > 2 && !IsPowerOf2(_ntpPollingSeconds))       // value of 2 "isPowerOf2" but accept it here
                {
                    // Steps down to the nearest lower power of two and puts it in the box. The
                    // check still fails, so the user sees the change and applies again. Example:
                    // 100 becomes 64.
                    for (int i=_ntpPollingSeconds; i>2; i--)
                    {
                        if (IsPowerOf2(i))
                        {
                            errorMessage = $"{"  • "}NTP update rate must be a power of 2. Changing value to \"{i}\" (try \"Apply\" again)";
                            _ntpPollingSeconds = i;
                            NTP_PollingSeconds_TextBox.Text = _ntpPollingSeconds.ToString();
                            ok = false;
                            break;
                        }
                    }
                }
            }
            return ok;
        }
        private static bool IsBroadcastIPString(string ipString)
        {
            return !string.IsNullOrEmpty(ipString) && (ipString.EndsWith(".255") || ipString.EndsWith("FF"));
        }
        private bool VerifyIPAddress(int i, ref string errorMessage)
        {
            if (!Utility.ValidIPAddress(_ipAddresses[i]))
            {
                errorMessage = $"{"  • "}Invalid IP address for {AdapterName(i)}: \"{_ipAddresses[i]}\"";
                return false;
            }
            else if (IsBroadcastIPString(_ipAddresses[i]))
            {
                errorMessage = $"{"  • "}Unable to set IP address for {AdapterName(i)} to \"{_ipAddresses[i]}\" (\"{_ipAddresses[i]}\" is a broadcast address)";
                return false;
            }
            else if (IPInteger(i) == DISABLED_IP_VALUE)
            {
                errorMessage = $"{"  • "}Unable to set IP address for {AdapterName(i)} to \"{_ipAddresses[i]}\" (\"{_ipAddresses[i]}\" is a disabled address)";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same pattern for masks: valid format first, then not 0.0.0.0.
        /// </summary>
        private bool VerifySubnetMask(int i, ref string errorMessage)
        {
            if (!Utility.ValidIPAddress(_subnetMasks[i]))
            {
                errorMessage = $"{"  • "}Invalid IP address for {MaskName(i)}: \"{_subnetMasks[i]}\"";
                return false;
            }
            else if (MaskInteger(i) == DISABLED_IP_VALUE)
            {
                errorMessage = $"{"  • "}Unable to set subnet mask for {AdapterName(i)} to \"{_subnetMasks[i]}\" (\"{_subnetMasks[i]}\" is a disabled address)";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Validates the whole working state and returns all error lines joined, or "" when there
        /// are none. Adapter checks run in two passes: addresses and masks first, then overlaps.
        /// The overlap pass is skipped once the first pass finds an error, because it parses the
        /// addresses. The enabled-count, gateway and NTP checks always run afterwards.
        /// </summary>
        private string GetConfigurationErrors()
        {
            var errors = new List<string>();
            string errMsg = string.Empty;
            bool hasError = false;
            int adapterCounter = 0;
            // The loop advances through the enum values in order, so PASS.CHECK_IP must stay
            // before PASS.CHECK_OVERLAP.
            for (PASS pass=PASS.CHECK_IP; !hasError && pass<=PASS.CHECK_OVERLAP; pass++)
            {
                for (int i = 0; i < AdapterCount; i++)
                {
                    switch (_adapterModes[i])
                    {
                        case ControlInterface.ADAPTER_MODE.Disabled: break;
                        case ControlInterface.ADAPTER_MODE.DHCP:
                            if (pass == PASS.CHECK_IP)
                            {
                                // DHCP and Configurable adapters count as enabled. They are
                                // counted only in the first pass, so each is counted once.
                                adapterCounter++;
                                // Adapter 0 on DHCP requires the beacon, which the message names
                                // as the way to find the control's address. An indeterminate
                                // (null) checkbox does not trip this check.
                                if (i == 0 && EnableBeacon.IsChecked == false)
                                {
                                    hasError = true;
                                    string enableRequiresAccess = _controlInterface?.AccountLevel < CONTROL_ACCESS_LEVEL ? " (requires administrator credentials)" : "";
                                    errors.Add($"{Environment.NewLine}Error:{Environment.NewLine}{AdapterName(i)} is set to DHCP and the beacon is disabled.{Environment.NewLine}(The beacon is required for finding the control's IP Address if DHCP is used for {AdapterName(i)}).{Environment.NewLine}{Environment.NewLine}Please enable the beacon{enableRequiresAccess} or specify an IP Address for {AdapterName(0)}.");
                                }
                            }
                            break;
                        case ControlInterface.ADAPTER_MODE.Configurable:
                            if (pass == PASS.CHECK_IP)
                            {
                                adapterCounter++;
                                if (!VerifyIPAddress(i, ref errMsg))
                                {
                                    hasError = true;
                                    errors.Add(errMsg);
                                }
                                if (!VerifySubnetMask(i, ref errMsg))
                                {
                                    hasError = true;
                                    errors.Add(errMsg);
                                }
                            }
                            else if (pass == PASS.CHECK_OVERLAP)
                            {
                                if (!VerifyNoOverlap(i, errors))
                                {
                                    hasError = true;
                                }
                            }
                            break;
                        // Any new ADAPTER_MODE value must be handled here, or validation throws.
                        default: throw new Exception("Unexpected adapter mode in GetConfigurationErrors");
                    }
                }
            }

            // Example: when every adapter is Disabled, the count is 0 and this error is added.
            if (adapterCounter < 1)
            {
                errors.Add("At least one network adapter must be enabled");
            }
            // errMsg is shared across checks, but each failing check writes its own message before
            // it is added.
            if (!VerifyGateway(ref errMsg))
            {
                errors.Add(errMsg);
            }
            // Runs after the adapter checks, so a Linux rate adjustment happens even when adapter
            // errors are also reported.
            if (!VerifyNtp(ref errMsg))
            {
                errors.Add(errMsg);
            }
            if (errors.Count > 0)
            {
                string errString = string.Join(Environment.NewLine, errors);
                // The help pointer is added once, after all lines, when any line carries the
                // overlap explanation.
                if (errString.Contains(IPValidation.OVERLAP_EXPLANATION))
                {
                    errString += Environment.NewLine + Environment.NewLine + IPValidation.SEE_HELP;
                }
                return errString;
            }
            else
            {
                return "";
            }
        }
        #endregion
        // =====================================================================
        // 7. APPLY CLICKED
        // =====================================================================
        #region Apply clicked
        public async void Apply(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Nothing happens without a control interface.
            if (_controlInterface != null)
            {
                // The gateway and NTP values come from their controls here. Adapter values are
                // already in the working lists from the key-up handlers and role changes.
                _gatewayAddress = GatewayAddress_TextBox?.Text;
                _ntpAddress = NTP_IPAddress_TextBox?.Text;
                _ntpEnabled = EnableNTP.IsChecked.GetValueOrDefault();

                string title = "Apply network changes";

                // make sure values fall within bounds
                string configurationErrors = GetConfigurationErrors();
                // Any error stops the apply before a change list is built or a control call is
                // made.
                if (!string.IsNullOrEmpty(configurationErrors))
                {
                    await MessageBox.Show(this, "The following issues must be addressed before the specified changes may be applied:" + Environment.NewLine + configurationErrors, title,
                    MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Forbidden);
                    return;
                }

                // Passing the field by ref lets the change list record a new session address for
                // use after a successful send.
                string changeList = ChangesListForConfirmation(ref _replacementIPAddress);
                if (string.IsNullOrEmpty(changeList))
                {
                    await MessageBox.Show(this, "No changes detected!", title, MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Info);
                    EnableApplyButton(false);
                    // With nothing to change, the dialog counts as accepted, so closing reports
                    // success.
                    _acceptedChanges = true;
                }
                else
                {
                    // show changes on new mini window dialog
                    var result = await MessageBox.Show(this, $"Perform the following changes to the network configuration of {_controlInterface?.ControlName}?{Environment.NewLine}{changeList}", title,
                        MessageBox.MessageBoxButtons.OkCancel, MessageBox.MessageBoxIcons.Question);

                    if (result == MessageBox.MessageBoxResult.Ok)
                    {
                        // Changes are sent only on OK. Cancel leaves the working state pending.
                        SendChangesToControl();
                    }
                }
            }
        }
        #endregion

        // =====================================================================
        // 8. SYSTEM ROUTINES
        // =====================================================================
        #region System routines
        public void ShowHelp(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            MainWindow.GlobalShowHelp(HELP_NETWORK_SETTINGS);
        }
        /// <summary>
        /// A window-level tunnel handler that also sees handled events. F1 without modifiers opens
        /// help, and every key counts as activity that keeps the control session alive.
        /// </summary>
        public void OnKeyPressed(object? sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.F1: ShowHelp(sender, e); break;
                }
            }
            _controlInterface?.ResetLastSessionActiveTime();
        }

        /// <summary>
        /// Decides which keys a numeric box accepts. Top-row digits are accepted only without
        /// modifiers, so Shift+digit symbols are refused. Keypad digits are accepted with any
        /// modifiers, as are navigation and editing keys. C, V, X, Y and Z are accepted only with
        /// Ctrl, for clipboard and undo. Every other key returns false.
        /// </summary>
        public static bool IsDigitOrEditingKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                // top-row digits
                case Key.D0:
                case Key.D1:
                case Key.D2:
                case Key.D3:
                case Key.D4:
                case Key.D5:
                case Key.D6:
                case Key.D7:
                case Key.D8:
                case Key.D9:
                    return e.KeyModifiers == KeyModifiers.None;

                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                    return true;

                // navigation keys
                case Key.Down:
                case Key.Up:
                case Key.Left:
                case Key.Right:
                case Key.Prior:
                case Key.Next:
                case Key.Home:
                case Key.End:
                    return true;

                case Key.Insert:
                case Key.Enter:
                case Key.Back:
                case Key.Delete:
                    return true;

                // clipboard and undo/redo shortcuts
                case Key.C:
                case Key.V:
                case Key.X:
                case Key.Y:
                case Key.Z:
                    // Ctrl combined with Shift or Alt returns false, because the modifiers must
                    // equal Control exactly.
                    return e.KeyModifiers == KeyModifiers.Control;
            }
            return false;
        }
        public static void OnIPAddressKeyDown(object? sender, KeyEventArgs e)
        {
            e.Handled = !(IsDigitOrEditingKey(e) || e.Key == Key.OemPeriod || e.Key == Key.Decimal);
        }
        /// <summary>
        /// Only digits and editing keys, so the polling box cannot receive a minus sign or a
        /// decimal point.
        /// </summary>
        public static void OnIntEditKeyDown(object? sender, KeyEventArgs e)
        {
            e.Handled = !IsDigitOrEditingKey(e);
        }
        #endregion

        // =====================================================================
        // 9. LOAD/SAVE CONTROLS
        // =====================================================================
        #region Load and Save controls
        public static string NetworkConfigurationFolder => Utility.CombinePath(Utility.AppManagerProgramDataFolder, XmlNames.NETWORK_CONFIGURATIONS, "");

        /// <summary>
        /// Picker filter that limits choices to .xml files.
        /// </summary>
        readonly Avalonia.Platform.Storage.FilePickerFileType NetworkConfigurationFiles = new("AppManager network configuration files")
        {
            Patterns = new[] { "*.xml" }
        };

        //  SAVE
        public async void SaveConfiguration(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Suggests "<control name>.xml" in the network configuration folder, creating the
            // folder first so the picker can open there.
            string folder = NetworkConfigurationFolder;
            string filePath = Utility.CombinePath(folder, $"{_controlInterface?.ControlName}.xml", "");
            try
            {
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);

                // An empty result means the picker was cancelled, and nothing is written.
                var saveFile = await MainWindow.SelectSaveFile(this, "Save network configuration", NetworkConfigurationFiles, folder, filePath);
                if (!string.IsNullOrEmpty(saveFile))
                {
                    // Passes the dialog so its working values are saved, including adapter edits
                    // that have not been applied.
                    SaveConfigurationFile(saveFile, _controlInterface, this);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.Show(this, $"Error saving network configuration to \"{filePath}\": {ex.Message}{Environment.NewLine}", "Save network configuration", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Error);
            }
        }
        /// <summary>
        /// Writes an XML network file from a dialog's working values or, when the dialog is null,
        /// from the control's stored values. With no control or no adapters it returns before the
        /// try, so FinishedWritingNetworkConfigFile is not called. Otherwise that call always runs,
        /// and write errors go to the tab window instead of being thrown.
        /// </summary>
        public static void SaveConfigurationFile(string filePath, ControlInterface? controlInterface, NetworkSettings? dialog)
        {
            if (controlInterface == null || controlInterface.AdapterModes.Count == 0)
            {
                return;     
            }

            try
            {
                // Create network configuration: keep a backup of any existing file and write a new version at the specified location
                try
                {
                    // An existing file is moved to "<path>.bak", overwriting any older backup, so
                    // one previous version is kept and the original path is free for the new file.
                    if (File.Exists(filePath))
                    {
                        File.Move(filePath, filePath + ".bak", true);
                        System.IO.File.Delete(filePath);
                    }

                    {
                        // The writer owns the stream and closes it when the writer is closed
                        // below.
                        System.Xml.XmlTextWriter xmlWriter = new(new FileStream(filePath, FileMode.Create, FileAccess.Write), System.Text.Encoding.UTF8);
                        xmlWriter.Formatting = Formatting.Indented;
                        xmlWriter.Namespaces = false;

                        // Writes the XML declaration with UTF8
                        xmlWriter.WriteStartDocument(true);

                        // <Configuration>
                        xmlWriter.WriteComment($"This file contains the network configuration for '{controlInterface.FullControlIdentifier}' on {DateTime.Now}.");
                        xmlWriter.WriteStartElement(XmlNames.CONFIGURATION);

                        // <Adapters>
                        xmlWriter.WriteStartElement(XmlNames.ADAPTERS);
                        // Adapter, gateway and NTP data come from the dialog when one is given,
                        // otherwise from the control. The beacon state always comes from the
                        // control, not from the dialog's checkbox.
                        int adapterCount = dialog != null ? dialog.AdapterCount : controlInterface.AdapterModes.Count;
                        var adapterModes = dialog != null ? dialog._adapterModes : controlInterface.AdapterModes;
                        var ips = dialog != null ? dialog._ipAddresses : controlInterface.AdapterIPAddresses;
                        var masks = dialog != null ? dialog._subnetMasks : controlInterface.SubnetMasks;
                        string gate = dialog != null ? dialog._gatewayAddress : controlInterface.GatewayAddress;
                        bool ntpEnabled = dialog != null ? dialog._ntpEnabled : controlInterface.NTP_Enabled;
                        string ntpServer = dialog != null ? dialog._ntpAddress : controlInterface.NTP_Address;
                        int ntpTime = dialog != null ? dialog._ntpPollingSeconds : controlInterface.NTP_PollingSeconds;
                        bool beaconEnabled = controlInterface.BeaconEnabled;
                        // Every adapter gets an Adapter element, in index order, with a Mode
                        // attribute. Only Fixed adapters also carry IPAddress and SubnetMask, and
                        // the loader maps entries back by position.
                        for (int i = 0; i < adapterCount; i++)
                        {
                            // <Adapter>
                            xmlWriter.WriteStartElement(XmlNames.ADAPTER);
                            switch (adapterModes[i])
                            {
                                case ControlInterface.ADAPTER_MODE.Disabled: xmlWriter.WriteAttributeString(XmlNames.MODE, XmlNames.DISABLED); break;
                                case ControlInterface.ADAPTER_MODE.DHCP: xmlWriter.WriteAttributeString(XmlNames.MODE, XmlNames.DHCP); break;
                                case ControlInterface.ADAPTER_MODE.Configurable:
                                    xmlWriter.WriteAttributeString(XmlNames.MODE, XmlNames.FIXED);
                                    xmlWriter.WriteAttributeString(XmlNames.IPADDRESS, ips[i]);
                                    xmlWriter.WriteAttributeString(XmlNames.SUBNET_MASK, masks[i]);
                                    break;
                            }
                            // </Adapter>
                            xmlWriter.WriteEndElement();
                        }
                        // </Adapters>
                        xmlWriter.WriteEndElement();

                        // <Gateway>
                        if (!string.IsNullOrEmpty(gate))
                        {
                            // The gateway is written only when set, and the NTP block only when
                            // NTP is enabled. The loader treats a missing NTP block as NTP
                            // disabled.
                            xmlWriter.WriteElementString(XmlNames.GATEWAY, gate);
                        }

                        // <NTP>
                        if (ntpEnabled)
                        {
                            // <NTP>
                            xmlWriter.WriteStartElement(XmlNames.NTP);
                            xmlWriter.WriteElementString(XmlNames.IPADDRESS, ntpServer);
                            xmlWriter.WriteElementString(XmlNames.POLLING_INTERVAL, ntpTime.ToString());
                            // </NTP>
                            xmlWriter.WriteEndElement();
                        }

                        // <BeaconEnabled>
                        xmlWriter.WriteElementString(XmlNames.BEACON_ENABLED, beaconEnabled ? bool.TrueString : bool.FalseString);

                        // </Configuration>
                        xmlWriter.WriteEndElement();

                        // Close flushes the writer and closes the file before the log entry is
                        // written.
                        xmlWriter.Close();
                        Utility.AddToApplicationLog($"Wrote network configuration to \"{filePath}\".{Environment.NewLine}");
                    }
                }
                catch (Exception ex)
                {
                    MainWindow.AddTabWindowMessage($"Error writing account information to \"{filePath}\": {ex.Message}{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                }
            }
            finally
            {
                MainWindow.FinishedWritingNetworkConfigFile();
            }
        }
        //  LOAD
        public async void LoadConfiguration(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Exactly one file must be selected. Cancelling or selecting several files only logs
            // "No file selected", and only when verbose messages are on.
            var selectedFiles = new List<FileInfo>();
            await MainWindow.SelectFiles(selectedFiles, this, "Load network configuration", NetworkConfigurationFiles, NetworkConfigurationFolder, "", false);
            var saveFiles = selectedFiles.Select(f => f.FullName).ToArray();
            // The picker gives no file when cancelled.
            if (saveFiles.Length != 1 || string.IsNullOrEmpty(saveFiles.First()))
            {
                if (MainWindow.VerboseMessages)
                {
                    MainWindow.AddTabWindowMessage("No file selected" + Environment.NewLine, MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.ControlTabOnly);
                }
                return;
            }

            LoadConfigurationFile(saveFiles.First());
        }

        /// <summary>
        /// Reads an XML file in the format SaveConfigurationFile writes into the working state and
        /// the controls, then refreshes enablement and highlights. Unrecognised elements are
        /// ignored. Errors, including malformed XML or more Adapter elements than the dialog has
        /// adapters, are reported to the tab window, and values read before the error stay in
        /// place.
        /// </summary>
        public void LoadConfigurationFile(string filePath)
        {
            try
            {
                using StreamReader sr = new StreamReader(filePath);

                var xmlDoc = new XmlDocument();
                xmlDoc.Load(sr);

                XmlNode? rootNode = null;
                // Searches only the top-level nodes for the Configuration element, passing over
                // the declaration and the comment.
                foreach (XmlNode node in xmlDoc.ChildNodes)     // <?xml version="1.0" encoding="utf-8" ?>
                {
                    // <Configuration>
                    if (node.Name == XmlNames.CONFIGURATION)
                    {
                        rootNode = node;
                        break;
                    }
                }
                if (rootNode == null)
                {
                    MainWindow.AddTabWindowMessage($"Unable to load \"{filePath}\": Missing root node \"{XmlNames.CONFIGURATION}\".{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
                    return;
                }

                bool ntpLoaded = false;
                foreach (XmlNode node in rootNode.ChildNodes)   // <Configuration>
                {
                    // <Adapters>
                    if (node.Name == XmlNames.ADAPTERS)
                    {
                        // <Adapter>
                        int i = 0;
                        // Adapters are mapped by position among Adapter elements. Nodes that are
                        // not Adapter elements are skipped without advancing i, while an Adapter
                        // element without a Mode still uses up its index.
                        foreach (XmlNode aci in node.ChildNodes)
                        {
                            if (aci.Name != XmlNames.ADAPTER || aci.Attributes == null)
                            {
                                continue;
                            }
                            if (aci.Attributes[XmlNames.MODE]?.Value is string mode)
                            {
                                switch (mode)
                                {
                                    // Unknown mode text leaves that adapter's working values as
                                    // they were. A Fixed entry missing an address or a mask keeps
                                    // the existing value for the missing part.
                                    case XmlNames.DISABLED: _adapterModes[i] = ControlInterface.ADAPTER_MODE.Disabled; break;
                                    case XmlNames.DHCP: _adapterModes[i] = ControlInterface.ADAPTER_MODE.DHCP; break;
                                    case XmlNames.FIXED:
                                        _adapterModes[i] = ControlInterface.ADAPTER_MODE.Configurable;
                                        if (aci.Attributes[XmlNames.IPADDRESS]?.Value is string ipAddress)
                                        {
                                            _ipAddresses[i] = ipAddress;
                                            if (i == _currentAdapter)
                                            {
                                                // Assigning Text raises no key-up, so the working
                                                // list is set directly above and the box only
                                                // mirrors it for the selected adapter.
                                                IPAddress_TextBox.Text = ipAddress;
                                            }
                                        }
                                        if (aci.Attributes[XmlNames.SUBNET_MASK]?.Value is string mask)
                                        {
                                            _subnetMasks[i] = mask;
                                            if (i == _currentAdapter)
                                            {
                                                SubnetMask_TextBox.Text = mask;
                                            }
                                        }
                                        break;
                                }
                                // update radio buttons if current adapter
                                if (i == _currentAdapter)
                                {
                                    // Changing the checked button here raises OnAdapterRoleChanged
                                    // outside any scope. That handler writes the same mode back
                                    // for the current adapter, so the two stay consistent.
                                    switch (_adapterModes[i])
                                    {
                                        case ControlInterface.ADAPTER_MODE.Disabled: Disabled_RadioButton.IsChecked = true; break;
                                        case ControlInterface.ADAPTER_MODE.DHCP: DHCP_RadioButton.IsChecked = true; break;
                                        case ControlInterface.ADAPTER_MODE.Configurable: Configured_RadioButton.IsChecked = true; break;
                                    }
                                }
                            }
                            i++;
                        }
                        // </Adapter>
                    }
                    // <Gateway>
                    else if (node.Name == XmlNames.GATEWAY)
                    {
                        // The gateway field is set directly, so the loaded value counts in change
                        // detection before Apply reads the box.
                        _gatewayAddress = node.InnerText;
                        GatewayAddress_TextBox.Text = _gatewayAddress;
                    }
                    // <NTP>
                    else if (node.Name == XmlNames.NTP) 
                    {
                        ntpLoaded = true;
                        foreach (XmlNode aci in node.ChildNodes)
                        {
                            switch (aci.Name)
                            {
                                // <IPAddress>
                                case XmlNames.IPADDRESS:
                                    _ntpAddress = aci.InnerText;
                                    NTP_IPAddress_TextBox.Text = _ntpAddress;
                                    break;
                                // <PollingInterval>
                                case XmlNames.POLLING_INTERVAL:
                                    // When the text does not parse, TryParse stores 0 in the field
                                    // and the box keeps its previous text. Apply re-parses the box
                                    // when NTP is enabled.
                                    if (int.TryParse(aci.InnerText, out _ntpPollingSeconds))
                                    {
                                        NTP_PollingSeconds_TextBox.Text = aci.InnerText;
                                    }
                                    break;
                            }
                        }
                    }
                    // <BeaconEnabled>
                    else if (node.Name == XmlNames.BEACON_ENABLED) 
                    {
                        // Only the checkbox changes, because the beacon has no working field.
                        if (bool.TryParse(node.InnerText, out bool enabled))
                        {
                            EnableBeacon.IsChecked = enabled;
                        }
                    }
                }

                // verify NTP server has been provided
                if (!ntpLoaded || string.IsNullOrEmpty(_ntpAddress) || _ntpAddress.Equals(EMPTY_IP_ADDRESS))
                {
                    // NTP is enabled only when the file has an NTP block with an address that is
                    // neither empty nor 0.0.0.0. The flag and the checkbox are set together.
                    _ntpEnabled = false;
                    EnableNTP.IsChecked = false;
                }
                else
                {
                    _ntpEnabled = true;
                    EnableNTP.IsChecked = true;
                }

                // Recomputes Apply and the highlights, so values that differ from the control
                // appear as pending changes.
                EnableInterface(false);
            }
            catch (Exception ex)
            {
                MainWindow.AddTabWindowMessage($"Error reading information from \"{filePath}\": {ex.Message}{Environment.NewLine}", MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
        }
        #endregion

        // =====================================================================
        // 12. DIALOG CLOSED()
        // =====================================================================
        #region Dialog closed
        public void CloseCommand(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Ignored while ApplyingChangesScope is in effect in any dialog, so this command
            // cannot close the window mid-send.
            if (!ApplyingChangesScope.InEffect)
            {
                _result = MessageBox.MessageBoxResult.Cancel;
                Close();
            }
        }
                
        /// <summary>
        /// Reports to RestoreDialog on every close, whether or not this was a restore. Success
        /// means changes were accepted, or none were pending as judged by Apply being disabled.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // Removing here keeps Instances accurate when the user closes the window.
            Instances.Remove(this);

            // notify mainwindow
            bool successful = _acceptedChanges || !ApplyButton.IsEnabled;
            RestoreDialog.FinishedRestoreNetworkConfiguration(successful);
        }
        public static void CloseInstances()
        {
            // Each dialog is removed before Close, so its OnClosing finds nothing left to remove
            // and the list shrinks by one on each iteration.
            while (Instances.Count > 0)
            {
                NetworkSettings dlg = Instances.First();
                Instances.Remove(dlg);
                dlg.Close();
            }
        }
        #endregion

        // =====================================================================
        // SUPPORTING TYPES
        // =====================================================================
        #region Supporting types
        private static class IPValidation
        {
            /// <summary>
            /// Phrases inserted into validation and change-list messages. OVERLAP1 and OVERLAP2
            /// have the same text and differ only in which direction the check matched.
            /// </summary>
            public const string NO_OVERLAP = "";
            public static string SAME = "are identical:" + Environment.NewLine;
            public static string OVERLAP1 = "overlap the same network domain:" + Environment.NewLine;
            public static string OVERLAP2 = "overlap the same network domain:" + Environment.NewLine;
            public static string OVERLAP_EXPLANATION = Environment.NewLine + "(The control's routing table can have problems with such overlaps even if the networks are physically separate).";
            public static string SESSION_DISRUPTION_MSG = "This will likely disrupt the current control conversation." + Environment.NewLine + "You may verify your changes using a new session." + Environment.NewLine;
            public static string SEE_HELP = "For more information, consult the Help.";
        }

        /// <summary>
        /// Element and attribute names of the saved file format, shared by saving and loading.
        /// Renaming one makes earlier files load without that value.
        /// </summary>
        private class XmlNames
        {
            public const string NETWORK_CONFIGURATIONS = "NetworkConfigurations";
            public const string CONFIGURATION = "Configuration";
            public const string ADAPTERS = "Adapters";
            public const string ADAPTER = "Adapter";
            public const string MODE = "Mode";
            public const string FIXED = "Fixed";
            public const string DHCP = "DHCP";
            public const string DISABLED = "Disabled";
            public const string IPADDRESS = "IPAddress";
            public const string SUBNET_MASK = "SubnetMask";
            public const string GATEWAY = "Gateway";
            public const string NTP = "NTP";
            public const string POLLING_INTERVAL = "PollingInterval";
            public const string BEACON_ENABLED = "BeaconEnabled";
        }

        /// <summary>
        /// Validation pass order. GetConfigurationErrors steps from CHECK_IP up to CHECK_OVERLAP by
        /// incrementing the value.
        /// </summary>
        private enum PASS
        {
            CHECK_IP = 0,
            CHECK_OVERLAP = 1,
        }
        #endregion
    }
}
