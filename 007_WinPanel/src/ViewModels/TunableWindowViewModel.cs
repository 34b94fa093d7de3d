/*
 * Backs the tunable window. It keeps an ordered collection of tabs and tracks which one is
 * selected; each tab is a TunableListViewModel that is either an editable tunable list or a
 * comparison view. Opening, creating, comparing or extracting modifications adds a tab and selects
 * it. Every selection or sort change re-raises the computed Can* and menu-text properties the view
 * binds to, because those read live state and raise no notifications of their own. Editing,
 * selection, sorting and find requests go to the selected list view model, using the static
 * TunableDataGrid.Instance for the rows in displayed order and for the row selection. Retrieve,
 * send, recent files and message reports go through MainWindowViewModel.Instance, and file loading
 * reports progress back through SetProgress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ReactiveUI;
using WinPanel.Views;

namespace WinPanel.ViewModels
{
    public class TunableWindowViewModel : ViewModelBase
    {
        public ReactiveCommand<Unit, Unit> ShowWinPanelCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowDatalogCfgWindowCommand { get; }

        public ReactiveCommand<Unit, Unit> RetrieveTunablesCommand { get; }

        /// <summary>
        /// Has no change notification of its own; SetProgress raises it explicitly after assigning
        /// on the UI thread.
        /// </summary>
        public double PercentProgress { get; set; }

        public ReactiveCommand<Unit, Unit> NewCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentCommand { get; }

        /// <summary>
        /// Shares one recent-files collection with the main window, so files opened or saved here
        /// appear in both places.
        /// </summary>
        public static ObservableCollection<string> RecentFiles
        {
            get { return MainWindowViewModel.Instance.RecentTunableFiles; }
        }

        public ReactiveCommand<Unit, Unit> SaveCommand { get; }
        public ReactiveCommand<Unit, Unit> SaveAsCommand { get; }

        public TunableListViewModel SelectedListViewModel
        {
            get { return _selectedListViewModel; }
            // The field is assigned before the column update because IsCompareView reads the new
            // value. The compare view and the list view get their own column visibility sets.
            // SelectionChanged then refreshes every dependent Can* binding.
            set
            {
                _selectedListViewModel = value;
                ColumnVisibilityConverter.Update(_columnVisibilityDescriptors, IsCompareView);
                this.RaisePropertyChanged();
                SelectionChanged();
            }
        }

        private TunableListViewModel _selectedListViewModel;

        public ReactiveCommand<Unit, Unit> MoveTabLeftCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveTabRightCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseSelectedCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseNonSelectedCommand { get; }

        /// <summary>
        /// Tab order follows this collection. MoveTabLeft and MoveTabRight reorder it, and Remove
        /// picks the neighbour to select from it.
        /// </summary>
        public ObservableCollection<TunableListViewModel> TunableListViewModels { get; } = new ObservableCollection<TunableListViewModel>();

        public ReactiveCommand<Unit, Unit> CloseWindowCommand { get; }

        /// <summary>
        /// Set only once every tab has been closed or saved. It lets the second Close call in
        /// OnClosing pass through instead of prompting again.
        /// </summary>
        private bool _closeConfirmed = false;

        public ReactiveCommand<Unit, Unit> EditValueCommand { get; }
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

        public ReactiveCommand<Unit, Unit> FindCommand { get; }
        public ReactiveCommand<Unit, Unit> FindNextCommand { get; }
        public ReactiveCommand<Unit, Unit> FindPreviousCommand { get; }

        public ReactiveCommand<Unit, Unit> ModificationsCommand { get; }
        public ReactiveCommand<Unit, Unit> SetCompareBaselineCommand { get; }
        public ReactiveCommand<Unit, Unit> CompareCommand { get; }

        /// <summary>
        /// Reads the grid's live row selection, or null when no grid exists. It is static because
        /// it does not depend on which tab is selected.
        /// </summary>
        public static IList SelectedItems => TunableDataGrid.Instance?.SelectedItems;

        public static bool CanRetrieveTunables => MainWindowViewModel.Instance.CanRetrieveTunables;

        /// <summary>
        /// The comparison against false makes a null SelectedListViewModel count as not sendable.
        /// With no tab, the null-conditional yields null, and null == false is false.
        /// </summary>
        public bool CanSendTunables => MainWindowViewModel.Instance.CanSendTunables && SelectedListViewModel?.IsCompareView == false;

        public bool IsTabSelected => SelectedListViewModel != null;

        public bool CanCloseSelected => IsTabSelected;

        /// <summary>
        /// Closing the others needs at least two tabs; with one tab there is nothing to close.
        /// </summary>
        public bool CanCloseNonSelected => IsTabSelected && TunableListViewModels.Count > 1;

        /// <summary>
        /// A null SelectedItems gives null &gt; 0, which is false, so no grid means nothing is
        /// selected.
        /// </summary>
        public static bool IsTunableSelected => SelectedItems?.Count > 0;

        public bool HasTunable => SelectedListViewModel?.HasTunable ?? false;

        public bool CanEdit => IsTunableListView;
        public bool CanDelete => CanEdit && IsTunableSelected;
        /// <summary>
        /// Paste depends on the clipboard cache, which raises no notifications, so CopySelection
        /// raises CanPaste by hand.
        /// </summary>
        public bool CanPaste => CanEdit && _clipCache.Count > 0;

        /// <summary>
        /// Holds clones of the last copied or cut tunables, not the grid's own items. It keeps its
        /// contents across tab switches, so items can be pasted into another list.
        /// </summary>
        private readonly List<Tunable> _clipCache = new List<Tunable>();
        /// <summary>
        /// Shared between list and compare views. Its contents are re-established from the grid
        /// columns each time ColumnVisibilityDescriptors is read.
        /// </summary>
        private readonly ObservableCollection<string> _columnVisibilityDescriptors = new ObservableCollection<string>();
        /// <summary>
        /// Persisted column visibility flags. The default is sixteen flags with only the fourth set
        /// to false.
        /// </summary>
        private static readonly Property<bool[]> COLUMN_VISIBLITIES = new Property<bool[]>("ColumnVisibilities", new bool[] { true, true, true, false, true, true, true, true, true, true, true, true, true, true, true, true });
        public static readonly PropertyGroup PROPERTIES = new PropertyGroup(nameof(TunableWindow), COLUMN_VISIBLITIES);

        /// <summary>
        /// Set by the constructor, so the most recently constructed instance is the one other code
        /// reaches.
        /// </summary>
        public static TunableWindowViewModel Instance { get; private set; }

        /// <summary>
        /// The method group conversion for CloseWindowCommand dereferences TunableWindow.Instance
        /// immediately. The window therefore has to exist before this view model is built.
        /// </summary>
        public TunableWindowViewModel()
        {
            Instance = this;

            ShowWinPanelCommand = ReactiveCommand.Create(ShowWinPanel);
            ShowDatalogCfgWindowCommand = ReactiveCommand.Create(ShowDatalogCfgWindow);
            RetrieveTunablesCommand = ReactiveCommand.Create(RetrieveTunables);
            NewCommand = ReactiveCommand.Create(New);
            OpenCommand = ReactiveCommand.CreateFromTask(Open);
            OpenRecentCommand = ReactiveCommand.CreateFromTask<string>(Open);
            SaveCommand = ReactiveCommand.CreateFromTask(Save);
            SaveAsCommand = ReactiveCommand.CreateFromTask(SaveAs);

            MoveTabLeftCommand = ReactiveCommand.Create(MoveTabLeft);
            MoveTabRightCommand = ReactiveCommand.Create(MoveTabRight);
            CloseSelectedCommand = ReactiveCommand.CreateFromTask(CloseSelectedTunableList);
            CloseNonSelectedCommand = ReactiveCommand.CreateFromTask(CloseNonSelectedTunableLists);
            CloseWindowCommand = ReactiveCommand.Create(new Action(TunableWindow.Instance.Close));

            EditValueCommand = ReactiveCommand.Create(EditSelectedItem);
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

            FindCommand = ReactiveCommand.Create(Find);
            FindNextCommand = ReactiveCommand.Create(FindNext);
            FindPreviousCommand = ReactiveCommand.Create(FindPrevious);

            // Default search: text matched in the full name only, errors and warnings both enabled
            // for the error search, and the search wraps at the ends.
            FindText = true;
            FindErrorOrWarning = false;
            FindModification = false;
            FindError = true;
            FindWarning = true;
            FindInFullName = true;
            FindInCategory = false;
            FindInBlock = false;
            FindInField = false;
            WrapAround = true;

            ModificationsCommand = ReactiveCommand.Create(CreateModificationsList);
            SetCompareBaselineCommand = ReactiveCommand.Create(SetCompareBaseline);
            CompareCommand = ReactiveCommand.CreateFromTask(Compare);

            ToggleColumnVisibilityCommand = ReactiveCommand.Create<string>(ToggleColumnVisibility);

            SendTunablesCommand = ReactiveCommand.Create(SendTunables);
        }

        /// <summary>
        /// Copies the current visibility selections back into the persisted property so they are
        /// saved with the application settings.
        /// </summary>
        public void UpdateApplicationProperties()
        {
            ColumnVisibilityConverter.StoreVisibilitySelections(_columnVisibilityDescriptors, COLUMN_VISIBLITIES);
        }

        private void ShowWinPanel()
        {
            MainWindow mainwin = MainWindow.Instance;
            if (mainwin is not null)
            {
                Window_.ShowWindow(mainwin);
            }
        }

        private void ShowDatalogCfgWindow()
        {
            Window_.ShowWindow(DatalogCfgWindow.GetOrCreate());
        }

        /// <summary>
        /// These properties depend on tab count and position, which change with adds, removes and
        /// moves but not with selection. Each list is also told to re-evaluate its CanClose.
        /// </summary>
        private void RaiseTabChanged()
        {
            this.RaisePropertyChanged("CanMoveTabLeft");
            this.RaisePropertyChanged("CanMoveTabRight");
            this.RaisePropertyChanged("CanCloseSelected");
            this.RaisePropertyChanged("CanCloseNonSelected");

            foreach (TunableListViewModel list in TunableListViewModels)
                list.RaisePropertyChanged("CanClose");
        }

        /// <summary>
        /// New tabs always go to the end and become the selected tab.
        /// </summary>
        private void Add(TunableListViewModel listViewModel)
        {
            TunableListViewModels.Add(listViewModel);
            SelectedListViewModel = listViewModel;
            this.RaisePropertyChanged(nameof(SelectedListViewModel));
            RaiseTabChanged();
        }

        /// <summary>
        /// The neighbour index is computed before removal, while the selected tab is still in the
        /// collection. Example with three tabs: closing the selected tab at index 2 gives min(2, 1)
        /// = 1, the new last tab. Closing the one at index 0 gives min(0, 1) = 0, the tab that
        /// slides into its place. With a single tab the result is min(0, -1) = -1, so no new
        /// selection is made. Closing a tab that is not selected leaves idx at -1 and keeps the
        /// current selection.
        /// </summary>
        private void Remove(TunableListViewModel listViewModel)
        {
            if (!CanCloseSelected)
            {
                return;
            }

            int idx = -1;
            if (listViewModel == SelectedListViewModel)
            {
                idx = Math.Min(TunableListViewModels.IndexOf(SelectedListViewModel), TunableListViewModels.Count - 2);
            }
            TunableListViewModels.Remove(listViewModel);
            if (idx > -1)
            {
                SelectedListViewModel = TunableListViewModels[idx];
            }
            RaiseTabChanged();
        }

        /// <summary>
        /// Runs the main window's command instead of a local copy, so both windows drive the same
        /// command instance. The Subscribe call is needed because ReactiveCommand.Execute does
        /// nothing until it is subscribed.
        /// </summary>
        private void RetrieveTunables()
        {
            if (CanRetrieveTunables)
            {
                // TunableWindowViewModel and MainWindowViewModel must be synchronized to make Stop effective
                MainWindowViewModel.Instance.RetrieveTunablesCommand.Execute().Subscribe();
            }
        }

        private void New()
        {
            Add(TunableListViewModel.CreateNew());
        }

        /// <summary>
        /// Any name that does not end in ".tc_comp" (case-insensitive) opens as a tunable list,
        /// including ".tc" and every other extension; only ".tc_comp" opens as a comparison.
        /// Loading runs on a thread-pool task, which is why progress comes back through
        /// SetProgress. A failure is reported as an error message rather than thrown, and the
        /// progress bar is reset either way.
        /// </summary>
        public async Task Open(string fileName)
        {
            if (fileName.EndsWith(".tc", StringComparison.OrdinalIgnoreCase) || !fileName.EndsWith(".tc_comp", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Add(await Task.Run(() => TunableListViewModel.OpenFile(fileName, SetProgress)));
                    // Clears any carried-over row selection, then selects and scrolls to the first
                    // row in displayed order. Comparisons skip this step.
                    Unselect();
                    SelectFirstItem();
                    // A file is recorded as recent only after it loads successfully.
                    MainWindowViewModel.Instance.AddNewRecentTunableFile(fileName);
                }
                catch (Exception ex)
                {
                    MainWindowViewModel.ReportMessage($"Could not open tunable list '{fileName}':\n{ex.Message}",
                        Message.Category.Error, nameof(TunableWindowViewModel), TunableWindow.Instance);
                }
            }
            else
            {
                try
                {
                    Add(await Task.Run(() => TunableListViewModel.OpenComparison(fileName, SetProgress)));
                    MainWindowViewModel.Instance.AddNewRecentTunableFile(fileName);
                }
                catch (Exception ex)
                {
                    MainWindowViewModel.ReportMessage($"Could not open tunable comparison '{fileName}':\n{ex.Message}",
                        Message.Category.Error, nameof(TunableWindowViewModel), TunableWindow.Instance);
                }
            }
            SetProgress(0);
        }

        /// <summary>
        /// Offers only the ".tc" filter, so the picker hides comparison files.
        /// </summary>
        public async Task OpenTunableListsOnly()
        {
            await Open(new[] { TunableListFilter });
        }

        private async Task Open()
        {
            await Open(new[] { TunableFilesFilter, TunableListFilter, TunableComparisonFilter, FilePickerFileTypes.All });
        }

        /// <summary>
        /// Every chosen file is opened one after another and awaited, so the progress bar tracks a
        /// single load at a time. Loads that fail are reported and skipped without stopping the
        /// rest.
        /// </summary>
        private async Task Open(FilePickerFileType[] filter)
        {
            IStorageFolder startLocation = await TunableWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(TC2_0_File.CacheDirectory);

            var files = await TunableWindow.Instance.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title = "Open Tunable list",
                    FileTypeFilter = filter,
                    SuggestedStartLocation = startLocation,
                    AllowMultiple = true,
                });

            // A cancelled picker returns null or an empty list; both mean nothing to open.
            if (files is null || files.Count == 0)
            {
                return;
            }

            foreach (var file in files)
            {
                await Open(file.Path.LocalPath);
            }
            SetProgress(0);
        }

        /// <summary>
        /// Fills the list box with the names of the non-comparison tabs and returns those tabs in
        /// the same order. Item i in the box therefore corresponds to entry i in the returned list.
        /// Edited lists get a trailing " *". The box pre-selects the current tab only when it is
        /// one of the listed ones.
        /// </summary>
        public List<TunableListViewModel> UpdateSendListBox(ListBox listBox)
        {
            List<TunableListViewModel> listViewModels = new List<TunableListViewModel>();
            listBox.Items.Clear();

            foreach (var list in TunableListViewModels)
            {
                if (list.IsCompareView)
                {
                    continue;
                }

                string name = list.Name;
                if (list.IsEdited)
                    name += " *";

                listViewModels.Add(list);
                listBox.Items.Add(name);
                if (list == SelectedListViewModel)
                {
                    listBox.SelectedIndex = listBox.Items.Count - 1;
                }
            }

            return listViewModels;
        }

        public void AddNewTunableList(TunableList list, string defaultFileName)
        {
            Add(TunableListViewModel.OpenNew(list, defaultFileName));
        }


        /// <summary>
        /// Raised by name because each of these is computed from the selected tab, the grid
        /// selection or the clipboard and has no notification of its own.
        /// </summary>
        public void SelectionChanged()
        {
            RaiseCompareMenuItemPropertiesChanged();

            this.RaisePropertyChanged("HasListView");
            this.RaisePropertyChanged("IsTabSelected");
            this.RaisePropertyChanged("CanMoveTabLeft");
            this.RaisePropertyChanged("CanMoveTabRight");
            this.RaisePropertyChanged("CanCloseSelected");
            this.RaisePropertyChanged("HasTunable");
            this.RaisePropertyChanged("SelectedItems");
            this.RaisePropertyChanged("IsTunableSelected");
            this.RaisePropertyChanged("CanEdit");
            this.RaisePropertyChanged("CanEditValue");
            this.RaisePropertyChanged("CanDelete");
            this.RaisePropertyChanged("CanPaste");
            this.RaisePropertyChanged("CanMoveUp");
            this.RaisePropertyChanged("CanMoveDown");
            this.RaisePropertyChanged("CanSendTunables");
        }

        /// <summary>
        /// Sorting changes which rows are first and last and whether the grid is sorted. The move
        /// and unsort properties are refreshed along with the selection-dependent ones.
        /// </summary>
        public void SortingChanged()
        {
            SelectionChanged();
            this.RaisePropertyChanged("CanUnsort");
            this.RaisePropertyChanged("CanCaptureSort");
        }

        /// <summary>
        /// FilePath.Split takes the suggested name by reference and returns the start folder for
        /// the picker, with TC2_0_File.CacheDirectory as its second argument. The suggestion and
        /// the returned name both go through EnsureExtension with ".tc". When the picker is
        /// cancelled the path passed on is null, and callers treat a null or empty result as
        /// cancelled.
        /// </summary>
        private static async Task<string> QuerySaveFileName(string suggestedFileName)
        {
            string directoryName = FilePath.Split(ref suggestedFileName, TC2_0_File.CacheDirectory);
            IStorageFolder startLocation = await TunableWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(directoryName);

            var file = await TunableWindow.Instance.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Save Tunable list",
                    FileTypeChoices = new[] { TunableListFilter },
                    SuggestedFileName = FilePath.EnsureExtension(suggestedFileName, ".tc"),
                    SuggestedStartLocation = startLocation,
                });

            return FilePath.EnsureExtension(file?.Path.LocalPath,".tc");
        }

        /// <summary>
        /// Same flow as QuerySaveFileName, but it offers only the comparison filter and uses the
        /// ".tc_comp" extension.
        /// </summary>
        private static async Task<string> QuerySaveComparisonFileName(string suggestedFileName)
        {
            string directoryName = FilePath.Split(ref suggestedFileName, TC2_0_File.CacheDirectory);
            IStorageFolder startLocation = await TunableWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(directoryName);

            var file = await TunableWindow.Instance.StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = "Save Tunable comparison",
                    FileTypeChoices = new[] { TunableComparisonFilter },
                    SuggestedFileName = FilePath.EnsureExtension(suggestedFileName, ".tc_comp"),
                    SuggestedStartLocation = startLocation,
                });

            return FilePath.EnsureExtension(file?.Path.LocalPath, ".tc_comp");
        }

        /// <summary>
        /// A tab that has never been saved has no FileName, so it goes through the Save As dialog.
        /// Otherwise it saves in place, passing null where SaveAs passes the chosen name.
        /// </summary>
        public async Task Save()
        {
            if (SelectedListViewModel == null)
                return;

            if (SelectedListViewModel.FileName == null)
                await SaveAs();
            else
                await SelectedListViewModel.Save(null);
        }

        private async Task SaveAs()
        {
            if (SelectedListViewModel == null)
                return;

            string fileName;
            // Comparisons suggest only their own FileName. Lists fall back to DefaultFileName when
            // they have none.
            if (IsCompareView)
            {
                fileName = await QuerySaveComparisonFileName(SelectedListViewModel.FileName);
            }
            else
            {
                fileName = await QuerySaveFileName(SelectedListViewModel.FileName ?? SelectedListViewModel.DefaultFileName);
            }

            if (string.IsNullOrEmpty(fileName))
                return;
            await SelectedListViewModel.Save(fileName);
            // The file is added to the recent list only after the save call returns.
            MainWindowViewModel.Instance.AddNewRecentTunableFile(fileName);
        }

        /// <summary>
        /// Returns the selected tab's index through idx, and whether it can move. Left needs idx
        /// &gt; 0; right needs 0 &lt;= idx &lt; Count - 1. Example with three tabs: index 2 can
        /// move left but not right.
        /// </summary>
        private bool CheckMoveTab(bool left, out int idx) 
        {
            idx = -1;
            if (SelectedListViewModel == null)
            {
                return false;
            }
            idx = TunableListViewModels.IndexOf(SelectedListViewModel);
            return left ? idx > 0 : idx > -1 && idx < TunableListViewModels.Count - 1;
        }

        public bool CanMoveTabLeft => CheckMoveTab(true, out _);
        public bool CanMoveTabRight => CheckMoveTab(false, out _);

        private void MoveTabLeft()
        {
            if (!CheckMoveTab(true, out int idx))
            {
                return;
            }
            TunableListViewModels.Move(idx, idx - 1);
            // Reselects the moved tab so that the setter raises the position-dependent properties.
            SelectedListViewModel = TunableListViewModels[idx - 1];
        }

        private void MoveTabRight()
        {
            if (!CheckMoveTab(false, out int idx))
            {
                return;
            }
            TunableListViewModels.Move(idx, idx + 1);
            SelectedListViewModel = TunableListViewModels[idx + 1];
        }

        /// <summary>
        /// Returns true only when the tab was actually removed. An edited list asks first. Save
        /// with no file name opens the picker with no suggestion, and a cancelled picker keeps the
        /// tab. Cancel, or any unrecognised response, also keeps it. DontSave discards the edits.
        /// </summary>
        public async Task<bool> CloseTunableList(TunableListViewModel listViewModel)
        {
            if (listViewModel.IsEdited)
            {
                QuerySaveWindow.Response response = await QuerySaveWindow.ShowAsync(
                    $"Do you wish to save tunable list\n'{listViewModel.Name}'?",
                    TunableWindow.Instance);
                switch (response)
                {
                    case QuerySaveWindow.Response.Save:
                        if (listViewModel.FileName == null)
                        {
                            string fileName = await QuerySaveFileName(null);
                            if (string.IsNullOrEmpty(fileName))
                            {
                                return false;
                            }
                            await listViewModel.Save(fileName);
                        }
                        else
                        {
                            await listViewModel.Save(null);
                        }
                        // A failed save keeps the list open.
                        if (listViewModel.IsEdited)
                        {
                            return false;
                        }
                        break;
                    case QuerySaveWindow.Response.Cancel:
                    default:
                        return false;
                    case QuerySaveWindow.Response.DontSave:
                        break;
                }
            }
            Remove(listViewModel);
            // Closing the baseline tab also clears the baseline, so CanCompare and the menu text
            // stop referring to a removed tab.
            if (_compareBaselineListViewModel == listViewModel)
            {
                _compareBaselineListViewModel = null;
            }
            return true;
        }

        private async Task CloseSelectedTunableList()
        {
            if (!CanCloseSelected)
            {
                return;
            }
            if (SelectedListViewModel == null)
            {
                return;
            }
            await CloseTunableList(SelectedListViewModel);
        }

        /// <summary>
        /// Works on a copy because Remove changes TunableListViewModels. These tabs are removed
        /// directly, without the per-list save prompt used by CloseTunableList. The single yes/no
        /// question appears only if some of them hold tunables.
        /// </summary>
        private async Task CloseNonSelectedTunableLists()
        {
            if (!CanCloseSelected)
            {
                return;
            }

            TunableListViewModel selectedList = SelectedListViewModel;
            if (selectedList == null)
            {
                return;
            }
            var nonSelectedCfgs = new List<TunableListViewModel>(TunableListViewModels);
            nonSelectedCfgs.Remove(selectedList);

            // Confirm only if there will be any loss
            if (nonSelectedCfgs.Exists((TunableListViewModel list) => list.HasTunable))
            {
                var response = await YesNoWindow.ShowAsync(
                $"Are you sure you want to close all tunable lists except '{selectedList.Name}'?", Message.Category.InfoQ);
                switch (response)
                {
                    case YesNoWindow.Response.Yes:
                        break;
                    case YesNoWindow.Response.No:
                    default:
                        return;
                }
            }

            nonSelectedCfgs.ForEach((p) => Remove(p));
        }

        /// <summary>
        /// The close is cancelled up front because the event cannot wait for the asynchronous save
        /// prompts. Each tab is then closed in turn from a copy of the collection, since closing
        /// removes it. The first cancelled prompt stops the loop and leaves the remaining tabs and
        /// the window open. Once all tabs are closed, _closeConfirmed makes the repeated Close call
        /// skip this handler.
        /// </summary>
        public async Task OnClosing(WindowClosingEventArgs e)
        {
            if (_closeConfirmed)
            {
                return;
            }
            e.Cancel = true;

            var tunableLists = new List<TunableListViewModel>(TunableListViewModels);
            foreach (var list in tunableLists)
            {
                bool cancelled = !await CloseTunableList(list);
                if (cancelled)
                {
                    return;
                }
            }

            e.Cancel = false;
            _closeConfirmed = true;
            TunableWindow.Instance.Close();
        }

        public bool CanEditValue => CanEdit && IsTunableSelected;

        /// <summary>
        /// Brings the current row into view before starting the in-grid edit.
        /// </summary>
        private void EditSelectedItem()
        {
            if (!CanEditValue)
            {
                return;
            }
            if (TunableDataGrid.Instance == null)
            {
                return;
            }

            ScrollToCurrent();
            TunableDataGrid.Instance.EditValue();
        }

        /// <summary>
        /// The delete guard is checked first, so a cut is never a copy without the delete. It also
        /// means the clipboard is only replaced when the row can be removed.
        /// </summary>
        private void CutSelection()
        {
            if (!CanDelete)
            {
                return;
            }
            CopySelection();
            DeleteSelection();
        }

        /// <summary>
        /// The previous clipboard is replaced, not appended to. Clones are stored so that later
        /// edits to the original tunables leave the clipboard unchanged. Every selected item must
        /// be a TunableViewModel for the foreach cast to succeed.
        /// </summary>
        private void CopySelection()
        {
            if (!IsTunableSelected)
            {
                return;
            }
            if (SelectedItems is null)
            {
                return;
            }

            _clipCache.Clear();
            foreach (TunableViewModel item in SelectedItems)
            {
                _clipCache.Add(item.Tunable.Clone());
            }
            this.RaisePropertyChanged("CanPaste");
        }

        /// <summary>
        /// The same cache can be pasted repeatedly; pasting does not clear it.
        /// </summary>
        private void Paste()
        {
            if (!CanPaste)
            {
                return;
            }
            SelectedListViewModel?.Paste(_clipCache);
        }

        private void DeleteSelection()
        {
            if (!CanDelete)
            {
                return;
            }
            SelectedListViewModel?.Delete();
        }

        /// <summary>
        /// Move availability comes from the selected list and is refreshed through SelectionChanged
        /// and SortingChanged.
        /// </summary>
        public bool CanMoveUp => SelectedListViewModel?.CanMoveUp ?? false;

        private void MoveUp()
        {
            SelectedListViewModel?.MoveUp();
        }

        public bool CanMoveDown => SelectedListViewModel?.CanMoveDown ?? false;

        private void MoveDown()
        {
            SelectedListViewModel?.MoveDown();
        }

        /// <summary>
        /// Both unsorting and capturing need the grid to be sorted. They read the grid directly, so
        /// SortingChanged has to re-raise them.
        /// </summary>
        public static bool CanUnsort => TunableDataGrid.Instance?.IsSorted ?? false;

        private void Unsort()
        {
            if (!CanUnsort)
            {
                return;
            }
            // Passing null clears the grid's sort, returning the rows to the list's own order.
            TunableDataGrid.Instance?.SetSorting(null);
        }

        public static bool CanCaptureSort => TunableDataGrid.Instance?.IsSorted ?? false;

        private void CaptureSort()
        {
            if (!CanCaptureSort)
            {
                return;
            }
            if (TunableDataGrid.Instance == null)
            {
                return;
            }

            // Passes the grid's SortedDataGridItem method as a delegate, so the list can read the
            // rows in their displayed order.
            SelectedListViewModel?.CaptureSort(TunableDataGrid.Instance.SortedDataGridItem);
        }

        private void SelectAll()
        {
            TunableDataGrid.Instance?.SelectAll();
        }

        private void SelectItem(TunableViewModel item)
        {
            SelectedListViewModel?.SelectItem(item);
        }

        /// <summary>
        /// Picks the row at displayed position 0, not the list's own first item. A missing grid or
        /// a non-tunable row ends the pattern match, and nothing is selected.
        /// </summary>
        private void SelectFirstItem()
        {
            if (TunableDataGrid.Instance?.SortedDataGridItem(0) is not TunableViewModel firstItem)
            {
                return;
            }
            SelectItem(firstItem);
            ScrollToCurrent();
        }

        /// <summary>
        /// Same as SelectFirstItem, but it requests index -1 from SortedDataGridItem.
        /// </summary>
        private void SelectLastItem()
        {
            if (TunableDataGrid.Instance?.SortedDataGridItem(-1) is not TunableViewModel lastItem)
            {
                return;
            }
            SelectItem(lastItem);
            ScrollToCurrent();
        }

        private void Unselect()
        {
            SelectedListViewModel?.SelectItem(null);
        }

        private void ScrollToCurrent()
        {
            SelectedListViewModel?.ScrollToCurrent();
        }

        private void Find()
        {
            if (!IsTabSelected)
            {
                return;
            }

            FindTunableWindow.Show(this, TunableWindow.Instance);
        }

        /// <summary>
        /// The mode is chosen in priority order: text first, then error or warning, then
        /// modification. If none is enabled no predicate is built and nothing happens. The rows are
        /// walked through the grid's displayed order, and ScrollToCurrent is handed over so a match
        /// is brought into view. The failure message goes to the list's Find for when nothing
        /// matches.
        /// </summary>
        private void Find(bool previous)
        {
            if (SelectedListViewModel == null)
            {
                return;
            }
            if (TunableDataGrid.Instance == null)
            {
                return;
            }

            Predicate<TunableViewModel> predicate = null;
            string failureMessage = string.Empty;

            if (FindText)
            {
                // Only null is rejected here. An empty string would match every row, since
                // Contains with an empty string is true, but CanFind reports false for that case.
                if (TextToFind == null)
                {
                    return;
                }
                // A row matches if any enabled field contains the text, ignoring case. Null fields
                // are skipped, not treated as non-matching errors.
                predicate = t =>
                {
                    return
                        (FindInFullName && t.FullName != null && t.FullName.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase)) ||
                        (FindInCategory && t.Category != null && t.Category.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase)) ||
                        (FindInBlock && t.BlockName != null && t.BlockName.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase)) ||
                        (FindInField && t.FieldName != null && t.FieldName.Contains(TextToFind, StringComparison.InvariantCultureIgnoreCase));
                };
                failureMessage = $"Search string '{TextToFind}' not found";
            }
            else if (FindErrorOrWarning)
            {
                predicate = t =>
                    (FindError && t.HasError) ||
                    (FindWarning && t.HasWarning);
                failureMessage = "Error or Warning not found";
                // The message names only what was searched. Example: errors on and warnings off
                // gives "Error not found".
                if (FindError && !FindWarning)
                {
                    failureMessage = "Error not found";
                }
                else if (!FindError && FindWarning)
                {
                    failureMessage = "Warning not found";
                }
            }
            else if (FindModification)
            {
                predicate = t => t.IsModified;
                failureMessage = "No modified tunable found";
            }
            if (predicate != null)
            {
                SelectedListViewModel.Find(predicate, WrapAround, previous, TunableDataGrid.Instance.SortedDataGridItem, ScrollToCurrent, failureMessage);
            }
        }

        private bool _findText;
        public bool FindText
        {
            get => _findText;
            set
            {
                this.RaiseAndSetIfChanged(ref _findText, value);
                this.RaisePropertyChanged("CanFind");
            }
        }

        private bool _findErrorOrWarning;
        public bool FindErrorOrWarning
        {
            get => _findErrorOrWarning;
            set
            {
                this.RaiseAndSetIfChanged(ref _findErrorOrWarning, value);
                this.RaisePropertyChanged("CanFind");
            }
        }

        private bool _findModification;
        public bool FindModification
        {
            get => _findModification;
            set
            {
                this.RaiseAndSetIfChanged(ref _findModification, value);
                this.RaisePropertyChanged("CanFind");
            }
        }

        private string _textToFind;
        /// <summary>
        /// Raises only CanFind, not a change for TextToFind itself.
        /// </summary>
        public string TextToFind
        {
            get => _textToFind;
            set
            {
                _textToFind = value;
                this.RaisePropertyChanged("CanFind");
            }
        }

        /// <summary>
        /// Text mode needs non-empty text. The other two modes need no input.
        /// </summary>
        public bool CanFind => (FindText && !string.IsNullOrEmpty(TextToFind)) || FindErrorOrWarning || FindModification;

        private void FindNext()
        {
            Find(false);
        }

        private void FindPrevious()
        {
            Find(true);
        }

        private bool _findInFullName;
        /// <summary>
        /// Full-name search excludes the other fields. Setting it to true clears category, block
        /// and field; setting it to false turns all three on.
        /// </summary>
        public bool FindInFullName
        {
            get => _findInFullName;
            set
            {
                _findInFullName = value;
                _findInCategory = !_findInFullName;
                _findInBlock = !_findInFullName;
                _findInField = !_findInFullName;
                this.RaisePropertyChanged("FindInCategory");
                this.RaisePropertyChanged("FindInBlock");
                this.RaisePropertyChanged("FindInField");
            }
        }

        private bool _findInCategory;
        public bool FindInCategory
        {
            get => _findInCategory;
            set
            {
                // Full name is turned back on exactly when category, block and field are all off.
                // Example: setting FindInCategory to true with the others off makes FindInFullName
                // false, and setting it back to false makes FindInFullName true again.
                _findInCategory = value;
                _findInFullName = !_findInCategory && !_findInBlock && !_findInField ;
                this.RaisePropertyChanged("FindInFullName");
            }
        }

        private bool _findInBlock;
        public bool FindInBlock
        {
            get => _findInBlock;
            set
            {
                _findInBlock = value;
                _findInFullName = !_findInCategory && !_findInBlock && !_findInField;
                this.RaisePropertyChanged("FindInFullName");
            }
        }

        private bool _findInField;
        public bool FindInField
        {
            get => _findInField;
            set
            {
                _findInField = value;
                _findInFullName = !_findInCategory && !_findInBlock && !_findInField;
                this.RaisePropertyChanged("FindInFullName");
            }
        }

        private bool _findError;
        private bool _findWarning;

        /// <summary>
        /// Used by the two setters below so that at least one of error or warning always stays
        /// enabled.
        /// </summary>
        private bool NoFindErrorOrWarningSelected => !_findError && !_findWarning;

        public bool FindError
        {
            get => _findError;
            // Turning errors off while warnings are already off forces errors back on. Neither
            // setter raises a change notification.
            set
            {
                _findError = value;
                _findError |= NoFindErrorOrWarningSelected;
            }
        }

        public bool FindWarning
        {
            get => _findWarning;
            // Mirrors FindError: warnings cannot be turned off while errors are off.
            set
            {
                _findWarning = value;
                _findWarning |= NoFindErrorOrWarningSelected;
            }
        }

        public bool WrapAround { get; set; }

        /// <summary>
        /// Rebuilt from the current grid columns and persisted flags on every read. The
        /// IsCompareView argument passes in whether the selected tab is a comparison.
        /// </summary>
        public ObservableCollection<string> ColumnVisibilityDescriptors
        {
            get
            {
                ColumnVisibilityConverter.Establish(_columnVisibilityDescriptors, TunableDataGrid.Instance?.Columns, COLUMN_VISIBLITIES, IsCompareView);
                return _columnVisibilityDescriptors;
            }
        }

        public ReactiveCommand<string, Unit> ToggleColumnVisibilityCommand { get; }

        private void ToggleColumnVisibility(string descriptor)
        {
            ColumnVisibilityConverter.Toggle(descriptor, _columnVisibilityDescriptors, COLUMN_VISIBLITIES, IsCompareView);
        }

        /// <summary>
        /// Only tunable lists can produce a modifications tab. The result of the selected list's
        /// Modifications is added as a new tab and selected.
        /// </summary>
        private void CreateModificationsList()
        {
            if (SelectedListViewModel == null)
            {
                return;
            }
            if (!IsTunableListView)
            {
                return;
            }
            Add(SelectedListViewModel.Modifications);
        }

        /// <summary>
        /// Menu headers and baseline markers depend on both the selected tab and the baseline, so
        /// they are refreshed after either one changes.
        /// </summary>
        private void RaiseCompareMenuItemPropertiesChanged()
        {
            this.RaisePropertyChanged("SetCompareBaselineMenuHeaderText");
            this.RaisePropertyChanged("IsTunableListView");
            this.RaisePropertyChanged("IsCompareView");
            this.RaisePropertyChanged("CompareMenuHeaderText");
            this.RaisePropertyChanged("CanCompare");
            foreach (var list in TunableListViewModels)
            {
                list.RaisePropertyChanged("IsCompareBaseline");
            }
        }

        public bool HasListView => SelectedListViewModel != null;

        public bool IsTunableListView => SelectedListViewModel != null && !SelectedListViewModel.IsCompareView;

        public bool IsCompareView => SelectedListViewModel != null && SelectedListViewModel.IsCompareView;

        /// <summary>
        /// A null tab is never the baseline, even while no baseline is set.
        /// </summary>
        public bool IsCompareBaseline(TunableListViewModel tunableListViewModel) => tunableListViewModel is not null && tunableListViewModel == _compareBaselineListViewModel;

        /// <summary>
        /// The underscore marks the menu access key. The text switches between clearing and setting
        /// depending on whether the selected tab is the baseline.
        /// </summary>
        public string SetCompareBaselineMenuHeaderText => IsCompareBaseline(SelectedListViewModel) ? $"Clear current Compare _Baseline ('{SelectedListViewModel?.Name}')" : $"Make current tab ('{SelectedListViewModel?.Name}') Compare _Baseline";

        /// <summary>
        /// Toggles the selection: the selected tab becomes the baseline, or stops being it if it
        /// already was. Comparison tabs cannot become the baseline.
        /// </summary>
        private void SetCompareBaseline()
        {
            if (IsCompareView)
            {
                return;
            }

            _compareBaselineListViewModel = IsCompareBaseline(SelectedListViewModel) ? null : SelectedListViewModel;
            RaiseCompareMenuItemPropertiesChanged();
        }

        private TunableListViewModel _compareBaselineListViewModel;

        /// <summary>
        /// Needs a baseline that is a plain list, a selected tab that is also a plain list, and the
        /// two must be different tabs.
        /// </summary>
        public bool CanCompare => _compareBaselineListViewModel is not null && !_compareBaselineListViewModel.IsCompareView && IsTunableListView && _compareBaselineListViewModel != SelectedListViewModel;

        public string CompareMenuHeaderText => CanCompare ? $"_Compare '{SelectedListViewModel?.Name}' to baseline '{_compareBaselineListViewModel?.Name}'" : "Compare";

        /// <summary>
        /// The baseline does the comparing and is given the selected list. When the result holds no
        /// tunables, an information dialog is shown and no tab is added.
        /// </summary>
        private async Task Compare()
        {
            if (_compareBaselineListViewModel == null || SelectedListViewModel == null)
            {
                return;
            }

            TunableListViewModel comparison = _compareBaselineListViewModel.Compare(SelectedListViewModel);
            if (!comparison.HasTunable)
            {
                await OkWindow.ShowAsync($"No differences found between '{_compareBaselineListViewModel.Name}' and '{SelectedListViewModel.Name}'", Message.Category.Info, TunableWindow.Instance);
                return;
            }
            Add(comparison);
        }

        public ReactiveCommand<Unit, Unit> SendTunablesCommand { get; }

        /// <summary>
        /// Only plain tunable lists are sent. The work runs through the main window's command,
        /// which has to be subscribed before it executes.
        /// </summary>
        private void SendTunables()
        {
            if (SelectedListViewModel == null)
            {
                return;
            }
            if (!IsTunableListView)
            {
                return;
            }
            MainWindowViewModel.Instance.SendTunablesCommand.Execute().Subscribe();
        }

        private static readonly FilePickerFileType TunableFilesFilter = new("Tunable files") { Patterns = new[] { "*.tc", "*.tc_comp" } };
        private static readonly FilePickerFileType TunableListFilter = new("Tunable list") { Patterns = new[] { "*.tc" } };
        private static readonly FilePickerFileType TunableComparisonFilter = new("Tunable comparison") { Patterns = new[] { "*.tc_comp" } };

        /// <summary>
        /// Safe to call from the loading threads started in Open, because the assignment and the
        /// notification are posted to the UI thread. The 0 passed after each open resets the bar.
        /// </summary>
        public void SetProgress(double pctProgress)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                PercentProgress = pctProgress;
                this.RaisePropertyChanged("PercentProgress");
            });
        }
    }
}
