/*
 * Backs a window that edits datalog configurations, one per tab, and a browse tree of parameter
 * names read from a Sid-file. The tab list CfgViewModels and SelectedCfgViewModel are the shared
 * state. File, edit, sort, find and tree commands act on the selected configuration and on the
 * rows that the static DatalogCfgDataGrid.Instance has selected. Setters and helpers such as
 * SelectionChanged, SortingChanged and RaiseTabChanged raise change notices for the derived Can...
 * and Is... flags the view binds to. File and Sid loading report progress through SetProgress,
 * which, like SetBrowseTree, posts its work to the UI thread, and closing the window asks about
 * each edited tab before the close may go through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ReactiveUI;
using WinPanel.Models;
using WinPanel.Views;
using Obtanix.Sid;
using Obtanix.Sid.Descriptors;

namespace WinPanel.ViewModels
{
    public class DatalogCfgWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Persisted list of recently opened Sid-files, empty by default; the constructor copies it
        /// into RecentSidFiles, and only UpdateApplicationProperties writes it back.
        /// </summary>
        private static readonly Property<List<string>> RECENT_SID_FILES = new("RecentSidFiles", new List<string>(0));
        /// <summary>
        /// Groups the property above under the name DatalogCfgWindow; RECENT_SID_FILES itself is
        /// private, so this group is the only way to reach it from outside the class.
        /// </summary>
        public static readonly PropertyGroup PROPERTIES = new("DatalogCfgWindow", new IXmlSerializableProperty[] { RECENT_SID_FILES });

        /// <summary>
        /// Set to the most recently constructed instance; static members and other code reach the
        /// window's view model through it.
        /// </summary>
        public static DatalogCfgWindowViewModel Instance { get; private set; }

        /// <summary>
        /// Delegates to MainWindowViewModel.Instance, so the recent configuration list is the main
        /// window's collection, not one kept here.
        /// </summary>
        public static ObservableCollection<string> RecentFiles => MainWindowViewModel.Instance.RecentDatalogCfgFiles;

        /// <summary>
        /// Working copy of the recent Sid-file list; OpenSidFile adds to it on the UI thread.
        /// </summary>
        public ObservableCollection<string> RecentSidFiles { get; } = new();

        private BrowseTreeNode _selectedNode;

        /// <summary>
        /// Every assignment, even of the same node, raises the tree-dependent flags so the add
        /// buttons enable or disable with the tree selection.
        /// </summary>
        public BrowseTreeNode SelectedBrowseTreeNode
        {
            get => _selectedNode;
            set
            {
                _selectedNode = value;
                this.RaisePropertyChanged(nameof(SelectedBrowseTreeNode));
                this.RaisePropertyChanged(nameof(IsRootNodeSelected));
                this.RaisePropertyChanged(nameof(IsBranchNodeSelected));
                this.RaisePropertyChanged(nameof(IsLeafOrBranchNodeSelected));
                this.RaisePropertyChanged(nameof(CanAddToCfg));
                this.RaisePropertyChanged(nameof(CanAddNamesToCfg));
            }
        }

        public ObservableCollection<BrowseTreeNode> BrowseTree { get; } = new();

        /// <summary>
        /// Plain auto-property; SetProgress raises its change notice explicitly after setting it.
        /// </summary>
        public double PercentProgress { get; set; }

        /// <summary>
        /// Each assignment refreshes the selection-dependent flags through SelectionChanged.
        /// </summary>
        public DatalogCfgViewModel SelectedCfgViewModel
        {
            get => _selectedCfgViewModel;
            set
            {
                _selectedCfgViewModel = value;
                this.RaisePropertyChanged(nameof(SelectedCfgViewModel));
                SelectionChanged();
            }
        }

        private static readonly FilePickerFileType DatalogCfgFilter = new("Datalog configuration")
        {
            Patterns = new[] { "*.logconfig" }
        };

        /// <summary>
        /// Matches files with the extension held in WinPanel.Sid.DOT_EXT.
        /// </summary>
        private static readonly FilePickerFileType SidFileFilter = new("Sid-file")
        {
            Patterns = new[] { "*" + WinPanel.Sid.DOT_EXT }
        };

        public ObservableCollection<DatalogCfgViewModel> CfgViewModels { get; } = new();

        /// <summary>
        /// Rows selected in the data grid; null when no grid instance exists, which turns the
        /// selection-based flags false.
        /// </summary>
        public static IList? SelectedItems => DatalogCfgDataGrid.Instance?.SelectedItems;

        public ReactiveCommand<Unit, Unit> ShowWinPanelCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowTunableWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> NewCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveTabLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveTabRightCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseSelectedCfgCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseNonSelectedCfgCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> InsertRowCommand { get; }
        public ReactiveCommand<Unit, Unit> CommentOutCommand { get; }
        public ReactiveCommand<Unit, Unit> UncommentCommand { get; }
        public ReactiveCommand<Unit, Unit> CutCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyCommand { get; }
        public ReactiveCommand<Unit, Unit> PasteCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
        public ReactiveCommand<Unit, Unit> UnsortCommand { get; }
        public ReactiveCommand<Unit, Unit> CaptureSortCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectFirstItemCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectLastItemCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }
        public ReactiveCommand<Unit, Unit> UnselectCommand { get; }
        public ReactiveCommand<Unit, Unit> ScrollToCurrentCommand { get; }
        public ReactiveCommand<Unit, Unit> ToggleCheckSidCommand { get; }
        public ReactiveCommand<Unit, Unit> FindCommand { get; }
        public ReactiveCommand<Unit, Unit> FindNextCommand { get; }
        public ReactiveCommand<Unit, Unit> FindPreviousCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenSidFileCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenCurrentControlSidFileCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentSidFileCommand { get; }
        public ReactiveCommand<Unit, Unit> AddParametersCommand { get; }
        public ReactiveCommand<Unit, Unit> AddNameParametersCommand { get; }

        public bool HasCfgViewModel
        {
            get => SelectedCfgViewModel != null;
        }

        public bool IsTabSelected
        {
            get => SelectedCfgViewModel != null;
        }

        /// <summary>
        /// Remove and the close commands refuse while only one tab is open, so the window keeps at
        /// least one configuration.
        /// </summary>
        public bool CanCloseCfg
        {
            get => CfgViewModels.Count > 1;
        }

        public static bool IsParameterSelected
        {
            // With no grid, null?.Count > 0 evaluates to false.
            get => SelectedItems?.Count > 0;
        }

        public bool HasParameter
        {
            get => SelectedCfgViewModel?.HasParameter ?? false;
        }

        public static bool CanDelete
        {
            get => IsParameterSelected;
        }

        /// <summary>
        /// True once a copy has filled the clipboard cache; within this class only CopySelection
        /// clears and refills it, so the same content can be pasted repeatedly.
        /// </summary>
        public bool CanPaste
        {
            get => _clipCache.Count > 0;
        }

        /// <summary>
        /// Wires each command to its handler, puts an empty Sid root in the browse tree, sets the
        /// find options and loads the recent Sid-files. The final New() runs while there are no
        /// tabs, so CreateNew gets true for this first configuration.
        /// </summary>
        public DatalogCfgWindowViewModel()
        {
            Instance = this;
            ShowWinPanelCommand = ReactiveCommand.Create(ShowWinPanel);
            ShowTunableWindowCommand = ReactiveCommand.Create(ShowTunableWindow);
            NewCommand = ReactiveCommand.Create(New);
            // OpenCommand and OpenRecentCommand share the name Open; the overload is chosen by the
            // command's parameter type: the parameterless one shows a picker, the string one opens
            // the given path.
            OpenCommand = ReactiveCommand.CreateFromTask(Open);
            OpenRecentCommand = ReactiveCommand.CreateFromTask<string>(Open);
            SaveCommand = ReactiveCommand.CreateFromTask(Save);
            SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAs);
            MoveTabLeftCommand = ReactiveCommand.Create(MoveTabLeft);
            MoveTabRightCommand = ReactiveCommand.Create(MoveTabRight);
            CloseSelectedCfgCommand = ReactiveCommand.CreateFromTask(CloseSelectedCfg);
            CloseNonSelectedCfgCommand = ReactiveCommand.CreateFromTask(CloseNonSelectedCfgs);
            // The Close method is bound to the window instance present at this moment, so
            // DatalogCfgWindow.Instance must already be set when this constructor runs.
            CloseWindowCommand = ReactiveCommand.Create(DatalogCfgWindow.Instance.Close);

            InsertRowCommand = ReactiveCommand.Create(InsertRow);
            CommentOutCommand = ReactiveCommand.Create(CommentOutSelection);
            UncommentCommand = ReactiveCommand.Create(UncommentSelection);
            CutCommand = ReactiveCommand.Create(CutSelection);
            CopyCommand = ReactiveCommand.Create(CopySelection);
            PasteCommand = ReactiveCommand.Create(Paste);
            DeleteCommand = ReactiveCommand.Create(DeleteSelection);
            MoveUpCommand = ReactiveCommand.Create(MoveUp);
            MoveDownCommand = ReactiveCommand.Create(MoveDown);
            UnsortCommand = ReactiveCommand.Create(Unsort);
            CaptureSortCommand = ReactiveCommand.Create(CaptureSort);
            SelectFirstItemCommand = ReactiveCommand.Create(SelectFirstItem);
            SelectLastItemCommand = ReactiveCommand.Create(SelectLastItem);
            SelectAllCommand = ReactiveCommand.Create(SelectAll);
            UnselectCommand = ReactiveCommand.Create(Unselect);
            ScrollToCurrentCommand = ReactiveCommand.Create(ScrollToCurrent);

            ToggleCheckSidCommand = ReactiveCommand.Create(ToggleCheckSid);

            FindCommand = ReactiveCommand.Create(Find);
            FindNextCommand = ReactiveCommand.Create(FindNext);
            FindPreviousCommand = ReactiveCommand.Create(FindPrevious);

            OpenSidFileCommand = ReactiveCommand.CreateFromTask(OpenSidFile);
            OpenCurrentControlSidFileCommand = ReactiveCommand.Create(OpenCurrentControlSidFile);
            OpenRecentSidFileCommand = ReactiveCommand.CreateFromTask<string>(OpenSidFile);

            AddParametersCommand = ReactiveCommand.Create(AddParameters);
            AddNameParametersCommand = ReactiveCommand.Create(AddNameParameters);

            // Starts with a root that has no file name; it is replaced when a Sid-file is loaded.
            SetBrowseTree(BrowseTreeNode.CreateSidRoot());


            // Defaults: text search in both detail and tag, with wrap-around; error and warning
            // are both set so a later switch to error/warning search matches either kind.
            FindText = true;
            FindErrorOrWarning = false;
            FindCommentedOut = false;
            FindError = true;
            FindWarning = true;
            FindInDetail = true;
            FindInTag = true;
            WrapAround = true;
            RECENT_SID_FILES.Value.ForEach(fn => RecentSidFiles.Add(fn));
            New();
        }

        /// <summary>
        /// Copies the observable list into the persisted property; additions made since the last
        /// call are not in the stored value until this runs.
        /// </summary>
        public void UpdateApplicationProperties()
        {
            RECENT_SID_FILES.Value = RecentSidFiles.ToList();
        }

        private bool IsRootNodeSelected
        {
            get => SelectedBrowseTreeNode?.IsRoot ?? false;
        }

        /// <summary>
        /// Branch means neither root nor leaf. A null node gives false for this flag and the next,
        /// because null == false is false in C#; the other two flags use ?? false for the same
        /// result.
        /// </summary>
        public bool IsBranchNodeSelected
        {
            get => SelectedBrowseTreeNode?.IsRoot == false && SelectedBrowseTreeNode?.IsLeaf == false;
        }

        public bool IsLeafOrBranchNodeSelected
        {
            get => SelectedBrowseTreeNode?.IsRoot == false;
        }

        public bool IsLeafNodeSelected
        {
            get => SelectedBrowseTreeNode?.IsLeaf ?? false;
        }

        #region Command Handlers

        #region Window Commands Handlers

        /// <summary>
        /// Does nothing when the main window instance is gone.
        /// </summary>
        private void ShowWinPanel()
        {
            MainWindow? window = MainWindow.Instance;
            if (window is null) return;
            Window_.ShowWindow(window);
        }

        private void ShowTunableWindow() => Window_.ShowWindow(TunableWindow.GetOrCreate());

        #endregion

        #region Tab Commands Handlers

        /// <summary>
        /// Called after the tab count or order changes: refreshes the move and close flags and
        /// raises CanClose on each tab as well.
        /// </summary>
        private void RaiseTabChanged()
        {
            this.RaisePropertyChanged(nameof(CanMoveTabLeft));
            this.RaisePropertyChanged(nameof(CanMoveTabRight));

            this.RaisePropertyChanged(nameof(CanCloseCfg));
            foreach (DatalogCfgViewModel cfgViewModel in CfgViewModels)
            {
                cfgViewModel.RaisePropertyChanged(nameof(DatalogCfgViewModel.CanClose));
            }
        }

        /// <summary>
        /// Appends the tab and selects it, which also runs SelectionChanged, then refreshes the tab
        /// flags.
        /// </summary>
        private void Add(DatalogCfgViewModel cfgViewModel)
        {
            CfgViewModels.Add(cfgViewModel);
            SelectedCfgViewModel = cfgViewModel;
            this.RaisePropertyChanged(nameof(SelectedCfgViewModel));
            RaiseTabChanged();
        }

        /// <summary>
        /// Refuses when it is the last tab. When the closed tab is the selected one, the tab that
        /// takes its index is selected, or the new last tab if it was last: with three tabs and
        /// index 2 selected, min(2, 3-2)=1 selects index 1 after removal; with index 0 selected,
        /// the former second tab moves to index 0 and is selected. Removing a non-selected tab
        /// leaves the selection alone.
        /// </summary>
        private void Remove(DatalogCfgViewModel cfgViewModel)
        {
            if (!CanCloseCfg) return;

            int index = -1;
            if (cfgViewModel == SelectedCfgViewModel)
            {
                index = Math.Max(Math.Min(CfgViewModels.IndexOf(SelectedCfgViewModel), CfgViewModels.Count - 2), 0);
            }

            CfgViewModels.Remove(cfgViewModel);
            if (index > -1) SelectedCfgViewModel = CfgViewModels[index];
            RaiseTabChanged();
        }

        #endregion

        #region File Commands Handlers

        /// <summary>
        /// Passes true only for the first configuration of an empty window.
        /// </summary>
        private void New() => Add(DatalogCfgViewModel.CreateNew(CfgViewModels.Count == 0));

        /// <summary>
        /// Opens one file path. If the only tab is the initial one, it is taken out first so the
        /// loaded file replaces it. The file is read on a thread-pool thread through Task.Run, with
        /// SetProgress marshalling progress to the UI thread. On success the new tab's row
        /// selection is reset to its first row and the path joins the main window's recent list; on
        /// failure an error is reported and the recent list is left unchanged.
        /// </summary>
        public async Task Open(string fileName)
        {
            DatalogCfgViewModel? initialCFg = null;
            try
            {
                bool isInitial = CfgViewModels.Count == 1 && CfgViewModels[0].IsInitial;
                initialCFg = isInitial ? CfgViewModels[0] : null;
                if (initialCFg != null)
                {
                    CfgViewModels.Remove(initialCFg);
                }
                Add(await Task.Run(() => DatalogCfgViewModel.OpenFile(fileName, SetProgress)));
                Unselect();
                SelectFirstItem();

                MainWindowViewModel.Instance.AddNewRecentDatalogCfgFile(fileName);
            }
            catch (Exception e)
            {
                MainWindowViewModel.ReportMessage("Could not open datalog configuration '" + fileName + "':\n" + e.Message, Message.Category.Error, nameof(DatalogCfgWindowViewModel), DatalogCfgWindow.Instance);
            }

            // If no tab ended up open (the file could not be read), the initial configuration is
            // put back so the window is not left without a tab.
            if (CfgViewModels.Count == 0 && initialCFg != null)
            {
                Add(initialCFg);
            }

            // Clears the progress bar whether or not the load worked.
            SetProgress(0);
        }

        /// <summary>
        /// The picker starts in the configuration cache directory and allows several files; each is
        /// opened and awaited in turn, so tabs are added in the picker's order.
        /// </summary>
        private async Task Open()
        {
            IStorageFolder? startLocation = await DatalogCfgWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(DatalogCfgFile.CacheDirectory);
            IReadOnlyList<IStorageFile> files = await DatalogCfgWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = @"Open Datalog configuration",
                FileTypeFilter = new[] { DatalogCfgFilter, FilePickerFileTypes.All },
                SuggestedStartLocation = startLocation,
                AllowMultiple = true
            });
            // A cancelled picker yields no files.
            if (files == null || files.Count == 0) return;
            foreach (IStorageFile file in files)
            {
                await Open(file.Path.LocalPath);
            }

            SetProgress(0);
        }

        /// <summary>
        /// Shows a save picker starting in the directory that FilePath.Split derives from the
        /// suggestion, with DatalogCfgFile.CacheDirectory passed in. Both the suggested name and
        /// the chosen path go through FilePath.EnsureExtension with .logconfig; callers treat a
        /// null or empty result as cancelled.
        /// </summary>
        private static async Task<string?> QuerySaveFileName(string? suggestedFileName)
        {
            string directoryName = FilePath.Split(ref suggestedFileName, DatalogCfgFile.CacheDirectory);
            IStorageFolder? startLocation = await DatalogCfgWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(directoryName);
            IStorageFile? file = await DatalogCfgWindow.Instance.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = @"Save Datalog configuration",
                FileTypeChoices = new[] { DatalogCfgFilter },
                SuggestedFileName = FilePath.EnsureExtension(suggestedFileName, ".logconfig"),
                SuggestedStartLocation = startLocation
            });
            return FilePath.EnsureExtension(file?.Path.LocalPath, ".logconfig");
        }


        private DatalogCfgViewModel? _selectedCfgViewModel;

        /// <summary>
        /// A configuration without a file name goes through SaveAs so the user picks a path;
        /// otherwise it is written to its own file.
        /// </summary>
        public async Task Save()
        {
            if (SelectedCfgViewModel == null) return;
            if (SelectedCfgViewModel.FileName == null) await SaveAs();
            else
            {
                SelectedCfgViewModel.Save();
            }
        }

        /// <summary>
        /// Cancelling the picker leaves the configuration unsaved and the recent list unchanged.
        /// </summary>
        private async Task SaveAs()
        {
            if (SelectedCfgViewModel == null) return;
            string? fileName = await QuerySaveFileName(SelectedCfgViewModel.FileName);
            if (String.IsNullOrEmpty(fileName)) return;
            SelectedCfgViewModel.Save(fileName);
            MainWindowViewModel.Instance.AddNewRecentDatalogCfgFile(fileName);
        }

        #endregion

        #region Tab Control Commands

        /// <summary>
        /// Puts the selected tab's index in idx and says whether it can move. Left needs idx &gt;
        /// 0; right needs idx below Count - 1: with three tabs, index 0 can only go right, index 2
        /// only left, index 1 either way. idx stays -1 when nothing is selected.
        /// </summary>
        private bool CheckMoveTab(bool left, out int idx)
        {
            idx = -1;

            if (SelectedCfgViewModel == null) return false;
            idx = CfgViewModels.IndexOf(SelectedCfgViewModel);
            return left ? idx > 0 : idx > -1 && idx < CfgViewModels.Count - 1;
        }

        public bool CanMoveTabLeft
        {
            get => CheckMoveTab(true, out _);
        }

        public bool CanMoveTabRight
        {
            get => CheckMoveTab(false, out _);
        }

        private void MoveTabLeft()
        {
            if (!CheckMoveTab(true, out int idx)) return;

            // Move keeps the same object, so reselecting at the new index keeps the moved tab
            // selected and refreshes the flags through SelectionChanged.
            CfgViewModels.Move(idx, idx - 1);
            SelectedCfgViewModel = CfgViewModels[idx - 1];
        }

        private void MoveTabRight()
        {
            if (!CheckMoveTab(false, out int idx)) return;

            CfgViewModels.Move(idx, idx + 1);
            SelectedCfgViewModel = CfgViewModels[idx + 1];
        }

        /// <summary>
        /// Returns true when the configuration was closed or needs no action, and false when the
        /// user cancelled or the save did not clear the edit flag. An edited tab is asked about
        /// first: Save writes to its file, or asks for a path if it has none; DontSave discards the
        /// edits; Cancel and any other response stop. For the last remaining tab Remove refuses, so
        /// it stays open even when this returns true.
        /// </summary>
        public async Task<bool> CloseCfg(DatalogCfgViewModel? cfgViewModel)
        {
            // A null configuration, or an unedited last remaining tab, counts as handled so
            // callers such as OnClosing keep going; an edited last tab still asks to be saved.
            if (cfgViewModel == null) return true;
            if (!CanCloseCfg && !cfgViewModel.IsEdited) return true;

            if (cfgViewModel.IsEdited)
            {
                QuerySaveWindow.Response response = await QuerySaveWindow.ShowAsync("Do you wish to save datalog configuration\n'" + cfgViewModel.Name + "'?", DatalogCfgWindow.Instance);
                switch (response)
                {
                    case QuerySaveWindow.Response.Save:
                        if (cfgViewModel.FileName == null)
                        {
                            // The save picker gets no suggested name here; an empty choice counts
                            // as cancel.
                            string? fileName = await QuerySaveFileName(null);
                            if (String.IsNullOrEmpty(fileName)) return false;
                            cfgViewModel.Save(fileName);
                        }
                        else
                        {
                            cfgViewModel.Save();
                        }

                        // A failed save keeps the configuration open.
                        if (cfgViewModel.IsEdited) return false;
                        break;
                    case QuerySaveWindow.Response.Cancel:
                    default:
                        return false;
                    case QuerySaveWindow.Response.DontSave:
                        break;
                }
            }

            Remove(cfgViewModel);
            return true;
        }

        private async Task CloseSelectedCfg()
        {
            if (!CanCloseCfg) return;
            if (SelectedCfgViewModel == null) return;
            await CloseCfg(SelectedCfgViewModel);
        }

        /// <summary>
        /// Closes every tab except the selected one. Confirmation is asked only when at least one
        /// of them has parameters. They then go through Remove rather than CloseCfg, so no save
        /// query is shown for each one; the list copy is needed because Remove changes
        /// CfgViewModels.
        /// </summary>
        private async Task CloseNonSelectedCfgs()
        {
            DatalogCfgViewModel? selectedCfg = SelectedCfgViewModel;
            if (selectedCfg == null) return;
            if (!CanCloseCfg) return;
            // create a list of non-selected configurations
            List<DatalogCfgViewModel> nonSelectedCfgs = new(CfgViewModels);
            nonSelectedCfgs.Remove(selectedCfg);
            if (nonSelectedCfgs.Exists(cfg => cfg.HasParameter)) // confirm
            {
                switch (await YesNoWindow.ShowAsync("Are you sure you want to close all confogurations except '" + selectedCfg.Name + "'?",
                            Message.Category.InfoQ, null))
                {
                    case YesNoWindow.Response.Yes:
                        break;
                    default:
                        return;
                }
            }

            nonSelectedCfgs.ForEach(cfg => Remove(cfg));
        }

        // used by Avalonia.Windows.Closing, action to be taken when shutting down
        private bool _closeConfirmed = false;

        /// <summary>
        /// The window's shortcuts: Ctrl+N/O/S/F/W/T. Only Ctrl by itself matches; other keys
        /// keep routing to other handlers.
        /// </summary>
        public async Task OnKeyDown(Avalonia.Input.KeyEventArgs e)
        {
            if (e.KeyModifiers != Avalonia.Input.KeyModifiers.Control) return;
            switch (e.Key)
            {
                case Avalonia.Input.Key.N:
                    // ReactiveUI's Execute returns a cold observable, so Subscribe is what makes
                    // the command run; Open and Save are awaited instead, which subscribes as
                    // well.
                    NewCommand.Execute().Subscribe();
                    break;
                case Avalonia.Input.Key.O:
                    await OpenCommand.Execute();
                    break;
                case Avalonia.Input.Key.S:
                    await SaveCommand.Execute();
                    break;
                case Avalonia.Input.Key.F:
                    FindCommand.Execute().Subscribe();
                    break;
                case Avalonia.Input.Key.W:
                    ShowWinPanelCommand.Execute().Subscribe();
                    break;
                case Avalonia.Input.Key.T:
                    ShowTunableWindowCommand.Execute().Subscribe();
                    break;
                default:
                    // Unmatched keys return before Handled is set, so they keep routing.
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The close is cancelled up front because the save queries are awaited, and setting Cancel
        /// after the first await would come too late. Each tab goes through CloseCfg on a copy of
        /// the list, since closing removes tabs; the first refusal leaves the window open. When all
        /// of them pass, _closeConfirmed is set and Close is called again, and that second Closing
        /// event returns at once.
        /// </summary>
        public async Task OnClosing(WindowClosingEventArgs e)
        {
            if (_closeConfirmed) return;
            e.Cancel = true;
            List<DatalogCfgViewModel> cfgs = new(CfgViewModels);
            foreach (DatalogCfgViewModel cfg in cfgs)
            {
                bool cancelled = !await CloseCfg(cfg);
                if (cancelled) return;
            }

            e.Cancel = false;
            _closeConfirmed = true;
            DatalogCfgWindow.Instance.Close();
        }

        #endregion

        #region Sid Control Commands

        /// <summary>
        /// Posted to the UI thread so callers on any thread may use it. The call is not awaited, so
        /// the new tree appears after this method returns. The root is also selected, which
        /// refreshes the add flags.
        /// </summary>
        public void SetBrowseTree(BrowseTreeNode root)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                BrowseTree.Clear();
                BrowseTree.Add(root);
                SelectedBrowseTreeNode = root;
            });
        }

        /// <summary>
        /// Sorts the list in place with PanelParameter.CompareNames on display names, so children
        /// are added in that order. Each name's path segments are walked from the root: an existing
        /// non-leaf child is followed; otherwise an intermediate segment gets a new branch and the
        /// final segment becomes a leaf carrying the escaped name. Progress rises one name at a
        /// time: with 4 names it reports 25, 50, 75 and 100.
        /// </summary>
        public void CreateBrowseTree(string sidFileName, List<ParameterName> parameterNames)
        {
            // sort them according to PanelParameter.CompareNames
            parameterNames.Sort((name1, name2) => PanelParameter.CompareNames(name1.DisplayName, name2.DisplayName));
            BrowseTreeNode root = BrowseTreeNode.CreateSidRoot(sidFileName);
            SetProgress(0);
            long count = 0;
            parameterNames.ForEach(name =>
            {
                SetProgress(100.0 * ++count / parameterNames.Count);
                string[] path = name.AsArray;
                BrowseTreeNode node = root;
                for (int i = 0; i < path.Length; i++)
                {
                    string nodeName = path[i];
                    BrowseTreeNode? child = node.FindChildNode(nodeName);
                    if (child != null && !child.IsLeaf) node = child;
                    else if (i < path.Length - 1)
                    {
                        node = BrowseTreeNode.CreateBranch(node, nodeName);
                    }
                    else
                        BrowseTreeNode.CreateLeaf(node, nodeName, name.EscapedName);
                }
            });

            SetBrowseTree(root);
        }

        /// <summary>
        /// Collects the names of Float, Integer and Boolean parameters from the Sid document.
        /// Entries whose value is not a ParameterDescriptor, structure fields, bit fields and names
        /// that PanelParameter reports as service or configure are skipped. Any other data type is
        /// left out because the switch has no case for it.
        /// </summary>
        private static List<ParameterName> GetParameterNames(SidDocument sid)
        {
            List<ParameterName> parameterNames = new();

            foreach (DictionaryEntry entry in sid.ParameterDescriptors)
            {
                if (!(entry.Value is ParameterDescriptor descriptor)) continue;
                // the following restrictions are derived from the Visual Data Logger code
                // not captured by VDL;
                if (descriptor is StructureFieldParameterDescriptor) continue;
                if (descriptor.IsBitField) continue;
                if (PanelParameter.IsServiceOrConfigure(descriptor.Name.EscapedName)) continue;
                switch (descriptor.DataTypeDescriptor)
                {
                    case FloatDescriptor:
                    case IntegerDescriptor:
                    case BooleanDescriptor:
                        parameterNames.Add(descriptor.Name);
                        break;
                }
            }

            return parameterNames;
        }

        private HashSet<string>? _sidParameterNames = null;

        /// <summary>
        /// True only while Sid checking is on for the selected tab and the name is not among the
        /// loaded Sid names; with no Sid-file loaded, every name counts as missing while checking
        /// is on.
        /// </summary>
        public bool IsNotInSid(string parameterName)
        {
            return CheckSidSelected && !(_sidParameterNames?.Contains(parameterName) ?? false);
        }

        /// <summary>
        /// The whole file is copied into memory and the file closed before parsing. Then the browse
        /// tree is rebuilt, the name set replaced, CanCheckSid refreshed, the selected tab
        /// rechecked against the new names and the path added to the recent list. A failure in
        /// reading or parsing is traced and shown in a dialog, leaving the earlier tree and name
        /// set in place.
        /// </summary>
        public async Task OpenSidFile(string fileName)
        {
            try
            {
                using (MemoryStream stream = new())
                {
                    using (FileStream file = new(fileName, FileMode.Open, FileAccess.Read))
                    {
                        file.CopyTo(stream);
                        file.Flush();
                    }

                    // CopyTo leaves the position at the end; rewinding lets SidDocument read from
                    // the start.
                    stream.Position = 0;
                    SidDocument sid = new(stream);
                    List<ParameterName> parameterNames = GetParameterNames(sid);
                    CreateBrowseTree(fileName, parameterNames);
                    _sidParameterNames = new HashSet<string>(parameterNames.ConvertAll(pn => pn.EscapedName));
                    this.RaisePropertyChanged(nameof(CanCheckSid));
                    SelectedCfgViewModel?.CheckSid();
                    // RecentSidFiles is bound to the view, so it is changed on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => MainWindowViewModel.AddNewRecentFile(RecentSidFiles, fileName));
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Could not open Sid-file " + fileName + ": " + e.Message, nameof(DatalogCfgWindowViewModel));
                await OkWindow.ShowAsync("Could not open Sid-file '" + fileName + "':\n" + e.Message, Message.Category.Error, DatalogCfgWindow.Instance);
            }
        }

        /// <summary>
        /// Single-file picker starting in the Sid cache directory.
        /// </summary>
        private async Task OpenSidFile()
        {
            IStorageFolder? startLocation = await DatalogCfgWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(WinPanel.Sid.CacheDirectory);
            IReadOnlyList<IStorageFile> files = await DatalogCfgWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = @"Open Sid-file",
                FileTypeFilter = new[] { SidFileFilter, FilePickerFileTypes.All },
                SuggestedStartLocation = startLocation,
                AllowMultiple = false
            });
            if (files == null || files.Count == 0) return;
            await OpenSidFile(files[0].Path.LocalPath);
        }

        public static bool CanOpenCurrentControlSidFile
        {
            get => MainWindowViewModel.Instance.CanSetDatalogCfgBrowseTree;
        }

        /// <summary>
        /// Delegates to the main window's SetDatalogCfgBrowseTreeCommand; Subscribe is what runs
        /// it.
        /// </summary>
        private void OpenCurrentControlSidFile()
        {
            if (!CanOpenCurrentControlSidFile) return;
            MainWindowViewModel.Instance.SetDatalogCfgBrowseTreeCommand.Execute().Subscribe();
        }

        #endregion

        #region Browse Tree Control Commands

        /// <summary>
        /// Any non-root node can be added, branch or leaf, but only while a tab is selected; a null
        /// node is refused.
        /// </summary>
        public bool CanAddNodeToCfg(BrowseTreeNode? node)
        {
            return SelectedCfgViewModel != null && node is { IsRoot: false };
        }

        public bool CanAddToCfg
        {
            get => CanAddNodeToCfg(SelectedBrowseTreeNode);
        }

        private void AddParameters()
        {
            if (!CanAddToCfg) return;
            if (SelectedBrowseTreeNode == null) return;
            // The node's KeyNames are handed to the selected tab.
            SelectedCfgViewModel?.AddParameters(SelectedBrowseTreeNode.KeyNames);
        }

        private bool SelectionHasNameParameter
        {
            get => SelectedBrowseTreeNode?.KeyNames.Exists(n => n.EndsWith("_NAME")) ?? false;
        }

        /// <summary>
        /// Entries of the node's KeyNames ending in _NAME; an empty list when no node is selected.
        /// </summary>
        private List<string> SelectedNameParameters
        {
            get => SelectedBrowseTreeNode == null ? new List<string>(0) : SelectedBrowseTreeNode.KeyNames.FindAll(n => n.EndsWith("_NAME"));
        }

        /// <summary>
        /// Only branches qualify, and only when they hold at least one _NAME key and a tab is
        /// selected.
        /// </summary>
        public bool CanAddNamesToCfg
        {
            get => IsBranchNodeSelected && SelectionHasNameParameter && SelectedCfgViewModel != null;
        }

        private void AddNameParameters()
        {
            if (!CanAddNamesToCfg) return;
            SelectedCfgViewModel?.AddParameters(SelectedNameParameters);
        }

        #endregion

        #region Edit Commands

        /// <summary>
        /// Clipboard kept within this window: CopySelection fills it from the selected rows and
        /// Paste hands it to the selected tab; CanPaste reflects whether it holds anything.
        /// </summary>
        private readonly List<DatalogCfgParameter> _clipCache = new();

        /// <summary>
        /// Inserts one parameter built from false and two empty strings through the tab's Paste,
        /// passing the text "insert" where Paste passes "paste".
        /// </summary>
        private void InsertRow()
        {
            DatalogCfgParameter parameter = new(false, string.Empty, string.Empty);
            SelectedCfgViewModel?.Paste(new List<DatalogCfgParameter>{parameter}, "insert");
        }

        /// <summary>
        /// True when at least one selected row would change, tested as commentOut XOR
        /// IsCommentedOut. Commenting out needs a row not yet commented out (true ^ false);
        /// uncommenting needs one that is (false ^ true). Any exception while enumerating or
        /// casting the selection gives false.
        /// </summary>
        private static bool CanComment(bool commentOut)
        {
            if (!IsParameterSelected) return false;
            if (SelectedItems == null) return false;
            try
            {
                foreach (DatalogCfgParameterViewModel item in SelectedItems)
                {
                    if (commentOut ^ item.Parameter.IsCommentedOut)
                        return true;
                }
            }
            catch
            {
                // ignored
            }

            return false;
        }

        public static bool CanCommentOut
        {
            get => CanComment(true);
        }

        public static bool CanUncomment
        {
            get => CanComment(false);
        }

        /// <summary>
        /// Applies the change to every selected row, including rows already in the target state,
        /// then refreshes both flags.
        /// </summary>
        private void CommentOutSelection(bool commentOut)
        {
            if (!CanComment(commentOut)) return;
            if (SelectedItems == null) return;
            foreach (DatalogCfgParameterViewModel item in SelectedItems)
            {
                item.CommentOut(commentOut);
            }

            this.RaisePropertyChanged(nameof(CanCommentOut));
            this.RaisePropertyChanged(nameof(CanUncomment));
        }

        private void CommentOutSelection() => CommentOutSelection(true);

        private void UncommentSelection() => CommentOutSelection(false);

        /// <summary>
        /// Copy comes before delete, since the copy reads the same selection the delete acts on.
        /// </summary>
        private void CutSelection()
        {
            if (!CanDelete) return;
            CopySelection();
            DeleteSelection();
        }

        /// <summary>
        /// Replaces the clipboard with the current selection, storing the Clone() result of each
        /// parameter rather than the row objects.
        /// </summary>
        private void CopySelection()
        {
            if (!IsParameterSelected) return;
            if (SelectedItems == null) return;
            _clipCache.Clear();
            foreach (DatalogCfgParameterViewModel item in SelectedItems)
            {
                _clipCache.Add(item.Parameter.Clone());
            }

            this.RaisePropertyChanged(nameof(CanPaste));
        }

        private void Paste()
        {
            if (!CanPaste) return;
            SelectedCfgViewModel?.Paste(_clipCache, "paste");
        }

        /// <summary>
        /// The tab's Delete acts on its own selection; CanDelete only checks that the grid has
        /// selected rows.
        /// </summary>
        private void DeleteSelection()
        {
            if (!CanDelete) return;
            SelectedCfgViewModel?.Delete();
        }

        public bool CanMoveUp
        {
            get => SelectedCfgViewModel?.CanMoveUp ?? false;
        }

        private void MoveUp()
        {
            SelectedCfgViewModel?.MoveUp();
        }

        public bool CanMoveDown
        {
            get => SelectedCfgViewModel?.CanMoveDown ?? false;
        }

        private void MoveDown()
        {
            SelectedCfgViewModel?.MoveDown();
        }


        /// <summary>
        /// Unsort and CaptureSort are both enabled by the grid being sorted; Unsort clears the
        /// grid's sort by passing null.
        /// </summary>
        public static bool CanUnsort
        {
            get => DatalogCfgDataGrid.Instance?.IsSorted ?? false;
        }

        private void Unsort()
        {
            if (!CanUnsort) return;
            DatalogCfgDataGrid.Instance?.SetSorting(null);
        }

        public static bool CanCaptureSort
        {
            get => DatalogCfgDataGrid.Instance?.IsSorted ?? false;
        }

        /// <summary>
        /// Passes the grid's SortedDataGridItem method so the tab can read rows in their displayed
        /// order.
        /// </summary>
        private void CaptureSort()
        {
            if (!CanCaptureSort) return;
            if (DatalogCfgDataGrid.Instance == null) return;
            SelectedCfgViewModel?.CaptureSort(DatalogCfgDataGrid.Instance.SortedDataGridItem);
        }


        #endregion

        #region View (Selection) Commands

        /// <summary>
        /// Run after the selected tab or its row selection changes; CanUnsort and CanCaptureSort
        /// are left to SortingChanged.
        /// </summary>
        public void SelectionChanged()
        {
            this.RaisePropertyChanged(nameof(HasCfgViewModel));
            this.RaisePropertyChanged(nameof(IsTabSelected));
            this.RaisePropertyChanged(nameof(CanMoveTabLeft));
            this.RaisePropertyChanged(nameof(CanMoveTabRight));
            this.RaisePropertyChanged(nameof(HasParameter));
            this.RaisePropertyChanged(nameof(SelectedItems));
            this.RaisePropertyChanged(nameof(IsParameterSelected));
            this.RaisePropertyChanged(nameof(CanCommentOut));
            this.RaisePropertyChanged(nameof(CanUncomment));
            this.RaisePropertyChanged(nameof(CanDelete));
            this.RaisePropertyChanged(nameof(CanPaste));
            this.RaisePropertyChanged(nameof(CanMoveUp));
            this.RaisePropertyChanged(nameof(CanMoveDown));
            this.RaisePropertyChanged(nameof(CheckSidSelected));
        }

        public void SortingChanged()
        {
            SelectionChanged();
            this.RaisePropertyChanged(nameof(CanUnsort));
            this.RaisePropertyChanged(nameof(CanCaptureSort));
        }

        private void SelectAll()
        {
            DatalogCfgDataGrid.Instance?.SelectAll();
        }

        private void SelectItem(DatalogCfgParameterViewModel item)
        {
            SelectedCfgViewModel?.SelectItem(item);
        }


        /// <summary>
        /// SortedDataGridItem indexes rows in displayed order: 0 is the first, and SelectLastItem
        /// passes -1 for the last. With no grid or no matching row, nothing happens.
        /// </summary>
        private void SelectFirstItem()
        {
            if (DatalogCfgDataGrid.Instance?.SortedDataGridItem(0) is not DatalogCfgParameterViewModel item) return;
            SelectItem(item);
            ScrollToCurrent();
        }

        private void SelectLastItem()
        {
            if (DatalogCfgDataGrid.Instance?.SortedDataGridItem(-1) is not DatalogCfgParameterViewModel item) return;
            SelectItem(item);
            ScrollToCurrent();
        }

        private void Unselect()
        {
            SelectedCfgViewModel?.SelectItem(null);
        }

        private void ScrollToCurrent()
        {
            SelectedCfgViewModel?.ScrollToCurrent();
        }

        #endregion

        #region Find Commands

        /// <summary>
        /// Opens the find dialog with this view model as its data, but only while a tab is
        /// selected.
        /// </summary>
        private void Find()
        {
            if (!IsTabSelected) return;
            FindDatalogCfgWindow.Show(this, DatalogCfgWindow.Instance);
        }

        // check selected parameters for valid names and report 
        public bool CanCheckSid
        {
            // Checking needs both a loaded Sid name set and a selected tab.
            get => _sidParameterNames != null && SelectedCfgViewModel != null;
        }

        public bool CheckSidSelected
        {
            get => SelectedCfgViewModel?.CheckSidSelected ?? false;
        }

        /// <summary>
        /// Flips checking for the selected tab only, then reruns the check so the row marks follow
        /// at once; the Trace line logs the new state.
        /// </summary>
        private void ToggleCheckSid()
        {
            if (SelectedCfgViewModel == null) return;
            SelectedCfgViewModel.CheckSidSelected = !SelectedCfgViewModel.CheckSidSelected;
            this.RaisePropertyChanged(nameof(CheckSidSelected));
            System.Diagnostics.Trace.WriteLine($"CheckSidSelected:{SelectedCfgViewModel.CheckSidSelected}");
            SelectedCfgViewModel.CheckSid();
        }

        /// <summary>
        /// Only one search mode is used, chosen in this order: text, then error or warning, then
        /// commented-out rows; with none set, nothing happens. The status message names what was
        /// looked for and is narrowed to Error or Warning when only one of the two is set. previous
        /// and WrapAround are passed through to the tab's Find along with the grid's ordered row
        /// lookup.
        /// </summary>
        private void Find(bool previous)
        {
            if (SelectedCfgViewModel == null) return;
            if (DatalogCfgDataGrid.Instance == null) return;
            Predicate<DatalogCfgParameterViewModel>? predicate = null;
            string statusMessage = String.Empty;
            if (FindText)
            {
                if (TextToFind == null) return;
                // Matching ignores case; a row matches when the text appears in its Detail (if
                // FindInDetail) or its Tag (if FindInTag), and a null field never matches.
                predicate = p => (FindInDetail && p.Detail?.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase) == true) ||
                                 (FindInTag && p.Tag?.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase) == true);
                statusMessage = "Search string '" + TextToFind + "' not found";
            }
            else if (FindErrorOrWarning)
            {
                predicate = p => (FindError && p.HasError) || (FindWarning && p.HasWarning);
                statusMessage = "Error or Warning not found";
                if (FindError && !FindWarning)
                {
                    statusMessage = "Error not found";
                }
                else if (!FindError && FindWarning)
                {
                    statusMessage = "Warning not found";
                }
            }
            else if (FindCommentedOut)
            {
                predicate = p => p.IsCommentedOut;
                statusMessage = "No commented-out parameter found";
            }

            if (predicate != null)
            {
                SelectedCfgViewModel.Find(predicate, WrapAround, previous, DatalogCfgDataGrid.Instance.SortedDataGridItem, ScrollToCurrent, statusMessage);
            }
        }

        private bool _findText;

        // property is 'bound' to a CheckBox (two-way)
        public bool FindText
        {
            get => _findText;
            set
            {
                // CanFind depends on all three mode flags and TextToFind, so each of those setters
                // raises it.
                this.RaiseAndSetIfChanged(ref _findText, value);
                this.RaisePropertyChanged(nameof(CanFind));
            }
        }

        private bool _findErrorOrWarning;

        // property is 'bound' to a CheckBox (two-way)
        public bool FindErrorOrWarning
        {
            get => _findErrorOrWarning;
            set
            {
                this.RaiseAndSetIfChanged(ref _findErrorOrWarning, value);
                this.RaisePropertyChanged(nameof(CanFind));
            }
        }

        private bool _findCommentedOut;

        // property is 'bound' to a CheckBox (two-way)
        public bool FindCommentedOut
        {
            get => _findCommentedOut;
            set
            {
                this.RaiseAndSetIfChanged(ref _findCommentedOut, value);
                this.RaisePropertyChanged(nameof(CanFind));
            }
        }

        private string? _textToFind;

        public string? TextToFind
        {
            get => _textToFind;
            set
            {
                // Raises only CanFind, not its own change notice.
                _textToFind = value;
                this.RaisePropertyChanged(nameof(CanFind));
            }
        }

        /// <summary>
        /// Text search needs non-empty text, while the other two modes need no input. Example:
        /// FindText true with empty text and both other modes false gives false.
        /// </summary>
        public bool CanFind
        {
            get => ((FindText && !String.IsNullOrEmpty(TextToFind)) || FindErrorOrWarning) || FindCommentedOut;
        }

        private void FindNext() => Find(false);

        private void FindPrevious() => Find(true);

        private bool NoFindInSelected
        {
            get => !_findInDetail && !_findInTag;
        }

        private bool _findInDetail;

        /// <summary>
        /// The setters keep at least one of detail and tag set: clearing FindInDetail while
        /// FindInTag is false sets it back to true, and while FindInTag is true it stays cleared.
        /// </summary>
        public bool FindInDetail
        {
            get => _findInDetail;
            set
            {
                _findInDetail = value;
                _findInDetail |= NoFindInSelected; // this effectively prevents unchecking
            }
        }

        private bool _findInTag;

        public bool FindInTag
        {
            get => _findInTag;
            set
            {
                _findInTag = value;
                _findInTag |= NoFindInSelected; // this effectively prevents unchecking
            }
        }

        private bool NoFindErrorOrWarningSelected
        {
            get => !_findError && !_findWarning;
        }

        private bool _findError;

        /// <summary>
        /// Same rule for error and warning: clearing one while the other is already false leaves it
        /// true.
        /// </summary>
        public bool FindError
        {
            get => _findError;
            set
            {
                _findError = value;
                _findError |= NoFindErrorOrWarningSelected; // this effectively prevents unchecking
            }
        }

        private bool _findWarning;

        public bool FindWarning
        {
            get => _findWarning;
            set
            {
                _findWarning = value;
                _findWarning |= NoFindErrorOrWarningSelected; // this effectively prevents unchecking
            }
        }

        /// <summary>
        /// Plain property with no change notice.
        /// </summary>
        public bool WrapAround { get; set; }

        #endregion

        #endregion Command Handlers

        /// <summary>
        /// Posts the update to the UI thread so loaders on worker threads may call it; the post is
        /// not awaited, so the value changes after this call returns. Callers pass percentages from
        /// 0 to 100, and 0 clears the bar.
        /// </summary>
        public void SetProgress(double pctProgress)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                PercentProgress = pctProgress;
                this.RaisePropertyChanged(nameof(PercentProgress));
            });
        }
    }
}
