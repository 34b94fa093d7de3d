/*
 * Builds and drives a window that shows the modules of one chassis as a row of slot panels. There
 * is one window per chassis, and every open window is kept in the shared static Instances list,
 * guarded by _instancesMutex. The constructor lays out up to sixteen slot panels from
 * Interface.ModuleTypes, colours them by state, sizes the window and, on the first request, opens
 * explorers for the other chassis that have modules. Pointer and menu handlers select panels,
 * enable menu items through MenuEnablementForSlot and ask Interface.Control for module
 * descriptions. The description text in _moduleDescriptionAsText can then be copied or written to
 * a file. Tab changes go through ChangeChassis, and AdministrativeScope stops the tab handler from
 * reacting to its own selections.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Data;
using DynamicData;
using SecureShell;

namespace BelroVia.Views
{
    // Modal window to show Quantum modules in a chassis as well as the I/O modules
    // in a Spectrum I/O chassis.  Actions AND acess to module information are context
    // sensitive.
    public partial class ModuleExplorer : Window
    {
        /// <summary>
        /// requestedChassis becomes Chassis and picks the matching tab. initialRequest lets this
        /// explorer open explorers for every other chassis index above zero that has modules. Those
        /// are created with initialRequest false, so their constructors do not open more explorers.
        /// </summary>
        public ModuleExplorer(int requestedChassis, bool initialRequest)
        {
            InitializeComponent(true, true);

            // Registration in Instances is tried under the shared mutex with a one-second wait; on
            // timeout the window is added anyway, so the list ends up holding this explorer in
            // both branches.
            if (_instancesMutex.WaitOne(1000))
            {
                try { Instances.Add(this); }
                finally { _instancesMutex.ReleaseMutex(); }
            }
            else
            {
                Instances.Add(this);
            }

            // Colours are copied from the main window so the explorer matches its theme.
            Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            Tabs.Background = ZalvaniaManager.MainWindow.BackgroundBrush;

            _performingServicePack = false;
            _chassis = requestedChassis;

            // Without a connected control the name falls back to a placeholder of question marks.
            _controlName = Interface.Control != null ? Interface.Control.ControlName : "???";

            // Closing the window routes to OnClose.
            Closed += (a, b) => { OnClose(); };

            // App Key event handling
            AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);

            // Pointer movement is handed to the main window through OnPointerMoved.
            PointerMoved += OnPointerMoved;

            // Slots beyond this count are hidden below; with slotCount 10, panels 11 through 16
            // are built but hidden and never enter _modulePanels.
            uint slotCount = Interface.SlotCountForChassis(Chassis); // slot count includes slot one.

            // The markup holds sixteen numbered sets of controls (SlotLabelN, TopSlotLabelN,
            // ModuleNPanel, ModuleNLabel), and each set is found by the loop number and wrapped in
            // a ModulePanel.
            for (int i = 1; i <= 16; i++)
            {
                TextBlock label = this.FindControl<TextBlock>($"SlotLabel{i}");
                TextBlock topLabel = this.FindControl<TextBlock>($"TopSlotLabel{i}");
                Label panel = this.FindControl<Label>($"Module{i}Panel");
                Label moduleLabel = this.FindControl<Label>($"Module{i}Label");
                ModulePanel slotPanel = new ModulePanel(this, Chassis, i, panel, moduleLabel, label, topLabel);

                // Only slots within the count join _modulePanels, in slot order, so a panel's list
                // position is its slot number minus one, which MenuItemToModulePanel relies on.
                if (i <= slotCount)
                {
                    _modulePanels.Add(slotPanel);
                    slotPanel.Background = DefaultModuleBackground;
                    slotPanel.Foreground = DefaultModuleForeground;
                    slotPanel.BorderBrush = DefaultModuleBorderBrush;
                }
                else
                {
                    slotPanel.Hide();
                    continue;
                }

                // Reached only for slots within the count, so the top label is shown and coloured
                // here.
                topLabel.IsVisible = (i <= slotCount);

                if (topLabel.IsVisible)
                {
                    topLabel.Background = DefaultModuleBackground;
                    topLabel.Foreground = DefaultModuleForeground;
                }

                label.Background = DefaultModuleBackground;
                label.Foreground = DefaultModuleForeground;
            }

            // moduleClass is shared by every run of the lambda below and is overwritten for each
            // occupied slot before it is read.
            int moduleClass = 0;
            _modulePanels.ForEach(modulePanel =>
            {
                // A slot is occupied when ModuleTypes holds its Position key; a null ModuleTypes
                // makes every slot empty.
                if (Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey(modulePanel.Position))
                {
                    modulePanel.SetDefaultColors();

                    modulePanel.ModuleName = Interface_.ModuleName(Interface.ModuleTypes[modulePanel.Position]);
                    moduleClass = Interface_.ModuleClass((Interface.ModuleTypes[modulePanel.Position]));

                    // UpdateRequired takes precedence: a slot that reports both states is shown as
                    // UPDATE_REQUIRED.
                    if (UpdateAvailable(modulePanel.Position) || UpdateRequired(modulePanel.Position))
                    {
                        if (UpdateRequired(modulePanel.Position))
                        {
                            modulePanel.ModuleState = MODULE_STATES.UPDATE_REQUIRED;
                        } else
                        {
                            modulePanel.ModuleState = MODULE_STATES.UPDATE_AVAILABLE;
                        }

                        // On Linux the label edge is realigned for slots that carry an update
                        // state.
                        if (Interface.IsLinux)
                        {
                            modulePanel.AlignLabelEdge();
                        }
                    }

                    EnableModuleContextMenuItems(true, modulePanel);

                    // Module classes 5 and 21 turn the slot into a PS slot wherever it sits in the
                    // chassis.
                    if (moduleClass == 5 || moduleClass == 21)
                    {
                        modulePanel.MakePS_Slot();
                    }
                }
                else
                {
                    // An empty slot at Index 0 is still made a PS slot and is then drawn with
                    // empty colours, no border and no menus.
                    if (modulePanel.Index == 0)
                    {
                        modulePanel.MakePS_Slot();
                    }

                    modulePanel.ModuleState = MODULE_STATES.EMPTY;

                    modulePanel.ModuleName = "";
                    modulePanel.Background = EmptyBrush;
                    modulePanel.Foreground = EmptyForeground;
                    modulePanel.BorderBrush = EmptyBrush;
                    modulePanel.BorderThickness = NO_BORDER;

                    modulePanel.HideMenus();
                }
            });

            // Width is the slot widths plus extra width for double-wide modules plus a 19-pixel
            // margin; ten slots with no double-wide modules give 10 × DEFAULT_SLOT_WIDTH + 19.
            Width = (DEFAULT_SLOT_WIDTH * slotCount) + (DEFAULT_MODULE_WIDTH * NumDoubleWideSlots) + 20 - 1;

            // this window title
            if (Interface.ModuleTypes?.Count == 0)
            {
                // Reached only when ModuleTypes is non-null and empty, because a null one makes
                // the ?. comparison false and the else branch shows NO_MODULE_SELECTED. The
                // message goes to the title and also, as an error, to the main window's tab
                // messages.
                string noModuleTypesMsg = "No module types were reported!  This might indicate that the connected cpu is a backup or a gateway unit.";
                ModuleTitle.Text = noModuleTypesMsg;
                ZalvaniaManager.MainWindow.AddTabWindowMessage(noModuleTypesMsg + Environment.NewLine, ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                                                  ZalvaniaManager.MainWindow.TargetWindow.Both, ZalvaniaManager.MainWindow.TextColorType.Error, true);
            }
            else
            {
                ModuleTitle.Text = NO_MODULE_SELECTED;
            }

            ModuleTitle.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            ModuleTitle.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            ModuleTitle.FontWeight = FontWeight.Bold;

            // Tabs appear only when a neighbouring chassis exists: the explorer is for a chassis
            // above zero, or the next chassis index has modules.
            if (HasNextChassis || HasPrevChassis)
            {
                if (!Tabs.IsVisible)
                {
                    Tabs.IsVisible = true;

                    // Each chassis index from 0 up to the largest one found in ModuleTypes that
                    // has modules gets its tab shown, named ChassisN with N one above the index.
                    // Indices without modules keep their tab hidden.
                    for (int chassisIndex = 0; chassisIndex <= MaxChassisIndex(); chassisIndex++)
                    {
                        if (HasChassis(chassisIndex))
                        {
                            TabItem? tabItem = Tabs.FindControl<TabItem>($"Chassis{chassisIndex + 1}Tab");
                            if (!(tabItem is null))
                            {
                                tabItem.IsVisible = true;
                            }

                            // Only the first explorer opens the others: opening chassis 0 with
                            // modules in chassis 0, 1 and 2 creates explorers for 1 and 2 here.
                            if (initialRequest && chassisIndex > 0)
                            {
                                AddModuleExplorer(chassisIndex);
                            }
                        }
                    }

                    // Later tab selection changes are handled by OpenedTab.
                    Tabs.AddHandler(SelectingItemsControl.SelectionChangedEvent, OpenedTab);
                }
            }

            // The scope marks this selection as programmatic, so OpenedTab, which checks
            // AdministrativeScope.Active, ignores it instead of switching chassis.
            using (new AdministrativeScope())
            { 
                this.Tabs.SelectedIndex = requestedChassis;
            }

            // Every state change of this window runs WindowStateChanged, which may minimize the
            // owner.
            this.GetObservable(WindowStateProperty).Subscribe(WindowStateChanged);

            if (HasPrevChassis || HasNextChassis)
            {
                // The title gains the chassis name only when tabs are in use.
                Title = $"Module explorer ({ChassisName()})";
            }

            InstallServicePackMenuItem.Header = ZalvaniaManager.MainWindow.ServicePackMenuItemHeader(Interface.IsLinux);

            // The one-shot timers fire after 400 ms and 600 ms on thread-pool threads. The width
            // timer activates the window, which records its width, before the position timer reads
            // the widths to place it.
            if (Instances.Count > 0)
            {
                System.Timers.Timer windowWidthTimer = new System.Timers.Timer(400) { AutoReset = false };
                windowWidthTimer.Elapsed += EstablishWindowWidth;
                windowWidthTimer.Start();

                System.Timers.Timer windowPositionTimer = new System.Timers.Timer(600) { AutoReset = false };
                // Position work goes back through Invoke and is skipped once the window is no
                // longer visible.
                windowPositionTimer.Elapsed += (source, args) => Invoke(() => { if (IsVisible) EstablishWindowPosition(source, args); });
                windowPositionTimer.Start();
            }

            // The update-all item is shown only on Linux. The update-selected item starts disabled
            // until UpdateSelectedMenuItems finds a selected module with an update.
            UpdateAllModulesMenuItem.IsVisible = Interface.IsLinux;
            UpdateAllModulesMenuItem.IsEnabled = Interface.IsLinux && AnyModuleUpdatesAvailable() && !IsUpdatingModules;
            UpdateSelectedModulesMenuItem!.IsEnabled = false;
        }

        /// <summary>
        /// Hands pointer moves to the main window's shared handler.
        /// </summary>
        public void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);
        }

        // We want all the module explorer windows to take focus as if they were part of a dialog ring
        private void WindowStateChanged(WindowState state)
        {
            // Waits at most 100 ms for the mutex and does nothing on timeout. The owner is
            // minimized only when all explorers, this one included, are minimized.
            if (_instancesMutex.WaitOne(100))
            {
                if (Instances.All(explorer => explorer.WindowState == WindowState.Minimized) && Owner is Window owningWindow)
                {
                    owningWindow.WindowState = WindowState.Minimized;
                }

                _instancesMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Falls back to DEFAULT_EXPLORER_WIDTH until ActivateWindow has recorded a positive Width.
        /// </summary>
        public int WindowWidth { get => _discoveredWindowWidth > 0 ? _discoveredWindowWidth : DEFAULT_EXPLORER_WIDTH; }

        /// <summary>
        /// Timer callback; activation records the width that the positioning of other explorers
        /// later reads.
        /// </summary>
        private void EstablishWindowWidth(object? source, System.Timers.ElapsedEventArgs args)
        {
            ActivateWindow();
        }

        /// <summary>
        /// Chassis 0 stays where it is. A later chassis is moved to the right edge of an explorer
        /// with a lower chassis number; the last such explorer in Instances wins. If that would run
        /// past ScreenWidth, the window is cascaded instead by 16 pixels per chassis, which moves
        /// chassis 2 by 32 pixels right and down.
        /// </summary>
        private void EstablishWindowPosition(object? source, System.Timers.ElapsedEventArgs args)
        {
            if (Chassis > 0)
            {
                int leftBound = Position.X;

                foreach (ModuleExplorer explorer in Instances)
                {
                    // The explorers are introduced in chassis order
                    if (explorer.Chassis < Chassis)
                    {
                        // leftBound becomes that explorer's right edge: an explorer at X 100 that
                        // is 600 wide puts this one at 700.
                        leftBound = explorer.Position.X + explorer.WindowWidth;
                    }
                }

                if (leftBound + WindowWidth < ScreenWidth)
                {
                    Invoke(() => Position = new Avalonia.PixelPoint(leftBound, Position.Y));
                }
                else
                {
                    Invoke(() => Position = new Avalonia.PixelPoint(Position.X + (16 * Chassis), Position.Y + (16 * Chassis)));
                }
            }
        }

        //
        // process chassis explorer tab selection 
        private void OpenedTab(object? sender, RoutedEventArgs e)
        {
            // Programmatic selections made inside an AdministrativeScope are ignored here, so
            // resetting the index below does not loop.
            if (!AdministrativeScope.Active)
            {
                // The click opens or activates the explorer for the chosen chassis, and then this
                // window's own tab is reset to its own chassis, so each explorer keeps its own
                // chassis selected.
                ChangeChassis(this.Tabs.SelectedIndex);

                using (new AdministrativeScope())
                {
                    this.Tabs.SelectedIndex = Chassis;
                }
            }
        }

        /// <summary>
        /// A chassis exists when any ModuleTypes key maps to it through Interface_.ChassisIndex.
        /// </summary>
        private static bool HasChassis(int chassisIndex) => Interface.ModuleTypes != null && Interface.ModuleTypes.Keys.Any(k => Interface_.ChassisIndex(k) == chassisIndex);

        /// <summary>
        /// Returns 0 when ModuleTypes is null or empty, so the tab loop then checks only chassis 0.
        /// </summary>
        private static int MaxChassisIndex()
        {
            if (Interface.ModuleTypes != null)
            {
                var chassisIndices = Interface.ModuleTypes.Keys.Select(k => Interface_.ChassisIndex(k));
                if (chassisIndices.Any())
                {
                    return chassisIndices.Max();
                }
            }

            return 0;
        }

        private bool HasPrevChassis => Chassis > 0;
        /// <summary>
        /// Only the very next index is checked, so chassis 0 with chassis 1 empty and chassis 2
        /// present gets no tabs.
        /// </summary>
        private bool HasNextChassis => HasChassis(Chassis + 1);

        private void ActivateWindow()
        {
            // Runs through the main window's DoInvoke, so the timer callbacks can call it from
            // other threads.
            ZalvaniaManager.MainWindow.DoInvoke(() =>
            {
                // A minimized window is restored before it is brought forward.
                WindowState = WindowState.Normal;

                if (OperatingSystem.IsLinux())
                {
                    Topmost = true; // Topmost = false technique necessary for Linux.  Dunno why...
                    Activate();
                    Topmost = false;
                }
                else
                {
                    Activate();
                }

                // Width is read after activation; a non-positive or failing read leaves the
                // earlier value, and WindowWidth then keeps its default.
                try
                {
                    if (Width > 0)
                    {
                        _discoveredWindowWidth = (int)Width;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// The new explorer is built with initialRequest false, shown over the main window's parent
        /// and brought forward.
        /// </summary>
        private static void AddModuleExplorer(int chassis)
        {
            ModuleExplorer newExplorer = new(chassis, false);
            Show(ZalvaniaManager.MainWindow.ParentWindow, newExplorer);
            newExplorer.ActivateWindow();
        }

        /// <summary>
        /// Switches only to a chassis whose slot 0 is a key in ModuleTypes, and only while a
        /// control is connected. An open explorer for that chassis is reused; otherwise a new one
        /// is created.
        /// </summary>
        private static void ChangeChassis(int newChassisIndex)
        {
            if (Interface.Control != null && Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey(new Tuple<int, int>(newChassisIndex, 0)))
            {
                ModuleExplorer? explorer = GetExplorerWindow(newChassisIndex);
                
                if (explorer != null)
                {
                    explorer.ActivateWindow();
                }
                else
                {
                    AddModuleExplorer(newChassisIndex);
                }
            }
        }

        /// <summary>
        /// Only Control alone or Shift alone counts; Control+Shift and other combinations act as a
        /// plain click.
        /// </summary>
        private static bool IsGroupSelectionEvent(PointerPressedEventArgs e)
        {
            return e.KeyModifiers == KeyModifiers.Control || 
                   e.KeyModifiers == KeyModifiers.Shift;
        }

        /// <summary>
        /// A click on an occupied panel selects it. With Control or Shift on Linux, while a module
        /// is already selected, the click adds to a group instead. A click on an empty slot clears
        /// the selection unless it is a group click on a system that is not VxWorks.
        /// </summary>
        private void ModulePanel_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Label? moduleLabel = sender as Label;
            if (moduleLabel != null && moduleLabel.Name != null)
            {
                // The panel is found from the digits in the label's name.
                ModulePanel? selectedModulePanel = ModulePanelFromComponentName(moduleLabel.Name);
                
                if (selectedModulePanel != null && ! selectedModulePanel.Empty)
                {
                    // Individual module selection, or a re-selection of a module during
                    // a group selection...
                    if (SelectedModulePanel == null || Interface.IsVxWorks ||
                        !IsGroupSelectionEvent(e))
                    {
                        // A plain click drops any group selection, retitles the window and
                        // requests the description.
                        SelectModule(selectedModulePanel.Index, unselectGroupSelectionItems: true);
                        ModuleTitle.Text = CurrentModuleTitle(selectedModulePanel.Index);
                        OnShowModuleDescription(sender, e);
                    }
                    // Group selection...
                    else if (Interface.IsLinux)
                    {
                        // Shift or Control on an unselected panel adds it, Control on a
                        // group-selected panel removes it, and Shift on a group-selected panel
                        // changes nothing.
                        if (!selectedModulePanel.GroupSelected)
                        {
                            selectedModulePanel.GroupSelected = true;
                        }
                        else if (e.KeyModifiers == KeyModifiers.Control)
                        {
                            // unselect a previously selected item when control is pressed during
                            // its label click
                            selectedModulePanel.GroupSelected = false;
                            selectedModulePanel.Selected = false;
                        }
                    }

                    // "Enable" or "Disable" module-specific menu items based on the selected module
                    EnableModuleMainMenuItems(selectedModulePanel.Index, out bool _);
                }
                else if (Interface.IsVxWorks || !IsGroupSelectionEvent(e))
                {
                    // On systems that are not VxWorks, a group click on an empty slot leaves the
                    // current selection as it is.
                    UnselectAllModules();
                }
            }
        }

        /// <summary>
        /// Hovering over an occupied panel thickens its border, and PointerExited restores
        /// NORMAL_BORDER; empty panels keep the NO_BORDER set in the constructor.
        /// </summary>
        private void ModulePanel_PointerEntered(object? sender, PointerEventArgs e)
        {
            Label? moduleLabel = sender as Label;

            if (moduleLabel != null && moduleLabel.Name != null)
            {
                ModulePanel? modulePanel = ModulePanelFromComponentName(moduleLabel.Name);

                if (modulePanel != null && ! modulePanel.Empty)
                {
                    modulePanel.BorderThickness = HIGHLIGHT_BORDER;
                }
            }
        }

        private void ModulePanel_PointerExited(object? sender, PointerEventArgs e)
        {
            Label? label = sender as Label;
            if (label != null && label.Name != null)
            {
                ModulePanel? modulePanel = ModulePanelFromComponentName(label.Name);

                if (modulePanel != null && !modulePanel.Empty)
                {
                    modulePanel.BorderThickness = NORMAL_BORDER;
                }
            }
        }

        /// <summary>
        /// Used by the titled Show overload before display.
        /// </summary>
        private void PrepareDialog(string title)
        {
            Title = title;
            Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
        }

        //
        // Modal show method.  No wait.
        public static Task<ZalvaniaManager.MessageBox.MessageBoxResult> Show(Window parent, ModuleExplorer dialog)
        {
            // ShowDialog's task is not awaited, so the call returns at once. The task returned is
            // the one from tcs, which this method does not complete.
            var tcs = new TaskCompletionSource<ZalvaniaManager.MessageBox.MessageBoxResult>();

            // With a parent the explorer is shown modally over it; without one it is shown as an
            // ordinary window.
            if (parent != null)
            {
                dialog.ShowDialog(parent);
            }
            else
            {
                dialog.Show();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Same as the overload above, after setting the title and foreground.
        /// </summary>
        public static Task<ZalvaniaManager.MessageBox.MessageBoxResult> Show(Window parent, ModuleExplorer dialog, string title)
        {
            dialog.PrepareDialog(title);

            var tcs = new TaskCompletionSource<ZalvaniaManager.MessageBox.MessageBoxResult>();

            if (parent != null)
            {
                dialog.ShowDialog(parent);
            }
            else
            {
                dialog.Show();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Takes the first run of digits that follows a run of non-digits, so Slot7_Details gives 7
        /// and UpdateModule12 gives 12. When nothing matches, the empty group value makes
        /// Convert.ToInt32 throw and the catch returns 0; a parsed 0 also returns 0.
        /// </summary>
        private static int SlotIDFromComponentName(string componentName)
        {
            try
            {
                Regex id_regx = new System.Text.RegularExpressions.Regex(@"[^\d]+(?<number>\d+).*");
                GroupCollection groups = id_regx.Match(componentName).Groups;

                int slotID = Convert.ToInt32(groups["number"].Value);
                if (slotID > 0)
                {
                    return slotID;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Uses the slot number from the item's name, minus one, as the list index, so
        /// Slot3_Description maps to _modulePanels[2]. A name without a slot number, or an index
        /// that throws, falls back to the selected panel, which may be null.
        /// </summary>
        private ModulePanel? MenuItemToModulePanel(MenuItem menuItem)
        {
            try
            {
                int selectedSlotIndex = SlotIDFromComponentName(menuItem.Name);
                if (selectedSlotIndex > 0)
                {
                    return _modulePanels[selectedSlotIndex - 1];
                }
            }
            catch { }

            return SelectedModulePanel;
        }

        /// <summary>
        /// An update counts as available only when ModuleUpdates holds a value of at least 2 for
        /// the chassis and slot pair.
        /// </summary>
        private static bool XTModuleUpdateAvailable(int chassis, int slot)
        {
            var modulePosition = new Tuple<int, int>(chassis, slot);
            return Interface.ModuleUpdates != null && Interface.ModuleUpdates.ContainsKey(modulePosition) && Interface.ModuleUpdates[modulePosition] >= 2;
        }

        private bool XTModuleUpdateAvailable(int slot) => XTModuleUpdateAvailable(Chassis, slot);

        /// <summary>
        /// Both outputs start false. A description needs a known module type at this chassis and
        /// slot, and details also need module class 2, 3, 4 or 20. A negative slot leaves both
        /// false.
        /// </summary>
        private void MenuEnablementForSlot(int slot, out bool enableDescription, out bool enableDetails)
        {
            enableDescription = false;
            enableDetails = false;
            var key = new Tuple<int, int>(Chassis, slot);

            if (slot >= 0)
            {
                // is there a module type to show?
                if (Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey(key))
                {
                    enableDescription = true;

                    var moduleClass = Interface_.ModuleClass(Interface.ModuleTypes[key]);
                    switch (moduleClass)
                    {
                        case 2:
                        case 3:
                        case 4:
                        case 20:
                            enableDetails = true;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A module counts only if it has an update available and is selected or group selected.
        /// </summary>
        public bool UpdatableModuleSelected() => _modulePanels.Any(m => m.UpdateAvailable && (m.GroupSelected || m.Selected));

        /// <summary>
        /// Waits on the shared mutex without a timeout, so it blocks while another thread holds the
        /// mutex, and then checks every explorer.
        /// </summary>
        public static bool AnyUpdatableModuleSelected()
        {
            bool result;

            if (_instancesMutex.WaitOne())
            {
                try { result = Instances.Any(explorer => explorer.UpdatableModuleSelected()); }
                finally { _instancesMutex.ReleaseMutex(); }
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// One enablement is computed across all explorers and applied to each, so an updatable
        /// selection in any chassis enables the item everywhere. AnyUpdatableModuleSelected takes
        /// and releases the mutex before this method takes it again.
        /// </summary>
        public static void UpdateSelectedMenuItems()
        {
            bool enableSelectedUpdateButton = AnyUpdatableModuleSelected() && !IsUpdatingModules;

            if (_instancesMutex.WaitOne())
            {
                foreach (ModuleExplorer explorer in Instances)
                {
                    explorer.UpdateSelectedModulesMenuItem.IsEnabled = enableSelectedUpdateButton;
                }

                _instancesMutex.ReleaseMutex();
            }
        }

        //
        // "Enable" or "Disable" module-specific menu items based on the slot number of the module
        // under consideration...
        private void EnableModuleMainMenuItems(int slot, out bool enableDetails)
        {
            // Show the DESC menu item if there is a module or the PS/CPU?
            MenuEnablementForSlot(slot, out bool ShowDescription, out enableDetails);
            ModuleDescriptionMenuItem.IsEnabled = ShowDescription;
            ModuleDetailsMenuItem.IsEnabled = enableDetails;
            // Update-all is refreshed too and stays off outside Linux or while modules are
            // updating.
            UpdateAllModulesMenuItem.IsEnabled = Interface.IsLinux && AnyModuleUpdatesAvailable() && !IsUpdatingModules;
        }

        //
        // "Enable" or "Disable" a single module's "UPD" and "DESC*" context menu items based
        // on the slot number of the module...
        //
        private void EnableModuleContextMenuItems(bool enable, ModuleExplorer.ModulePanel module)
        {
            // Context items are named with the one-based slot, so Index 0 maps to
            // Slot1_Description, Slot1_Details and UpdateModule1; items that are not found are
            // skipped.
            if (module.Index >= 0)
            {
                // Show desc/details?
                MenuEnablementForSlot(module.Index, out bool enableDescription, out bool enableDetails);

                int slot = module.Index + 1;
                MenuItem? contextMenuItem = this.FindControl<MenuItem>($"Slot{slot}_Description");
                if (contextMenuItem != null)
                {
                    // Passing enable false turns off all three items whatever the module allows.
                    contextMenuItem.IsEnabled = enable && enableDescription;
                }

                contextMenuItem = this.FindControl<MenuItem>($"Slot{slot}_Details");
                if (contextMenuItem != null)
                {
                    contextMenuItem.IsEnabled = enable && enableDetails;
                }

                contextMenuItem = this.FindControl<MenuItem>($"UpdateModule{slot}");
                if (contextMenuItem != null)
                {
                    contextMenuItem.IsEnabled = enable && module.UpdateAvailable && !IsUpdatingModules;
                }
            }
        }

        /// <summary>
        /// Copies the last received description text, and does nothing when there is no clipboard
        /// or no text. The copy is started and not awaited.
        /// </summary>
        public void OnCopyModuleInformation(object sender, RoutedEventArgs e)
        {
            if (Clipboard != null && !string.IsNullOrEmpty(_moduleDescriptionAsText))
            {
                Clipboard.SetTextAsync(_moduleDescriptionAsText);
            }
        }

        /// <summary>
        /// The work runs inside the main window's DoInvoke, and result turns true only when a file
        /// was written. The file goes into the control's system logs folder, with a base name of
        /// SlotLabel--ModuleName passed through PathFriendly, plus _details when detailed text is
        /// held.
        /// </summary>
        private bool WriteSelectedModuleInformationToFile()
        {
            bool result = false;

            ZalvaniaManager.MainWindow.DoInvoke(() =>
            {
                ModulePanel? selectedModulePanel = SelectedModulePanel;
                if (selectedModulePanel != null && Interface.Control != null && selectedModulePanel.SlotLabel != null && ! string.IsNullOrEmpty(_moduleDescriptionAsText))
                {
                    string fileName = selectedModulePanel.SlotLabel + "--" + selectedModulePanel.ModuleName;
                    string abPath = SecureShell.Utility.CombinePath(Interface.Control.SystemLogsFolderForControl,
                                                                     ZalvaniaManager.MainWindow.PathFriendly(fileName) + (_showingModuleDetails ? "_details" : "") + ".txt");

                    // File.WriteAllText replaces any earlier file of the same name.
                    File.WriteAllText(abPath, _moduleDescriptionAsText);

                    // Clears the pending request that OnWriteModuleInformationToFile sets when no
                    // text was held yet.
                    _writeToFileRequested = false;

                    _ = ZalvaniaManager.MessageBox.Show(this, $"The description of the {selectedModulePanel.ModuleName} module in slot {selectedModulePanel.SlotLabel} was written to the following file:{Environment.NewLine}" + abPath, "Write module description to file",
                                            ZalvaniaManager.MessageBox.MessageBoxButtons.Ok, ZalvaniaManager.MessageBox.MessageBoxIcons.Info);

                    result = true;
                }
            });

            return result;
        }

        //
        // When user choses context or main menu item from ModuleExplorer window
        // to write module info. out to a file.
        //
        public void OnWriteModuleInformationToFile(object sender, RoutedEventArgs e)
        {
            // From a slot's context menu, that slot's panel is selected first. If no description
            // text is held, _writeToFileRequested is set, a description is requested instead and
            // the method returns without writing.
            MenuItem? contextMenuItem = sender as MenuItem;

            if (contextMenuItem != null)
            {
                ModulePanel? selectedMenuItem = MenuItemToModulePanel(contextMenuItem);
                if (selectedMenuItem != null)
                {
                    // "Select" module when cotext menu pops up...
                    if (selectedMenuItem != SelectedModulePanel)
                    {
                        selectedMenuItem.Selected = true;
                        // Switching modules throws away the text, so an earlier module's
                        // description is not written under this module's name.
                        _moduleDescriptionAsText = "";
                    }

                    if (string.IsNullOrEmpty(_moduleDescriptionAsText))
                    {
                        _writeToFileRequested = true;
                        OnShowModuleDescription(sender, e);
                        return;
                    }
                }
            }

            // Use from the main menu, or a slot whose text is already held, writes straight away.
            WriteSelectedModuleInformationToFile();
        }
        
        /// <summary>
        /// Does nothing without a connected control.
        /// </summary>
        public void InstallServicepackCommand(object? sender, RoutedEventArgs e)
        {
            if (Interface.Control != null)
                ZalvaniaManager.MainWindow.MainWindowInstallServicePack(Interface.Control);
        }

        public void OnShowModuleDescription(object sender, RoutedEventArgs e) => DoShowModuleInformation(sender, e, details: false);

        public void OnShowModuleDetails(object sender, RoutedEventArgs e) => DoShowModuleInformation(sender, e, details: true);

        /// <summary>
        /// The target panel comes from a clicked label (only when it differs from the selection),
        /// from a menu item's slot name, or else from the current selection; the method returns if
        /// there is none or its Label is empty. Details fall back to a plain description when an
        /// application is active or the module class does not allow them. The slot is then
        /// selected, keeping group selections, and the text is requested.
        /// </summary>
        private void DoShowModuleInformation(object sender, RoutedEventArgs a, bool details)
        {
            _showingModuleDetails = details;
            ModulePanel? p = null;

            Label? panel = sender as Label;
            if (panel != null)
            {
                if (SelectedModulePanel == null || SelectedModulePanel.TheModule != panel)
                {
                    p = _modulePanels.Find(p => p.TheModule == panel);
                }
            }
            else
            {
                MenuItem? item = sender as MenuItem;
                if (item != null)
                {
                    p = MenuItemToModulePanel(item);
                }
            }

            if (p == null)
            {
                if (SelectedModulePanel != null)
                {
                    p = SelectedModulePanel;
                }
            }

            if (p == null || p.Label == "")
            {
                return;
            }

            // The user is told that details were refused because an application is running.
            if (details && ZalvaniaManager.MainWindow.AnApplicationIsActive)
            {
                details = false;

                _ = ZalvaniaManager.MessageBox.Show(this, $"Detailed module information is unavailable when an application is running.{Environment.NewLine}" + 
                    "Showing basic description...", 
                    "Manage modules", ZalvaniaManager.MessageBox.MessageBoxButtons.Ok, ZalvaniaManager.MessageBox.MessageBoxIcons.Forbidden);
            }

            int slot = p.Index;

            EnableModuleMainMenuItems(slot, out bool enableDetails);
            if (!enableDetails)
            {
                details = false;
            }

            // unselectGroupSelectionItems false keeps an existing group selection while this panel
            // becomes the one Selected panel.
            SelectModule(slot, unselectGroupSelectionItems: false);

            if (slot >= 0 && p.Label != "")
            {
                // Linux controls are asked by slot index. The other path looks up the module class
                // and asks by VxIOModuleIndex, except that class 21 gets a fixed description built
                // locally and class 20 in chassis 0 asks for control info instead.
                if (Interface.IsLinux)
                {
                    // Request the module's description from ControlDb *OR* from control and the control will
                    // send it when it's ready (I don't think it sends it anymore, but it still might).
                    Interface.Control?.RequestModuleDescription(Chassis, slot, details);
                }
                else
                {
                    var key = new Tuple<int, int>(Chassis, slot);
                    if (Interface.ModuleTypes != null && Interface.ModuleTypes.ContainsKey(key))
                    {
                        switch (Interface_.ModuleClass(Interface.ModuleTypes[key]))
                        {
                            case 21:
                                ReceiveFormattedModuleDescription(Chassis, "MicroNet+ Power Supply", DescriptionStackPanel);
                                break;
                            // In VxWorks, module index doesn't show up in help output...
                            case 20:
                                if (Chassis == 0)
                                {
                                    Interface.Control?.RequestControlInfoForModuleExplorer();
                                }
                                else
                                {
                                    Interface.Control?.RequestModuleDescription(Chassis, p.VxIOModuleIndex, details);
                                }
                                break;
                            default:
                                Interface.Control?.RequestModuleDescription(Chassis, p.VxIOModuleIndex, details);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// At most one panel ends Selected, namely the one whose Index matches, and it is also
        /// marked GroupSelected; the other panels lose their group marks only when asked to.
        /// </summary>
        private void SelectModule(int slotIndex, bool unselectGroupSelectionItems)
        {
            _modulePanels.ForEach(mp =>
                                  {
                                      if (mp.Index == slotIndex)
                                      {
                                          mp.Selected = true;
                                          mp.GroupSelected = true;
                                      }
                                      else
                                      {
                                          mp.Selected = false;
                                          if (unselectGroupSelectionItems)
                                          {
                                              mp.GroupSelected = false;
                                          }
                                      }
                                  });
        }

        /// <summary>
        /// Clears both selection marks, the shown description and the title, then recomputes the
        /// update-selected item across all explorers.
        /// </summary>
        private void UnselectAllModules()
        {
            _modulePanels.ForEach(mp =>
                                  {
                                      mp.Selected = false;
                                      mp.GroupSelected = false;
                                  });

            ClearCurrentDescriptions(Chassis, DescriptionStackPanel);
            ModuleTitle.Text = NO_MODULE_SELECTED;

            UpdateSelectedMenuItems();
        }

        /// <summary>
        /// Returns the first explorer for the chassis in the shared list, without taking the mutex,
        /// or null when none is open.
        /// </summary>
        private static ModuleExplorer? GetExplorerWindow(int chassis) => Instances.Find(i => i.Chassis == chassis);

        /// <summary>
        /// Returns null when no explorer is open for the chassis.
        /// </summary>
        private static ModulePanel? GetModulePanel(int chassis, int slotIndex) => GetExplorerWindow(chassis)?.ModulePanelFromIndex(slotIndex);
    }
}
