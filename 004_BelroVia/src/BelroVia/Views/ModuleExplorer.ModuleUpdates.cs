using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZalvaniaManager;

namespace BelroVia.Views
{
    /// <summary>
    /// Module updates of the explorer windows: planning (selected or all modules), the update
    /// timer that sends one update request at a time (I/O modules before RTN CPUs, the primary
    /// CPU last), and the control interface's reports on each module.
    /// </summary>
    public partial class ModuleExplorer
    {
        private static readonly FilePickerFileType ModuleSPFiles;
        private static readonly FilePickerFileType VxCpuSPFiles;

        /// <summary>
        /// True while any explorer window is open.
        /// </summary>
        public static bool Active => Instances.Count > 0;

        private static bool InUpdate(ModulePanel panel) => panel.UpdateStatus is UPDATE_STATUS.PLANNED or UPDATE_STATUS.UPDATE_REQUESTED
            or UPDATE_STATUS.UPDATING or UPDATE_STATUS.PROGRESS_PENDING;

        public static bool IsUpdatingModules => Instances.Any(explorer => explorer._modulePanels.Any(InUpdate));

        /// <summary>
        /// Any module of the control reported as needing or offering an update ([1112]).
        /// </summary>
        public static bool AnyModuleUpdatesAvailable() => Interface.ModuleUpdates != null && Interface.ModuleTypes != null &&
            Interface.ModuleUpdates.Keys.Any(key => UpdateAvailable(key) || UpdateRequired(key));

        public bool ExplorerUpdatingNonPrimaryCpuModules() => _modulePanels.Any(p => !p.IsXtPrimaryCpu && InUpdate(p));
        public bool ExplorerUpdatingIOModules() => _modulePanels.Any(p => p.IsXtIoModule && InUpdate(p));

        /// <summary>
        /// I/O modules wait while a primary CPU (which restarts the control) is being updated.
        /// </summary>
        private bool ReadyToUpdateIoModulesOnThisChassis() =>
            !Instances.Any(explorer => explorer._modulePanels.Any(p => p.IsXtPrimaryCpu && p.UpdateStatus != UPDATE_STATUS.PLANNED && InUpdate(p)));

        /// <summary>
        /// The primary CPU goes last, once no other module of any chassis is planned or updating.
        /// </summary>
        private bool ReadyToUpdatePrimaryCpu()
        {
            IExplorerStateChecker checker = new NonPrimaryCpuUpdatingChecker();
            return !Instances.Any(checker.IsConditionMet);
        }

        /// <summary>
        /// An RTN CPU goes after the I/O modules of every chassis.
        /// </summary>
        private bool ReadyToUpdateRtnCpu()
        {
            IExplorerStateChecker checker = new IoModuleUpdatingChecker();
            return !Instances.Any(checker.IsConditionMet);
        }

        public void Invoke(Action action) => Dispatcher.UIThread.Post(action);

        public void OnKeyPressed(object? sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.F1:
                        OnShowHelp(sender, e);
                        e.Handled = true;
                        break;
                }
            }
            // The control menu's shortcuts, each as its menu item allows it.
            else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.U && UpdateSelectedModulesMenuItem.IsEnabled)
            {
                OnUpdateSelectedModules(sender, e);
                e.Handled = true;
            }
            else if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.U && UpdateAllModulesMenuItem.IsEnabled)
            {
                OnUpdateAllModules(sender, e);
                e.Handled = true;
            }
            else if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.D && ModuleDescriptionMenuItem.IsEnabled)
            {
                OnShowModuleDescription(this, e);
                e.Handled = true;
            }
            else if (e.KeyModifiers == KeyModifiers.Shift && e.Key == Key.D && ModuleDetailsMenuItem.IsEnabled)
            {
                OnShowModuleDetails(this, e);
                e.Handled = true;
            }
            Interface.Control?.ResetLastSessionActiveTime();
        }

        public void OnShowHelp(object? sender, RoutedEventArgs e) => MainWindow.GlobalShowHelp((int)MainWindow.HelpType.ModuleExplorer);

        /// <summary>
        /// Leaves the list of open explorers; the update timer of this window stops with it.
        /// </summary>
        public void OnClose()
        {
            _updateStatusTimer?.Stop();
            _updateStatusTimer = null;
            if (_instancesMutex.WaitOne(1000))
            {
                try { Instances.Remove(this); }
                finally { _instancesMutex.ReleaseMutex(); }
            }
            else
            {
                Instances.Remove(this);
            }
        }

        public void OnUpdateSelectedModules(object? sender, RoutedEventArgs e)
        {
            var panels = sender is MenuItem menuItem && menuItem.Name != null && menuItem.Name.StartsWith("UpdateModule")
                ? new[] { MenuItemToModulePanel(menuItem) }.Where(p => p != null && p.UpdateAvailable).Select(p => (this, p!))
                : Instances.SelectMany(explorer => explorer._modulePanels.Where(p => p.UpdateAvailable && (p.Selected || p.GroupSelected)).Select(p => (explorer, p)));
            PlanUpdates(panels.ToList());
        }

        public void OnUpdateAllModules(object? sender, RoutedEventArgs e)
        {
            if (!AnyModuleUpdatesAvailable())
            {
                MessageBox.Show(this, NO_MODULE_UPDATES_AVAILABLE, "Update modules", MessageBox.MessageBoxButtons.Ok, MessageBox.MessageBoxIcons.Info);
                return;
            }
            PlanUpdates(Instances.SelectMany(explorer => explorer._modulePanels.Where(p => p.UpdateAvailable).Select(p => (explorer, p))).ToList());
        }

        private static void PlanUpdates(System.Collections.Generic.List<(ModuleExplorer explorer, ModulePanel panel)> planned)
        {
            if (planned.Count == 0 || Interface.Control == null) return;
            foreach (var (explorer, panel) in planned)
            {
                panel.UpdateStatus = UPDATE_STATUS.PLANNED;
                panel.SetWaitingStatus();
                panel.DiscardedProgressUpdateRequests = 0;
                explorer.StartUpdateTimer();
            }
            ZalvaniaManager.MainWindow.AddTabWindowMessage($"Updating {planned.Count} module(s) of \"{Interface.Control.ControlName}\"...{Environment.NewLine}",
                ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both);
            UpdateSelectedMenuItems();
        }

        private void StartUpdateTimer()
        {
            if (_updateStatusTimer != null) return;
            _updateStatusTimer = new System.Timers.Timer(MODULE_UPDATE_REQUEST_INTERVAL) { AutoReset = true };
            _updateStatusTimer.Elapsed += (s, a) => Invoke(ModuleUpdateTimerFire);
            _updateStatusTimer.Start();
        }

        /// <summary>
        /// Concurrent updates: every planned module that may go gets its update request (one per
        /// tick, each acknowledged before the next), and progress is asked for each updating
        /// module in turn.
        /// </summary>
        void ModuleUpdateTimerFireConcurrent()
        {
            if (!_moduleUpdateMutex.WaitOne(100)) return;
            try
            {
                if (Interface.Control == null) return;
                if (_modulePanels.Any(p => p.UpdateStatus == UPDATE_STATUS.UPDATE_REQUESTED && !p.StaleModuleUpdate)) return;
                Interface.Control.ResetLastSessionActiveTime();
                bool readyToUpdateThisChassis = ReadyToUpdateIoModulesOnThisChassis();
                var next = _modulePanels.FirstOrDefault(p => p.UpdateStatus == UPDATE_STATUS.PLANNED && readyToUpdateThisChassis
                    && (!p.IsXtPrimaryCpu || ReadyToUpdatePrimaryCpu()) && (!p.IsXtRtnCPU || ReadyToUpdateRtnCpu()));
                if (next != null && Interface.IsLinux)
                {
                    RequestXtModuleUpdate(next);
                    return;
                }
                var updating = _modulePanels.Where(p => p.UpdateStatus == UPDATE_STATUS.UPDATING ||
                    (p.UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING && p.StaleProgressUpdate)).ToList();
                if (updating.Count > 0)
                {
                    // The module after the one asked last (by slot), so each updating module is asked in turn.
                    var panel = updating.FirstOrDefault(p => p.Index > _currentProgressModuleIndex) ?? updating[0];
                    if (panel.UpdateStatus == UPDATE_STATUS.PROGRESS_PENDING && ++panel.DiscardedProgressUpdateRequests > MAX_FAILED_UPDATEPROGRESS_REQUESTS)
                    {
                        ModuleUpdateFailed(Chassis, panel.Index, $"Module progress update requests for {ChassisName()}, slot {SlotName(panel.Index)} are not responding.");
                        return;
                    }
                    RequestProgressUpdate(panel);
                    return;
                }
                if (!_modulePanels.Any(InUpdate))
                {
                    CloseUpdateProgress();
                    ReportChassisUpdatesCompletion();
                }
            }
            finally
            {
                try { _moduleUpdateMutex.ReleaseMutex(); } catch (ApplicationException) { }
            }
        }

        private void CloseUpdateProgress()
        {
            _updateStatusTimer?.Stop();
            _updateStatusTimer = null;
            foreach (var panel in _modulePanels.Where(p => p.UpdateStatus is UPDATE_STATUS.COMPLETED))
            {
                panel.UpdateProgressBar.IsVisible = false;
            }
            UpdateAllModulesMenuItem.IsEnabled = Interface.IsLinux && AnyModuleUpdatesAvailable() && !IsUpdatingModules;
            UpdateSelectedMenuItems();
        }

        /// <summary>
        /// Reports the outcome once and leaves the finished modules idle.
        /// </summary>
        private void ReportChassisUpdatesCompletion()
        {
            int completed = _modulePanels.Count(p => p.UpdateStatus == UPDATE_STATUS.COMPLETED);
            int failed = _modulePanels.Count(p => p.UpdateStatus == UPDATE_STATUS.FAILED);
            if (completed + failed == 0) return;
            _modulePanels.ForEach(p => { if (p.UpdateStatus is UPDATE_STATUS.COMPLETED or UPDATE_STATUS.FAILED) p.UpdateStatus = UPDATE_STATUS.NONE; });
            string message = $"{ChassisName()} of \"{_controlName}\": {completed} module update(s) completed, {failed} failed.{Environment.NewLine}";
            ZalvaniaManager.MainWindow.AddTabWindowMessage(message, ZalvaniaManager.MainWindow.DisplayMessageType.Append, ZalvaniaManager.MainWindow.TargetWindow.Both,
                failed > 0 ? ZalvaniaManager.MainWindow.TextColorType.Error : ZalvaniaManager.MainWindow.TextColorType.Default, true);
        }

        private static ModulePanel? UpdatePanel(int chassis, int slot)
        {
            var explorer = GetExplorerWindow(chassis);
            if (explorer == null) return null;
            return Interface.IsLinux ? explorer.ModulePanelFromIndex(slot) : explorer._modulePanels.FirstOrDefault(p => p.VxIOModuleIndex == slot);
        }

        /// <summary>
        /// The control accepted the update request of a module.
        /// </summary>
        public static void ModuleUpdateCommenced(int chassis, int slot) => Dispatcher.UIThread.Post(() =>
        {
            var panel = UpdatePanel(chassis, slot);
            if (panel == null) return;
            panel.UpdateStatus = UPDATE_STATUS.UPDATING;
            panel.ModuleState = MODULE_STATES.UPDATING;
            panel.ResetUpdateStart();
            panel.UpdateProgressText.Text = $"{panel.ChassisName}, slot {panel.SlotLabel}: {panel.ModuleName} updating...";
            panel.UpdateProgressText.IsVisible = true;
            panel.UpdateProgressBar.Value = 0;
            panel.UpdateProgressBar.IsVisible = true;
        });

        public static void ModuleUpdateFailed(int chassis, int slot, string message) => Dispatcher.UIThread.Post(() =>
        {
            var panel = UpdatePanel(chassis, slot);
            if (panel == null) return;
            panel.UpdateStatus = UPDATE_STATUS.FAILED;
            panel.ModuleState = MODULE_STATES.UPDATE_FAILED;
            panel.UpdateProgressText.Text = $"{panel.ChassisName}, slot {panel.SlotLabel}: {message.Trim()}";
            panel.UpdateProgressText.IsVisible = true;
            panel.UpdateProgressBar.IsVisible = false;
        });

        /// <summary>
        /// Progress of a module update: state (an UpdatePhases number), percent and text.
        /// </summary>
        public static void ReceiveUpdateStatus(int chassis, int slot, string state, string percent, string text) => Dispatcher.UIThread.Post(() =>
        {
            var panel = UpdatePanel(chassis, slot);
            if (panel == null) return;
            int.TryParse(state, out int phase);
            int.TryParse(percent, out int value);
            panel.DiscardedProgressUpdateRequests = 0;
            switch ((UpdatePhases)phase)
            {
                case UpdatePhases.Complete:
                    panel.UpdateStatus = UPDATE_STATUS.COMPLETED;
                    panel.ModuleState = MODULE_STATES.UPDATE_COMPLETED;
                    panel.UpdateProgressBar.Value = 100;
                    panel.UpdateProgressText.Text = $"{panel.ChassisName}, slot {panel.SlotLabel}: {panel.ModuleName} updated ({panel.ProgressSeconds} s)";
                    if (Interface.ModuleUpdates != null) Interface.ModuleUpdates[panel.Position] = (int)ZalvaniaManager.MainWindow.ModuleUpdateStatus.UpToDate;
                    break;
                case UpdatePhases.Error:
                    panel.UpdateStatus = UPDATE_STATUS.FAILED;
                    panel.ModuleState = MODULE_STATES.UPDATE_FAILED;
                    panel.UpdateProgressText.Text = $"{panel.ChassisName}, slot {panel.SlotLabel}: {text}";
                    break;
                default:
                    panel.UpdateStatus = UPDATE_STATUS.UPDATING;
                    panel.ModuleState = MODULE_STATES.UPDATING;
                    panel.UpdateProgressBar.Value = Math.Clamp(value, 0, 100);
                    panel.UpdateProgressText.Text = $"{panel.ChassisName}, slot {panel.SlotLabel}: {text} ({panel.ProgressSeconds} s)";
                    break;
            }
            panel.UpdateProgressText.IsVisible = true;
            panel.UpdateProgressBar.IsVisible = panel.UpdateStatus != UPDATE_STATUS.FAILED;
        });

        /// <summary>
        /// A progress request failed; after MAX_FAILED_UPDATEPROGRESS_REQUESTS the update counts
        /// as failed, before that the next tick asks again.
        /// </summary>
        public static void ModuleStatusUpdateFailed(int chassis, int slot, AMService.RequestResult result) => Dispatcher.UIThread.Post(() =>
        {
            var panel = UpdatePanel(chassis, slot);
            if (panel == null) return;
            if (++panel.DiscardedProgressUpdateRequests > MAX_FAILED_UPDATEPROGRESS_REQUESTS)
                ModuleUpdateFailed(chassis, slot, $"update status requests failed ({result})");
            else
                panel.UpdateStatus = UPDATE_STATUS.UPDATING;
        });

        /// <summary>
        /// A description that is not for a particular window goes to the explorer of that chassis.
        /// </summary>
        public static void ReceiveModuleDescription(int chassis, string descriptionString) => ReceiveModuleDescription(chassis, descriptionString, null!);
    }
}
