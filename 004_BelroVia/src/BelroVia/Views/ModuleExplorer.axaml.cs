/*
 * Holds the colour, size and text constants, the per-window state and the lookup helpers for a
 * window that draws one chassis as a row of module panels coloured by update status. Panels sit in
 * _modulePanels in slot order, so a slot ID taken from a component name maps to the list position
 * one below it. An index coming from the control is shifted by two when a control exists and is
 * not a Linux control. Update-status checks read the shared Interface.ModuleUpdates and
 * Interface.ModuleTypes maps, which are keyed by a (chassis, slot) tuple. Default brushes switch
 * between two palettes on Interface.IsLinux.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BelroVia.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.VisualTree;

using ZalvaniaManager;
using static ZalvaniaManager.ControlInterface;

namespace BelroVia.Views
{
    /// <summary>
    /// This is the Module Explorer control. It shows a picture of the chassis populated with the modules that are
    /// detected in the physical control system. This display will highlight the slots that have modules that have new updates available
    /// (usually by coloring the module boarders in a different shade). The modules are divided across one or more 'chassis'.
    /// </summary>
    public partial class ModuleExplorer : Avalonia.Controls.Window
    {
        //-------------------- Color Brushes Used -------------------------
        private const int BORDER_WIDTH = 10;
        /// <summary>
        /// The XT and Vx brush triples are two palettes for a module's background, foreground and
        /// border, and the Default* properties below choose between them.
        /// </summary>
        private static readonly ISolidColorBrush DefaultXTModuleBackground = new SolidColorBrush(Color.FromArgb(255, 225, 241, 255));
        private static readonly ISolidColorBrush DefaultXTModuleForeground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        private static readonly ISolidColorBrush DefaultXTModuleBorderBrush = new SolidColorBrush(Color.FromArgb(255, 15, 81, 185));
        private static readonly ISolidColorBrush DefaultVxModuleBackground = new SolidColorBrush(Color.FromArgb(255, 15, 81, 185));
        private static readonly ISolidColorBrush DefaultVxModuleForeground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        private static readonly ISolidColorBrush DefaultVxModuleBorderBrush = new SolidColorBrush(Color.FromArgb(255, 15, 81, 185));
        private static readonly ISolidColorBrush EmptyBrush = new SolidColorBrush(Colors.White);
        private static readonly ISolidColorBrush EmptyForeground = new SolidColorBrush(Color.FromArgb(255, 200, 200, 200)); // Very light gray
        private static readonly ISolidColorBrush SelectedModuleBrush = new SolidColorBrush(Colors.LightGray);
        private static readonly ISolidColorBrush GroupSelectedModuleBrush = new SolidColorBrush(Color.FromArgb(255, 131, 197, 208));
        private static readonly ISolidColorBrush HighlightedForegroundBrush = new SolidColorBrush(Colors.Black);
        private static readonly ISolidColorBrush HighlightedBorderBrush = new SolidColorBrush(Color.FromArgb(255, 64, 64, 64));
        private static readonly ISolidColorBrush UpdateAvailableBrush = new SolidColorBrush(Color.FromArgb(255, 0, 210, 115));
        private static readonly ISolidColorBrush UpdateRequiredBrush = new SolidColorBrush(Color.FromArgb(255, 200, 0, 0));
        private static readonly ISolidColorBrush UpdatePlannedBrush = new SolidColorBrush(Color.FromArgb(255, 51, 51, 255));
        private static readonly ISolidColorBrush UpdateCompletedBrush = new SolidColorBrush(Color.FromArgb(255, 0, 210, 255));
        private static readonly ISolidColorBrush ErrorBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
        private static readonly ISolidColorBrush UnexpectedBrush = new SolidColorBrush(Color.FromArgb(255, 151, 0, 128));
        /// <summary>
        /// These are read on every access rather than cached, so they follow Interface.IsLinux
        /// whenever it changes.
        /// </summary>
        private static ISolidColorBrush DefaultModuleBackground => Interface.IsLinux ? DefaultXTModuleBackground : DefaultVxModuleBackground;
        private static ISolidColorBrush DefaultModuleForeground => Interface.IsLinux ? DefaultXTModuleForeground : DefaultVxModuleForeground;
        private static ISolidColorBrush DefaultModuleBorderBrush => Interface.IsLinux ? DefaultXTModuleBorderBrush : DefaultVxModuleBorderBrush;
        private static ISolidColorBrush _progressBarForegroundBrush = null;
        /// <summary>
        /// Falls back to CornflowerBlue while _progressBarForegroundBrush is still null, so callers
        /// never get a null brush.
        /// </summary>
        public static ISolidColorBrush ModuleUpdatingBrush => _progressBarForegroundBrush ?? Brushes.CornflowerBlue;
        public const FontWeight TitleLineFontWeight = FontWeight.Bold;

        private const int MAX_SLOTS = 16;
        private static readonly List<ModuleExplorer> Instances = [];
        /// <summary>
        /// Slot numbering starts at 1 (slot ID N is panel N-1), so the (0, 0) key can never name a
        /// real panel.
        /// </summary>
        public static readonly Tuple<int, int> NO_MODULE = new(0, 0); // Chassis & Slot IDs of no module selected

        private const int DEFAULT_MODULE_WIDTH = 26;
        private const int CASCADE_INDENT = 16;
        private const int DEFAULT_EXPLORER_WIDTH = 506;
        private const string NO_MODULE_SELECTED = "<no module selected>";
        public static readonly Thickness NO_BORDER = new(0);
        public static readonly Thickness NORMAL_BORDER = new(1, 1, 1, 1);
        public static readonly Thickness HIGHLIGHT_BORDER = new(4, 4, 4, 4);
        public static readonly Thickness TB_SPACING = new(0, 2, 0, 2);

        private readonly int DEFAULT_SLOT_WIDTH = 28;
        private readonly string _controlName = string.Empty;
        private System.Timers.Timer _updateStatusTimer = null;
        private System.Timers.Timer _spFilesReadyOnPCTimer = null;
        private System.Timers.Timer _spFilesReadyOnControlTimer = null;
        public bool AllIoModuleUpdatesStarted = false;
        private readonly List<ModulePanel> _modulePanels = [];
        private readonly int _chassis = 0;
        private bool _performingServicePack = false;
        private readonly double _discoveredScreenWidth = 0;
        private int _discoveredWindowWidth = 0;
        private bool _writeToFileRequested = false;
        private bool _showingModuleDetails = false;
        private int _currentProgressModuleIndex = 0;
        private IBrush _initialProgressBarBackground = null;
        private ModulePanel _modulePanelForUpdate = null;
        private string[] vxSPFiles = Array.Empty<string>();
        private object _vxSPFilesOnControlLock = new object();

        public const string EMPTY_MODULE = "";
        private static string _moduleDescriptionAsText;
        private const int MAX_FAILED_UPDATEPROGRESS_REQUESTS = 3;
        private const int MAX_FAILED_UPDATEMODULE_REQUESTS = 2;
        private static readonly Mutex _moduleUpdateMutex = new();
        private const string NO_MODULE_UPDATES_AVAILABLE = "There are no updates available for any of the modules in this control system.";
        private const int MODULE_UPDATE_REQUEST_INTERVAL = 1300;
        private static readonly Mutex _instancesMutex = new();

        public ModuleExplorer()
        {
            InitializeComponent();
        }

        public ModulePanel ModulePanelFromControlIndex(int index)
        {
            // When Interface.Control is null the pattern does not match, and the index is used
            // unshifted. For a non-Linux control, control index 0 maps to panel index 2.
            return Interface.Control is { IsLinuxControl: false } 
                ? ModulePanelFromIndex(index + 2)
                : ModulePanelFromIndex(index);
        }

        /// <summary>
        /// Returns null instead of throwing for a negative index or one past the end. Callers must
        /// check for null.
        /// </summary>
        public ModulePanel ModulePanelFromIndex(int index) => index < 0 || index >= _modulePanels.Count ? null : _modulePanels[index];

        private ModulePanel ModulePanelFromComponentName(string name)
        {
            try
            {
                // Slot IDs are 1-based. A slot ID of 3 returns _modulePanels[2], and a slot ID of
                // 0 or less skips the lookup.
                int slotId = SlotIDFromComponentName(name);
                if (slotId > 0)
                {
                    return _modulePanels[slotId - 1];
                }
            }
            catch
            {
                // Don't do anything...
            }

            // Reached when the name yields no usable slot. The result can be null if no panel is
            // selected.
            return SelectedModulePanel;
        }

        /// <summary>
        /// Chassis indexes are 0-based, but the name is 1-based: chassis 0 gives "Chassis1".
        /// </summary>
        public string ChassisName() => $"Chassis{_chassis + 1}";
        public int Chassis => _chassis;
        /// <summary>
        /// Returns the first panel whose Selected flag is set, or null when none is selected.
        /// </summary>
        private ModulePanel SelectedModulePanel => _modulePanels.FirstOrDefault(m => m.Selected);

        /// <summary>
        /// True only when both maps exist, the key has an entry in ModuleUpdates equal to the
        /// status's integer value, and the module's type name does not begin with "Unknown"
        /// (case-insensitive). Unrecognised modules are therefore never reported as needing an
        /// update.
        /// </summary>
        private static bool UpdateStatusMatches(Tuple<int, int> key, UpdateStatus status)
            => Interface.ModuleUpdates != null && Interface.ModuleTypes != null && Interface.ModuleUpdates.ContainsKey(key) 
               && Interface.ModuleUpdates[key] == (int)status && !Interface_.ModuleName(Interface.ModuleTypes[key]).StartsWith("Unknown", StringComparison.OrdinalIgnoreCase);

        private static bool UpdateAvailable(Tuple<int, int> key) => UpdateStatusMatches(key, UpdateStatus.Available);

        private static bool UpdateRequired (Tuple<int, int> key) => UpdateStatusMatches(key, UpdateStatus.Required);
        private double GetScreenWidth()
        {
            // Uses the screen that shows this window, or the primary screen if that cannot be
            // found.
            Avalonia.Controls.Screens screens = Screens;
            if (screens != null)
            {
                Avalonia.Platform.Screen screen = screens.ScreenFromVisual(this) ?? screens.Primary;

                if (screen != null)
                {
                    return screen.Bounds.Width;
                }
            }

            // Returns 0 when no screen information is available, for example before the window has
            // a platform screen.
            return 0;
        }
        /// <summary>
        /// A positive _discoveredScreenWidth takes precedence. Otherwise the screen is queried
        /// again on every read.
        /// </summary>
        private double ScreenWidth => _discoveredScreenWidth > 0 ? _discoveredScreenWidth : GetScreenWidth();

        private int NumDoubleWideSlots
        {
            get
            {
                int numDoubleWideSlots = 0;
                if (Interface.ModuleTypes != null)
                {
                    // Counts this chassis's modules of class 5 or 21, skipping slot index 0, and
                    // adds one. Two class-5 modules and one class-21 module in this chassis give 1
                    // + 3 = 4.
                    numDoubleWideSlots = 1 + Interface.ModuleTypes.Count(kv =>
                        Interface_.ChassisIndex(kv.Key) == Chassis
                        && Interface_.SlotIndex(kv.Key) > 0
                        && (Interface_.ModuleClass(kv.Value) == 5               // HS5, etc.
                            || Interface_.ModuleClass(kv.Value) == 21)          // HSP
                    );
                }

                // The result is 0 only when ModuleTypes is null. With the map present it is at
                // least 1, even when no double-wide module exists.
                return numDoubleWideSlots;
            }
        }
    }
}
