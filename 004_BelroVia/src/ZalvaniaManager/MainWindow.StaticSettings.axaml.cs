/*
 * Holds the main window's process-wide settings and shared state as static members, so every
 * MainWindow instance reads and writes the same values. Timeouts and refresh intervals sit in
 * private backing fields behind plain get/set properties. The range rules live in separate helpers
 * that callers apply before storing a value. The appearance region defines the row, pen and status
 * brushes, and the status brushes alias the branded ones. Fixed menu texts, a file-picker filter,
 * viewer paths and limits complete the values the rest of the partial class reads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using BelroVia.Models;
using BelroVia.ViewModels;
using BelroVia.Views;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Chilkat;
using System;
using System.Collections.Generic;
using Avalonia.Platform.Storage;
using System.Buffers.Text;

namespace ZalvaniaManager
{
    public partial class MainWindow : Window
    {
        static Point _previousMousePosition = new Point(0, 0);
        /// <summary>
        /// The defaults of 15 and 2 minutes both lie inside the 1 to 120 minute range that
        /// ClampSessionTimeoutMinutes enforces.
        /// </summary>
        static int _defaultSessionTimeoutMinutes = 15;
        static int _administratorSessionTimeoutMinutes = 2;
        /// <summary>
        /// The default of 5 seconds passes ValidAppListRefreshSeconds, and the 10-second
        /// registration default stays under MAX_REGISTER_PROGFILE_SECONDS of 60.
        /// </summary>
        static int _applistRefreshSeconds = 5;
        static int _registerProgFileSeconds = 10;

        #region APPEARANCE
        /// <summary>
        /// Starts false, so the window begins in light mode.
        /// </summary>
        static bool _dark = false;

        /// <summary>
        /// Each alternate row brush is 10 units per channel lighter than its base (60 to 70, 230 to
        /// 240), which gives a subtle stripe in both themes.
        /// </summary>
        static readonly Brush DarkBrush = new SolidColorBrush(Color.FromArgb(255, 60, 60, 60)); // row #3c3c3c
        static readonly Brush AltDarkBrush = new SolidColorBrush(Color.FromArgb(255, 70, 70, 70)); // row #464646
        static readonly Brush LightBrush = new SolidColorBrush(Color.FromArgb(255, 230, 230, 230)); // row #e6e6e6
        static readonly Brush AltLightBrush = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240)); // row #f0f0f0
        static readonly Brush DarkPenBrush = new SolidColorBrush(Color.FromArgb(255, 180, 180, 180)); // row #b4b4b4
        static readonly Brush LightPenBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)); // black

        static readonly Brush ObtanixGreenBrush = new SolidColorBrush(Color.FromArgb(255, 0x00, 0x87, 0x52));
        /// <summary>
        /// Same RGB as ObtanixGreenBrush but alpha 225 of 255, so the row background shows through
        /// slightly.
        /// </summary>
        static readonly Brush ObtanixGreenBrushDiluted = new SolidColorBrush(Color.FromArgb(225, 0x00, 0x87, 0x52));
        static readonly Brush ObtanixRedBrush = new SolidColorBrush(Color.FromArgb(255, 100, 0, 0));
        /// <summary>
        /// Same RGB as ObtanixRedBrush with alpha 200, more transparent than the green diluted
        /// variant.
        /// </summary>
        static readonly Brush ObtanixRedBrushDiluted = new SolidColorBrush(Color.FromArgb(200, 100, 0, 0));

        /// <summary>
        /// Status colours alias the branded brushes, so changing a Obtanix brush also changes the
        /// running-row colours.
        /// </summary>
        static readonly Brush RunningBrush = ObtanixGreenBrush;
        static readonly Brush AltRunningBrush = ObtanixGreenBrushDiluted;
        static readonly Brush GuiRunningBrush = ObtanixRedBrush;
        static readonly Brush AltGuiRunningBrush = ObtanixRedBrushDiluted;
        /// <summary>
        /// Alpha 100 of 255 makes this the most transparent status brush, so the row colour
        /// underneath stays clearly visible.
        /// </summary>
        static readonly Brush ApplicationMismatchBrush = new SolidColorBrush(Color.FromArgb(100, 50, 0, 0));
        #endregion
        static bool _localizeTimestamps = false;
        static bool _verboseMessages = false;
        static bool _cacheLoginCredentials = true;
        /// <summary>
        /// Limits file pickers to the .cfg extension, which DefaultConfigurationFileName also
        /// matches.
        /// </summary>
        public static FilePickerFileType ConfigurationFiles { get; } = new("AppManager configuration files")
        {
            Patterns = new[] { "*.cfg" },
        };
        public static string LastSelectFilesFolder = "";
        static bool _concurrentModuleUpdates = false;
        static bool _concurrentRtnUpdates = false;
        /// <summary>
        /// Static, so every window shares one list of cached addresses.
        /// </summary>
        static List<string> _cachedIPs = new List<string>();
        public static string LastAppFileFolder = "";
        public static string LastSPFileFolder = "";
        static string _multicastEndpointString = AdapterSelector.INADDR_ANY;
        static string LogFileForArchive = "";

        #region PROGRESSBAR
        /// <summary>
        /// None means no operation owns the progress bar at startup.
        /// </summary>
        static PROGRESSBAR_OPERATION _currentOperation = PROGRESSBAR_OPERATION.None;
        #endregion
        static bool _abortFileTransfer = false;

        #region SETTINGS
        public const string BULLET = "  • ";
        public const string WARNING = "Warning";
        public const string ERROR = "Error";
        public const string GUI_APPLICATIONS = "GUI Applications";
        public const string MASTERPROG_IMAGE_FILES = "Master image files";
        public const string CopyrightString = "Copyright © Obtanix, Inc.";
        public const string ObtanixIncString = "Obtanix, Inc.";
        public const string ADMINISTER_ACCOUNTS_MENU_TEXT = "Administer accounts";
        public const string ExploreRTNMenuHeader = "Explore RTN";
        public const string ExploreRTNMenuTooltip = "Connect to the RTN CPUs of the connected control and add a menu item for each of them.";
        public const string DefaultConfigurationFileName = "AppManagerConfiguration.cfg";
        /// <summary>
        /// HelpFileViewerPath holds either a viewer executable or this marker for the system's own
        /// PDF handler.
        /// </summary>
        public const string SYSTEM_PDF_VIEWER = "<system>";
        /// <summary>
        /// Fixed Windows install locations for two browsers; nothing here checks that the
        /// executables exist.
        /// </summary>
        public const string DEFAULT_CHROME_PATH = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
        public const string DEFAULT_EDGE_PATH = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
        public static string HelpFileViewerPath = "";
        /// <summary>
        /// Assigned once when the type initializes, so a later change to the source value does not
        /// show up here unless this field is reassigned.
        /// </summary>
        public static string SPTempFolder = SecureShell.Utility.AppManagerSPTempFolder;
        public const int MAX_REGISTER_PROGFILE_SECONDS = 60;
        const int MIN_SESSION_TIMEOUT_MINUTES = 1;
        const int MAX_SESSION_TIMEOUT_MINUTES = 120;
        const int MAX_APPLIST_REFRESH_SECONDS = 60;

        /// <summary>
        /// These setters store any value unchecked, so run ValidAppListRefreshSeconds or
        /// ClampSessionTimeoutMinutes before assigning.
        /// </summary>
        public static int ApplistRefreshSeconds { get => _applistRefreshSeconds; set => _applistRefreshSeconds = value; }
        /// <summary>
        /// Computed on each read, so a new ApplistRefreshSeconds takes effect at once: 5 seconds
        /// gives 5000 ms.
        /// </summary>
        public static int ApplistRefreshMilliseconds => _applistRefreshSeconds * 1000;
        public static int RegisterProgFileSeconds { get => _registerProgFileSeconds; set => _registerProgFileSeconds = value; }
        public static int DefaultSessionTimeoutMinutes { get => _defaultSessionTimeoutMinutes; set => _defaultSessionTimeoutMinutes = value; }
        public static int AdministratorSessionTimeoutMinutes { get => _administratorSessionTimeoutMinutes; set => _administratorSessionTimeoutMinutes = value; }

        /// <summary>
        /// Pulls out-of-range values to the nearest bound: 0 becomes 1, 200 becomes 120, and 15
        /// stays 15.
        /// </summary>
        static int ClampSessionTimeoutMinutes(int minutes) => Math.Clamp(minutes, MIN_SESSION_TIMEOUT_MINUTES, MAX_SESSION_TIMEOUT_MINUTES);
        /// <summary>
        /// Rejects rather than clamps: 0 and 61 return false, while 1 and 60 return true.
        /// </summary>
        static bool ValidAppListRefreshSeconds(int seconds) => seconds >= 1 && seconds <= MAX_APPLIST_REFRESH_SECONDS;
        #endregion
    }
}
