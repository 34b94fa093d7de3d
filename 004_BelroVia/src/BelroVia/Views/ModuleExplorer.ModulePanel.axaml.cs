/*
 * Supplies the module explorer window with its per-slot view objects and a text table helper. A
 * ModulePanel wraps the panel, label and two caption controls of one chassis slot. It keeps the
 * module's name, update state and selection, and repaints those controls when they change. It also
 * creates a progress text and bar and appends them to the explorer's progress stack.
 * AdministrativeScope is a shared, nestable counter that reports whether any scope is still open.
 * DescriptionTable reads a table header line into a column count, a minimum width and T/B/G flags,
 * and uses them either to build grid cells or to flatten marked tables into padded text for a
 * file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Avalonia.VisualTree;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Timers;
using Avalonia.Input;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using BelroVia;
using BelroVia.ViewModels;
using System.Runtime.Intrinsics.Arm;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;

namespace BelroVia.Views
{
    public partial class ModuleExplorer : Window
    {
        /// <summary>
        /// Holds the display state of one slot. Setting ModuleState, Selected or GroupSelected
        /// recolors the wrapped controls at once, and setting ModuleName or ModuleState rewrites
        /// the label text.
        /// </summary>
        public class ModulePanel
        {
            /// <summary>
            /// _chassis and the one-based _number fix the slot; Position, Index and VxIOModuleIndex
            /// are all derived from them.
            /// </summary>
            private readonly int _chassis;
            private readonly int _number;
            private readonly TextBlock _slotLabel;
            private readonly TextBlock _topSlotLabel;
            private readonly Avalonia.Controls.Label _panel;      
            private readonly Avalonia.Controls.Label _label;      
            /// <summary>
            /// Bare module name without the state suffix; the label shows this name plus
            /// ModuleStateSuffix, so read ModuleName rather than Label when the plain name is
            /// needed.
            /// </summary>
            private string _moduleName;
            private MODULE_STATES _moduleState;
            private readonly ModuleExplorer _moduleExplorer;
            private bool _selected;
            private bool _groupSelected;
            /// <summary>
            /// (chassis, Index) key used to look this slot up in Interface.ModuleTypes; chassis 1,
            /// number 3 gives (1, 2).
            /// </summary>
            public Tuple<int, int> Position;
            private UPDATE_STATUS _updateStatus = UPDATE_STATUS.NONE;
            private DateTime _updateStart;
            public TextBlock UpdateProgressText;
            public ProgressBar UpdateProgressBar;
            /// <summary>
            /// Restamped on every UpdateStatus assignment; StaleProgressUpdate measures its timeout
            /// from here.
            /// </summary>
            public DateTime UpdateProgressTimestamp;

            /// <summary>
            /// Stays at DateTime.MinValue until a caller stamps it, so a panel put into
            /// UPDATE_REQUESTED without a stamp is reported stale by StaleModuleUpdate at once.
            /// </summary>
            public DateTime ModuleUpdateRequestTime = DateTime.MinValue;
            public DateTime ProgressUpdateRequestTime = DateTime.MinValue;
            public int DiscardedProgressUpdateRequests = 0;
            public int DiscardedModuleUpdateRequests = 0;

            /// <summary>
            /// The constructor only wires controls already placed by the explorer's layout, creates
            /// the progress widgets, and sets sizes, borders and pointer handlers.
            /// </summary>
            public ModulePanel(ModuleExplorer moduleExplorer, int chassis, int number, Avalonia.Controls.Label panel, Avalonia.Controls.Label label, TextBlock slotLabel, TextBlock topSlotLabel )
            {
                _moduleExplorer = moduleExplorer;
                _chassis = chassis;
                _number = number;
                _slotLabel = slotLabel;
                _topSlotLabel = topSlotLabel;
                _panel = panel;
                _label = label;
                _moduleName = string.Empty;
                _moduleState = MODULE_STATES.DEFAULT;
                _selected = false;
                _groupSelected = false;
                // Index can be used here because it reads only _number, which is already assigned.
                Position = new Tuple<int,int>( _chassis, Index );
                // Starts the update clock at construction, so ProgressSeconds has a defined start
                // time before the first update.
                ResetUpdateStart();

                // The progress text and bar start hidden and are appended as a pair to the
                // explorer's progress stack, one pair per panel in construction order.
                UpdateProgressText = new TextBlock() { IsVisible = false, Margin = new Thickness( 0, 8, 0, 0 ) };
                UpdateProgressBar = new ProgressBar() { IsVisible = false, Minimum = 0, Maximum = 100, ShowProgressText = true };
                moduleExplorer.ProgressStackPanel.Children.Add( UpdateProgressText );
                moduleExplorer.ProgressStackPanel.Children.Add( UpdateProgressBar );

                // The shared brush is captured only once, from the first panel whose bar's default
                // foreground is a solid brush; later panels leave it unchanged.
                if ( _progressBarForegroundBrush == null && UpdateProgressBar.Foreground is ISolidColorBrush brush )
                {
                    _progressBarForegroundBrush = brush;
                }


                // Normal slot height is 26; DoubleWide raises it to 52.
                _panel.Height = _label.Height = 26;
                // Borders are drawn only on Windows; elsewhere both controls get NO_BORDER, and
                // the BorderThickness setter ignores later changes.
                if ( OperatingSystem.IsWindows() )
                {
                    _label.BorderThickness = NORMAL_BORDER;
                    _panel.BorderThickness = NORMAL_BORDER;
                }
                else
                {
                    _label.BorderThickness = NO_BORDER;
                    _panel.BorderThickness = NO_BORDER;
                }

                if ( moduleExplorer != null )
                {
                    // Input handlers are attached to the label, so pointer and double-tap input is
                    // taken over the label's area; double tap reaches OnShowModuleDetails by
                    // direct and bubbling routes.
                    _label.PointerPressed += moduleExplorer.ModulePanel_PointerPressed;
                    _label.PointerEntered += moduleExplorer.ModulePanel_PointerEntered;
                    _label.PointerExited  += moduleExplorer.ModulePanel_PointerExited;
                    _label.AddHandler( InputElement.DoubleTappedEvent, moduleExplorer.OnShowModuleDetails, RoutingStrategies.Direct | RoutingStrategies.Bubble );
                }
                _topSlotLabel = topSlotLabel;
            }

            public Label TheModule
            {
                get => _label;
            }

            /// <summary>
            /// Selecting paints fixed highlight brushes whatever the module state is. Deselecting
            /// falls back to SetDefaultColors, which derives the colors from the state. In both
            /// cases the explorer's selection menu items are refreshed afterwards.
            /// </summary>
            public bool Selected
            {
                get => _selected;
                set
                {
                    _selected = value;

                    if ( value )
                    {
                        Background = SelectedModuleBrush;
                        Foreground = HighlightedForegroundBrush;
                        BorderBrush = HighlightedBorderBrush;
                    }
                    else
                    {
                        SetDefaultColors();
                    }

                    ModuleExplorer.UpdateSelectedMenuItems();
                }
            }

            public bool GroupSelected
            {
                // A singly selected panel also counts as group selected, so a GroupSelected check
                // covers both kinds of selection.
                get => _groupSelected || _selected;
                set
                {
                    _groupSelected = value;

                    if ( value )
                    {
                        // When the panel is also singly selected, the selected brush wins over the
                        // group brush.
                        Background = Selected ? SelectedModuleBrush : GroupSelectedModuleBrush;
                        Foreground = HighlightedForegroundBrush;
                        BorderBrush = HighlightedBorderBrush;
                    }
                    else
                    {
                        SetDefaultColors();
                    }

                    ModuleExplorer.UpdateSelectedMenuItems();
                }
            }

            public bool Empty
            {
                // True only when the label content is exactly the empty string; null or non-string
                // content counts as not empty.
                get => _label.Content as string == "";
            }

            /// <summary>
            /// The setter writes the side and top captions together so they always match; the
            /// getter reads only the side caption.
            /// </summary>
            public string SlotLabel
            {
                get => _slotLabel.Text;
                set
                {
                    _slotLabel.Text = value;
                    _topSlotLabel.Text = value;
                }
            }

            /// <summary>
            /// Returns the displayed text, which includes the state suffix, unlike ModuleName.
            /// </summary>
            public string Label
            {
                get => _label.Content as string;
            }

            public string ModuleName
            {
                get => _moduleName;
                set
                {
                    _moduleName = value;
                    // The label text is the name followed by the current state's suffix, so a
                    // state change must re-run this setter to refresh the text.
                    _label.Content = _moduleName + ModuleStateSuffix;

                    // A tooltip is set only for a non-empty name; an empty name leaves any earlier
                    // tooltip on the label.
                    if ( ! string.IsNullOrEmpty( _moduleName ) )
                    {
                        var labelString = $"{SlotLabel}: {_label.Content}";

                        // Tooltip width is estimated as half the font size per character, plus one
                        // extra character: "S4: ABC" (7 characters) at font size 12 gives 8 * 12 /
                        // 2 = 48.
                        var title = new TextBlock
                        {
                            Text = labelString,
                            Foreground = Brushes.Black,
                            Background = Brushes.LightYellow,
                            Width = ((labelString.Length+1) * _label.FontSize) / 2 // Avalonia 11.2.5 bug; splits title string if Width is NaN.
                        };

                        ToolTip.SetTip( _label, title );
                    }
                }
            }

            /// <summary>
            /// Goes through the ModuleState setter, so the label text and colors update as well.
            /// </summary>
            public void SetWaitingStatus() => ModuleState = ModuleExplorer.MODULE_STATES.UPDATE_PENDING;
            
            public MODULE_STATES ModuleState
            {
                get => _moduleState;
                set
                {
                    _moduleState = value;

                    ModuleName = _moduleName; // Force Label update, with new suffix

                    // Both color getters read _moduleState, so the field must be assigned before
                    // they run.
                    Background = ModuleBackgroundColor;
                    Foreground = ModuleForegroundColor;
                }
            }

            private string ModuleStateSuffix
            {
                // UPDATE_AVAILABLE gets a suffix only when Interface.IsLinux is true; the other
                // update states map to fixed suffixes, and DEFAULT, EMPTY and any unlisted state
                // get none.
                get => _moduleState switch
                {
                    MODULE_STATES.UPDATE_AVAILABLE => Interface.IsLinux ? " * \t( update available )" : "",
                    MODULE_STATES.UPDATE_REQUIRED  => " * \t( UPDATE REQUIRED! )",
                    MODULE_STATES.UPDATE_PENDING   => " * \t( update pending )",
                    MODULE_STATES.UPDATE_COMPLETED => " *",
                    MODULE_STATES.UPDATING         => " * \tupdating...",
                    MODULE_STATES.UPDATE_FAILED    => " * \t( UPDATE FAILED! )",
                    _ => ""
                };
            }

            /// <summary>
            /// Any kind of selection overrides the state. UPDATE_AVAILABLE is highlighted only on
            /// Linux, and the other update states are always highlighted.
            /// </summary>
            private ISolidColorBrush ModuleForegroundColor
            {
                get
                {
                    if ( Selected || GroupSelected )
                    {
                        return HighlightedForegroundBrush;
                    }
                    else switch ( _moduleState )
                    {
                        case MODULE_STATES.UPDATE_AVAILABLE: return Interface.IsLinux ? HighlightedForegroundBrush : DefaultModuleForeground;
                        case MODULE_STATES.UPDATE_COMPLETED:
                        case MODULE_STATES.UPDATING:
                        case MODULE_STATES.UPDATE_REQUIRED:
                        case MODULE_STATES.UPDATE_PENDING:
                        case MODULE_STATES.UPDATE_FAILED:
                            return HighlightedForegroundBrush;

                        default:
                            return DefaultModuleForeground;
                    }
                }
            }

            /// <summary>
            /// Without an explorer, every state uses DefaultXTModuleBackground. Otherwise selection
            /// beats group selection, which beats the state color, but not for every state. EMPTY,
            /// UPDATING and UPDATE_PENDING keep their own brush even when selected.
            /// UPDATE_COMPLETED, UPDATE_FAILED and unknown states ignore group selection.
            /// </summary>
            private ISolidColorBrush ModuleBackgroundColor
            {
                get
                {
                    if ( _moduleExplorer == null )
                    {
                        return DefaultXTModuleBackground;
                    }
                    else switch ( _moduleState )
                    {
                        case MODULE_STATES.EMPTY:           return EmptyBrush;
                        case MODULE_STATES.DEFAULT:         return Selected ? SelectedModuleBrush : GroupSelected ? GroupSelectedModuleBrush : DefaultModuleBackground;
                        case MODULE_STATES.UPDATE_AVAILABLE: return Selected ? SelectedModuleBrush : GroupSelected ? GroupSelectedModuleBrush : Interface.IsLinux ? UpdateAvailableBrush : DefaultModuleBackground;
                        case MODULE_STATES.UPDATE_REQUIRED:  return Selected ? SelectedModuleBrush : GroupSelected ? GroupSelectedModuleBrush : UpdateRequiredBrush; // red pink
                        case MODULE_STATES.UPDATE_COMPLETED: return Selected ? SelectedModuleBrush : UpdateCompletedBrush;
                        case MODULE_STATES.UPDATING:         return ModuleUpdatingBrush;
                        case MODULE_STATES.UPDATE_PENDING:   return UpdatePlannedBrush; // greenish grey
                        case MODULE_STATES.UPDATE_FAILED:    return Selected ? SelectedModuleBrush : ErrorBrush;
                        default:                             return Selected ? SelectedModuleBrush : UnexpectedBrush;
                    }
                }
            }

            /// <summary>
            /// The panel and the label get the same brush so the slot reads as one block; the
            /// getter returns the panel's brush cast to ISolidColorBrush.
            /// </summary>
            public ISolidColorBrush Background
            {
                get
                {
                    return ( ISolidColorBrush ) _panel.Background;
                }
                set
                {
                    _panel.Background = value;
                    _label.Background = value;
                }
            }

            /// <summary>
            /// Only the label's foreground is set; the panel's foreground is left as it is.
            /// </summary>
            public ISolidColorBrush Foreground
            {
                get
                {
                    return ( ISolidColorBrush ) _label.Foreground;
                }
                set
                {
                    _label.Foreground = value;
                }
            }

            /// <summary>
            /// Only the panel's border brush changes; the label keeps its own.
            /// </summary>
            public ISolidColorBrush BorderBrush
            {
                get
                {
                    return ( ISolidColorBrush ) _panel.BorderBrush;
                }
                set
                {
                    _panel.BorderBrush = value;
                }
            }

            public Thickness BorderThickness
            {
                get
                {
                    return _panel.BorderThickness;
                }
                set
                {
                    // Off Windows the assignment is dropped, which keeps the NO_BORDER set in the
                    // constructor.
                    if ( OperatingSystem.IsWindows() )
                    {
                        _panel.BorderThickness = value;
                        _label.BorderThickness = value;
                        return;
                    }
                }
            }

            /// <summary>
            /// Recomputes the colors from state and selection. On Windows, a non-empty slot also
            /// gets the highlight border at normal thickness, while an empty slot keeps whatever
            /// border it had.
            /// </summary>
            public void SetDefaultColors()
            {
                Background = ModuleBackgroundColor;
                Foreground = ModuleForegroundColor;
                if ( ! Empty && OperatingSystem.IsWindows() )
                {
                    BorderBrush = HighlightedBorderBrush;
                    BorderThickness = NORMAL_BORDER;
                }
            }

            public void AlignLabelEdge()
            {
                _label.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            }

            public void AlignLabelCenter()
            {
                _label.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            }

            /// <summary>
            /// Hides the panel, the label and both captions together so no part of the slot stays
            /// on screen.
            /// </summary>
            public void Hide()
            {
                _panel.IsVisible = false;
                _label.IsVisible = false;
                _slotLabel.IsVisible = false;
                _topSlotLabel.IsVisible = false;
            }

            /// <summary>
            /// Only hides an attached context menu; a null label or a missing menu makes this a
            /// no-op.
            /// </summary>
            public void HideMenus()
            {
                if ( _label != null && _label.ContextMenu != null )
                {
                    _label.ContextMenu.IsVisible = false;
                }
            }

            /// <summary>
            /// Doubles the normal height of 26 to 52, gives both captions that same width of 52,
            /// and centers the label text.
            /// </summary>
            private void DoubleWide()
            {
                int pw = 52;
                _panel.Height = _label.Height = pw;
                _slotLabel.Width = _topSlotLabel.Width = pw;
                AlignLabelCenter();
            }

            /// <summary>
            /// Index 0 is captioned PS1 and every other index PS2; the slot is then drawn at double
            /// size.
            /// </summary>
            public void MakePS_Slot()
            {
                SlotLabel = Index == 0 ? "PS1" : "PS2";
                DoubleWide();
            }

            public string ChassisName
            {
                // Delegates to the explorer, so it needs a non-null explorer.
                get => _moduleExplorer.ChassisName();
            }

            public int Number
            {
                get => _number;
            }

            public int Index    // Zero Based,  0 for XT-8000 IO, 1 for XT-8000 CPU, 2 for ( XT-8000 or 8400 ) PS1, 3 for ( XT-8000 or 8400 ) PS2
            {
                get => _number - 1;
            }

            /// <summary>
            /// Index shifted down by two: number 5 gives Index 4 and a value of 2 here, while
            /// numbers 1 and 2 give negative values.
            /// </summary>
            public int VxIOModuleIndex
            {
                get => Index - 2;
            }

            public string Name
            {
                get => _panel.Name;
            }

            /// <summary>
            /// True only on Linux, when Interface.ModuleTypes has an entry for this Position and
            /// Interface_.ModuleClass maps that entry to 4.
            /// </summary>
            private bool ClassifiedAsXtCpu
            {
                get => Interface.IsLinux && Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey( Position )
                    && Interface_.ModuleClass( Interface.ModuleTypes[Position] ) == 4;
            }

            /// <summary>
            /// Uses the same lookup as ClassifiedAsXtCpu but tests for class 3, and excludes
            /// modules whose names mark them as IsXtRtnCPU.
            /// </summary>
            public bool IsXtIoModule
            {
                get => Interface.IsLinux && ! IsXtRtnCPU && Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey( Position )
                    && Interface_.ModuleClass( Interface.ModuleTypes[Position] ) == 3;
            }

            /// <summary>
            /// Both substrings must appear, case-insensitively, in the bare ModuleName: "Remote
            /// RTN" matches, "Remote IO" does not, and an empty name never matches.
            /// </summary>
            public bool IsXtRtnCPU  // For XT-D16/D32 only.
            {
                // Maybe there will be a super-duper module class for the RTNs, but for now let's just use the convenient contains("remote","rtn").
                get => ! string.IsNullOrEmpty( ModuleName ) && ModuleName.Contains( "remote", StringComparison.OrdinalIgnoreCase )
                    && ModuleName.Contains( "rtn", StringComparison.OrdinalIgnoreCase );
            }

            /// <summary>
            /// A module of class 4 counts as the primary CPU unless its name marks it as
            /// IsXtRtnCPU.
            /// </summary>
            public bool IsXtPrimaryCpu
            {
                get => ClassifiedAsXtCpu && ! IsXtRtnCPU;
            }

            public DateTime UpdateStart
            {
                get => _updateStart;
            }

            /// <summary>
            /// Restarts the clock read by UpdateStart and ProgressSeconds.
            /// </summary>
            public void ResetUpdateStart() => _updateStart = DateTime.Now;

            /// <summary>
            /// Whole seconds since the last reset, truncated: 59.9 seconds elapsed reads as 59.
            /// </summary>
            public int ProgressSeconds
            {
                get => (int) (DateTime.Now - _updateStart).TotalSeconds;
            }

            public bool UpdateAvailable
            {
                // Failed updates count as still available, along with available and required ones;
                // pending, updating and completed updates do not.
                get => _moduleState is MODULE_STATES.UPDATE_AVAILABLE or MODULE_STATES.UPDATE_REQUIRED or MODULE_STATES.UPDATE_FAILED;
            }

            public UPDATE_STATUS UpdateStatus
            {
                get => _updateStatus;
                // Every assignment, even of the same value, restamps UpdateProgressTimestamp.
                set
                {
                    _updateStatus = value;
                    UpdateProgressTimestamp = DateTime.Now;
                }
            }

            public bool StaleModuleUpdate
            {
                // Stale after more than 14 seconds in UPDATE_REQUESTED, measured from
                // ModuleUpdateRequestTime; at exactly 14000 ms it is not yet stale.
                get => UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED && (DateTime.Now - ModuleUpdateRequestTime).TotalMilliseconds > 14000;
            }

            public bool StaleProgressUpdate
            {
                // Measured from the last UpdateStatus assignment, so PROGRESS_PENDING turns stale
                // 14 seconds after it is set unless the status is assigned again.
                get => UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING && ( DateTime.Now - UpdateProgressTimestamp ).TotalMilliseconds > 14000;
            }

        } // ModulePanel


        /// <summary>
        /// Each new instance raises a shared count and disposing it lowers the count again, so
        /// Active stays true while any scope is open, including nested scopes. A using block
        /// restores the count even when an exception is thrown.
        /// </summary>
        private class AdministrativeScope : IDisposable
        {
            private static int _iActive = 0;

            public static bool Active
            {
                get => _iActive > 0;
            }

            public AdministrativeScope()
            {
                _iActive++;
            }

            /// <summary>
            /// Implemented explicitly, so it is reached only through IDisposable, as a using
            /// statement does.
            /// </summary>
            void IDisposable.Dispose()
            {
                _iActive--;
                GC.SuppressFinalize( this );
            }
        } // AdministrativeScope


        //++++++++++++++++++++++++++++++++++++++++++++++
        //
        // Support for formatting "-imp" table data
        //
        //++++++++++++++++++++++++++++++++++++++++++++++

        public partial class DescriptionTable
        {
            public const char COLUMN_SEPARATOR = '|';
            private char _columnSeparator = Interface.IsLinux ? '|' : ':';
            private readonly int    numColumns = 0;
            private readonly bool   drawBorders = false;
            private readonly bool   showGridLines = false;
            /// <summary>
            /// Fixed brush and thickness given to every cell border the constructor creates.
            /// </summary>
            private readonly IBrush borderColor = Brushes.White;
            private readonly Thickness borderThickness = NORMAL_BORDER;
            /// <summary>
            /// Gets one auto row for titles, one for cells and one auto column per table column;
            /// titleColumns, cellColumns and columnBorders hold the per-column controls in column
            /// order.
            /// </summary>
            public Grid TableGrid = new Grid();
            private bool addTitleRow = false;
            private readonly double minColumnWidth = 120;
            private bool dataColumnsAdded = false;
            private readonly List<Label> titleColumns = new List<Label>();
            private readonly List<TextBlock> cellColumns = new List<TextBlock>();
            private readonly List<Border> columnBorders = new List<Border>();

            public const double DEFAULT_MIN_COLUMN_WIDTH = 120;

            private const string RUN_DIVIDER = @"\";

            /// <summary>
            /// A table ends at a line that is exactly "||" once trailing whitespace is removed.
            /// </summary>
            public static bool IsEndTable( string line ) => line.TrimEnd() == "||";

            public static bool IsBeginTable( string line ) => BeginTableRegex.IsMatch( line.TrimEnd() );

            /// <summary>
            /// Callers must pass a line that IsBeginTable accepted, because without a match the
            /// NUM_COLUMNS group is empty and Convert.ToInt32 throws. The flags are letters in the
            /// TBG group, so "TG" gives a title row and grid lines but no borders.
            /// </summary>
            private static void ParseHeaderLine( string line,
                                                 out int numColumns,
                                                 out double minColumnWidth, out bool addTitleRow, out bool drawBorders, out bool showGridLines )
            {
                var m = BeginTableRegex.Match( line );
                var g = m.Groups;

                numColumns   = Convert.ToInt32( g["NUM_COLUMNS"].Value );
                addTitleRow  = g["TBG"].Value.Contains( 'T' );
                drawBorders  = g["TBG"].Value.Contains( 'B' );
                showGridLines= g["TBG"].Value.Contains( 'G' );
                var minWidth = g["MIN_COLUMN_WIDTH"].Value;
                // A missing or non-numeric width falls back to DEFAULT_MIN_COLUMN_WIDTH.
                if ( ! string.IsNullOrEmpty( minWidth ) && int.TryParse( minWidth, out int w ) )
                {
                    minColumnWidth = w;
                }
                else                
                {
                    minColumnWidth = DEFAULT_MIN_COLUMN_WIDTH;
                }
            }



            public const char XtHistogramSeparator = '|';
            public const char VxHistogramSeparator = ':';

            /// <summary>
            /// Flattens text for saving. The title is always the first output line. Lines outside
            /// tables are trimmed and copied, and a begin-table header is consumed only to set the
            /// width and flag. Each table row is padded into fixed-width columns, and the closing
            /// "||" becomes 64 '=' characters.
            /// </summary>
            public static string WriteForFile( string data, string title )
            {
                bool isTable = false;
                bool isSteppedTable = false;
                List<string> result = new List<string>();
                string TABLE_BORDER = new string( '=', 64 );
                string RUN_BORDER = new string( '-', 64 );
                result.Add( title );
                double minColumnWidth = 120;
                bool wasRuns = false;
                
                foreach ( var line in data.Split( Environment.NewLine, StringSplitOptions.None ) )
                {
                    // Every line is trimmed before any test, so indentation cannot hide a table
                    // marker.
                    var l = line.Trim();

                    if ( isTable )
                    {
                        if ( IsEndTable( l ) )
                        {
                            isTable = false;
                            isSteppedTable = false;
                            wasRuns = false;
                            result.Add( TABLE_BORDER );
                        }
                        else if ( isSteppedTable )
                        {
                            // The row after a header with the T flag is written once and then sets
                            // wasRuns, so the next ordinary row is preceded by a dashed divider.
                            result.Add( LineModifier( l, minColumnWidth ) );
                            isSteppedTable = false;
                            wasRuns = true;
                        }
                        else if ( IsBeginTable( l ) )
                        {
                            // A header inside a table starts a new run: its width replaces the
                            // current one, and its T flag, passed out as addTitleRow, sets
                            // isSteppedTable.
                            ParseHeaderLine( l, out var _, out minColumnWidth, out isSteppedTable, out _, out _ );
                        }
                        else
                        {
                            // The dashed divider goes before the first following row that doesn't
                            // start with "Update"; rows that do start with it are written without
                            // a divider and leave wasRuns set.
                            if ( wasRuns && ! l.StartsWith( "Update" ) )
                            {
                                result.Add( RUN_BORDER );
                                wasRuns = false;
                            }

                            result.Add( LineModifier( l, minColumnWidth ) );
                        }
                    }
                    else if ( IsBeginTable( l ) )
                    {
                        // For an opening header, only the width and the T flag are kept; the
                        // header line itself is not written.
                        ParseHeaderLine( l, out _, out minColumnWidth, out isSteppedTable, out _, out _ );                        
                        isTable = true;
                    }
                    else
                    {
                        result.Add( l );
                    }
                }

                return string.Join( Environment.NewLine, result );
                
                // Splits on '|' when Interface.IsLinux is true, otherwise on ':', and drops empty
                // pieces. Each piece is trimmed and written after one space, padded to
                // minColumnWidth / 120 * 30 characters: width 120 pads to 30, 240 to 60 and 100 to
                // 25. "|a|b|" becomes " a" and " b", each padded.
                string LineModifier( string line, double minColumnWidth )
                {
                    // For windows version, fill the table with the expected number of spaces
                    string[] columns = line.Split( new char[] { Interface.IsLinux ? XtHistogramSeparator : VxHistogramSeparator },
                                                   StringSplitOptions.RemoveEmptyEntries );
                    StringBuilder sb = new StringBuilder();
                    for ( int c = 0; c < columns.Length; c++ )
                    {
                        sb.Append( $" {columns[c].Trim().PadRight( (int)( minColumnWidth / DescriptionTable.DEFAULT_MIN_COLUMN_WIDTH * 30 ) ) }" );
                    }
                    return sb.ToString();
                };
            }

            /// <summary>
            /// Builds the grid skeleton from a header line. The controls it creates are given their
            /// row and column positions and stored in the per-column lists.
            /// </summary>
            public DescriptionTable( string formatString )
            {
                ParseHeaderLine( formatString, out numColumns, out minColumnWidth, out addTitleRow, out drawBorders, out showGridLines );

                TableGrid.Children.Clear();

                // Add two rows to the new grid:
                TableGrid.RowDefinitions.Add( new RowDefinition( GridLength.Auto ) );
                TableGrid.RowDefinitions.Add( new RowDefinition( GridLength.Auto ) );
                // Grid lines follow the G flag directly.
                TableGrid.ShowGridLines = showGridLines;

                // Add columns to the new grid
                for ( int c = 0; c < numColumns; c++ )
                {
                    TableGrid.ColumnDefinitions.Add( new ColumnDefinition( GridLength.Auto ) );

                    // Only edit the title if one was supplied
                    if ( addTitleRow )
                    {
                        // Title labels exist only with the T flag; they sit in row 0 and are bold,
                        // with the table's minimum width.
                        var title = new Label
                        {
                            MinWidth = minColumnWidth
                        };
                        Grid.SetRow( title, 0 );
                        Grid.SetColumn( title, c );
                        titleColumns.Add( title );
                        title.FontWeight = FontWeight.Bold;
                    }

                    // Every column gets a cell TextBlock in row 1, so cellColumns always holds
                    // numColumns entries, while titleColumns is filled only when titles exist.
                    var cell = new TextBlock
                    {
                        Margin = TB_SPACING,
                        MinWidth = minColumnWidth
                    };
                    Grid.SetRow( cell, 1 );
                    Grid.SetColumn( cell, c );
                    cellColumns.Add( cell );

                    // With the B flag, each column also gets a Border that shares row 1 with its
                    // cell.
                    if ( drawBorders )
                    {
                        var border = new Border
                        {
                            BorderBrush = borderColor,
                            BorderThickness = borderThickness
                        };
                        Grid.SetRow( border, 1 );
                        Grid.SetColumn( border, c );
                        columnBorders.Add( border );
                    }
                }
            }
        } // Class DescriptionTable
    }//class Window1
}//namespace
