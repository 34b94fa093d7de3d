/*
 * Presents one tunable list as an editable tab, or as a read-only comparison of two lists. It
 * keeps a TunableList and an ObservableCollection of TunableViewModel rows in step through every
 * add, insert, remove, move, paste and sort capture. Each row is built with OnEdited as its
 * callback, so a cell edit sets IsEdited, refreshes TabTitle and recomputes the tab-level Warning,
 * Error and Modified markers. Comparison tabs are filled by Compare with Deleted, Different or
 * Added rows. SaveComparison later splits those rows back into two lists for writing. Selection,
 * sorting and scrolling go through the shared TunableWindowViewModel and TunableDataGrid
 * instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using WinPanel.Views;

using Avalonia;
using ReactiveUI;

namespace WinPanel.ViewModels {
    public class TunableListViewModel : ViewModelBase {
        private static readonly Thickness TAB_STACK_MARGIN_WINDOWS = new(0);
        private static readonly Thickness TAB_STACK_MARGIN_LINUX = new(0, 4, 0, 0);
        private static int _newViewCount = 0;
        /// <summary>
        /// Linux gets a 4-unit top margin on the tab strip; other platforms get none.
        /// </summary>
        public static Thickness TabStackMargin => Platform.IsLinux ? TAB_STACK_MARGIN_LINUX : TAB_STACK_MARGIN_WINDOWS;
        /// <summary>
        /// The model behind this tab; TunableViewModels must hold one row per entry, in the same
        /// order.
        /// </summary>
        private readonly TunableList _tunableList;
        public string TabTitle {
            get {
                // A null Name gives an empty title, and edited tabs get " *", as in "new 1 *".
                var tabTitle = Name ?? string.Empty;
                if(IsEdited) tabTitle += " *";
                return tabTitle;
            }
        }
        public string? Error { get; private set; }
        public string? Warning { get; private set; }
        public string? Modified { get; private set; }
        public bool IsModified => !string.IsNullOrEmpty(Modified);
        public string? Name => _tunableList.Name;
        public string? ExtendedName { get; private set; }
        public string FileNameLabel => _tunableList.FileName ?? "<not saved>";
        public string? FileName => _tunableList.FileName;
        public string? DefaultFileName { get; private set; }
        public string? NameOrFileName => FileName ?? Name;
        public string? ApplicationName {// comparison: baseline
            get => _tunableList.ApplicationName;
            set {
                _tunableList.ApplicationName = value;
                OnEdited();
            }
        }
        public string? GAPDate { // comparison: baseline
            get => _tunableList.GAPDate;
            set {
                _tunableList.GAPDate = value;
                OnEdited();
            }
        }
        public string? ApplicationName2 { get; private set; }// comparison comparand
        public string? GAPDate2 { get; private set; } // comparison comparand
        /// <summary>
        /// Asks the window whether this tab is the one it currently treats as the comparison
        /// baseline.
        /// </summary>
        public bool IsCompareBaseline => TunableWindowViewModel.Instance.IsCompareBaseline(this);
        public bool IsCompareView { get; private set; } = false;
        public TunableViewModel? SelectedItem { get; set; }
        public int SelectedIndex { get; set; }
        public bool HasTunable => TunableViewModels.Count > 0;

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> CloseTabCommand { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SelectionChangedEvent { get; }
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> SortingChangedEvent { get; }

        public TunableList TunableList => _tunableList;

        public static TunableListViewModel CreateNew() => CreateNew(null, null, null, null);
        public static TunableListViewModel CreateNew(string? name, string? extendedName, string? applicationName, string? GAPDate) {
            // The counter is static and shared by all tabs, and it only advances when no name is
            // given: the first unnamed tab is "new 1", the next "new 2".
            name ??= $"new {++_newViewCount}"; // guarantee valid(non-conflicting) name
            return new TunableListViewModel(TunableList.CreateNew(name, applicationName, GAPDate), extendedName);
        }
        private static TunableListViewModel CreateComparison(string? name, string? extendedName, TunableList baseline, TunableList comparand) {
            // The new tab carries the baseline's application name and date as its primary values,
            // and the comparand's as the "2" values.
            var comparison = CreateNew(name, extendedName, baseline.ApplicationName, baseline.GAPDate);
            comparison.IsCompareView = true;
            comparison.ApplicationName2 = comparand.ApplicationName;
            comparison.GAPDate2 = comparand.GAPDate;
            // IsCompareView is set before the rows are filled, so a later Save takes the
            // comparison path.
            comparison.Compare(baseline, comparand);
            return comparison;
        }
        public static TunableListViewModel OpenFile(string fileName, Action<double> setProgress) => new TunableListViewModel(TC2_0_File.Parse(fileName, setProgress));
        public static TunableListViewModel OpenComparison(string fileName, Action<double> setProgress) {
            TC2_0_File.ParseComparison(fileName, setProgress, out var name, out var extendedName, out var baseline, out var comparand);
            var comparison = CreateComparison(name, extendedName, baseline, comparand);
            // CreateComparison builds a fresh list with no file, so the source file name is
            // attached afterwards; later saves can then omit a name.
            comparison._tunableList.UpdateFileName(fileName);
            return comparison;
        }
        /// <summary>
        /// A list handed in from elsewhere is not yet saved, so the tab opens marked as edited.
        /// </summary>
        public static TunableListViewModel OpenNew(TunableList tunableList, string? defaultFileName) => new TunableListViewModel(tunableList, null, defaultFileName) { IsEdited = true };

        public ObservableCollection<TunableViewModel> TunableViewModels { get; } = new ObservableCollection<TunableViewModel>();
        public bool IsEdited { get; private set; } = false;
        /// <summary>
        /// Every row gets OnEdited as its callback, so edits made in the grid reach the tab's
        /// aggregates and title.
        /// </summary>
        private TunableListViewModel(TunableList tunableList, string? extendedName = null, string? defaultFileName = null) {
            _tunableList = tunableList;
            foreach(Tunable item in _tunableList) {
                TunableViewModels.Add(new TunableViewModel(item, OnEdited));
            }
            Warning = string.Empty;
            Error = string.Empty;
            Modified = string.Empty;
            // Replaces the empty markers with values computed from the rows just built.
            UpdateAggregates();
            ExtendedName = extendedName;
            DefaultFileName = defaultFileName;
            CloseTabCommand = ReactiveCommand.CreateFromTask(Close);
            SelectionChangedEvent = ReactiveCommand.Create(SelectionChanged);
            SortingChangedEvent = ReactiveCommand.Create(SortingChanged);
        }
        private async Task Close() {
            await TunableWindowViewModel.Instance.CloseTunableList(this);
        }
        public async Task Save(string? fileName = null) {
            try {
                // Comparison tabs are written as two lists rebuilt from the rows; plain tabs are
                // saved by the TunableList itself.
                if(IsCompareView) {
                    SaveComparison(fileName);
                } else {
                    _tunableList.Save(fileName);
                }
                // Only a completed write clears the edited marker.
                ResetEdited();
            } catch(Exception ex) {
                // Any failure leaves IsEdited set and is only reported in a dialog; the exception
                // does not propagate.
                await OkWindow.ShowAsync($"An exception ocurred writing {(IsCompareView ? "tunable list comparison" : "tunable list")} '{fileName}':\n{ex.Message}", Message.Category.Error);
            }
        }
        /// <summary>
        /// Recomputes the tab markers by scanning every row. Warning becomes "!" and Error becomes
        /// "X" if any row has one. Modified takes the marker of the last modified row.
        /// </summary>
        private void UpdateAggregates() {
            Warning = string.Empty;
            Error = string.Empty;
            Modified = string.Empty;
            foreach(var item in TunableViewModels) {
                if(item.HasWarning) Warning = "!";
                if(item.HasError) Error = "X";
                if(!string.IsNullOrEmpty(item.Modified)) Modified = item.Modified;
            }
            this.RaisePropertyChanged(nameof(Warning));
            this.RaisePropertyChanged(nameof(Error));
            this.RaisePropertyChanged(nameof(Modified));
        }
        private void Add(TunableViewModel tunableViewModel) {
            // HasTunable is read before adding so the window is notified only when the tab goes
            // from empty to non-empty.
            var wasEmpty = !HasTunable;
            _tunableList.Add(tunableViewModel.Tunable);
            TunableViewModels.Add(tunableViewModel);
            if(wasEmpty) TunableWindowViewModel.Instance.RaisePropertyChanged(nameof(TunableWindowViewModel.HasTunable));
        }
        private void Insert(int idx, TunableViewModel tunableViewModel) {
            var wasEmpty = !HasTunable;
            _tunableList.Insert(idx, tunableViewModel.Tunable);
            TunableViewModels.Insert(idx, tunableViewModel);
            TunableWindowViewModel.Instance.RaisePropertyChanged(nameof(TunableWindowViewModel.HasTunable));
            if(wasEmpty) TunableWindowViewModel.Instance.RaisePropertyChanged(nameof(TunableWindowViewModel.HasTunable));
        }
        /// <summary>
        /// Pasting is refused while the grid is sorted, because positions in the sorted view need
        /// not match list positions.
        /// </summary>
        public void Paste(List<Tunable> tunables) {
            if(TunableDataGrid.Instance == null) return;
            if(TunableDataGrid.Instance.IsSorted) {
                OkWindow.ShowDispatched($"Cannot paste into sorted list.\nPlease unsort list or capture current sort to enable pasting.", Message.Category.Info, TunableWindow.Instance);
                return;
            }
            if(SelectedItem == null) {
                var idx = TunableViewModels.Count;
                // Each tunable is cloned, so pasted rows never share instances with the source.
                // Rows are appended, and the new range from the old count to the end is selected.
                tunables.ForEach(t => Add(new TunableViewModel(t.Clone(), OnEdited)));
                TunableDataGrid.Instance?.DispatchScrollIntoView(TunableViewModels.Last());
                SelectItems(idx, TunableViewModels.Count);
            } else {
                // With a selection, the tunables are inserted before the selected row. For
                // example, with the selection at 5 and three tunables, they land at 5, 6 and 7,
                // and SelectItems(5, 8) selects them.
                var idx = TunableViewModels.IndexOf(SelectedItem);
                var selectedIdx = idx;
                tunables.ForEach(t => Insert(idx++, new TunableViewModel(t.Clone(), OnEdited)));
                SelectItems(selectedIdx, idx);
            }
            // Duplicate checking covers the whole list, so any row's error state may change. Error
            // is therefore raised on every row, not just the pasted ones.
            _tunableList.CheckDuplicates();
            foreach(var tunableViewModel in TunableViewModels) {
                tunableViewModel.RaisePropertyChanged(nameof(tunableViewModel.Error));
            }
            OnEdited();
        }
        public void Delete() {
            if(SelectedItems == null) return;
            // The selection is copied first, so the removal loop works on a fixed snapshot rather
            // than on the live selection collection.
            var items = new List<TunableViewModel>(SelectedItems.Count);
            foreach(TunableViewModel item in SelectedItems) {
                items.Add(item);
            }
            items.ForEach(item => {
                // Each item is removed from both the row collection and the model, keeping the two
                // in step.
                TunableViewModels.Remove(item);
                _tunableList.Remove(item.Tunable);
            });
            // Removing a tunable can clear a duplicate flag on another row, so all rows refresh
            // their Error text.
            _tunableList.CheckDuplicates();
            foreach(var tunableViewModel in TunableViewModels) {
                tunableViewModel.RaisePropertyChanged(nameof(tunableViewModel.Error));
            }
            OnEdited();
            // The window is told that HasTunable changed only once the last row is gone.
            if(!HasTunable) {
                TunableWindowViewModel.Instance.RaisePropertyChanged(nameof(TunableWindowViewModel.HasTunable));
            }
        }
        /// <summary>
        /// Finds the lowest and highest selected positions and accepts only a contiguous, non-empty
        /// selection in an unsorted grid. For rows 2, 3 and 4, the span is 2, which is less than
        /// the count of 3, so they pass. For rows 2 and 4, the span is 2 and the count is 2, so
        /// they fail. Any exception also yields false.
        /// </summary>
        private bool CheckMove(out int idx1, out int idx2) {
            idx1 = TunableViewModels.Count;
            idx2 = -1;
            try {
                if(TunableDataGrid.Instance == null) return false;
                if(TunableDataGrid.Instance.IsSorted) return false;
                var selectedItems = SelectedItems;
                if(selectedItems == null) return false;
                if(selectedItems.Count == 0) return false;
                foreach(TunableViewModel itm in selectedItems) {
                    var idx = TunableViewModels.IndexOf(itm);
                    idx1 = Math.Min(idx1, idx);
                    idx2 = Math.Max(idx2, idx);
                }
                if(idx2 - idx1 >= selectedItems.Count) return false;
                return true;
            } catch {
                return false;
            }
        }
        private bool CheckMoveUp(out int idx1, out int idx2) {
            if(!CheckMove(out idx1, out idx2)) return false;
            // A block that already starts at row 0 cannot move up.
            if(idx1 < 1) return false;
            return true;
        }
        public bool CanMoveUp {
            get {
                return CheckMoveUp(out var idx1, out var idx2);
            }
        }
        public void MoveUp() {
            if(!CheckMoveUp(out int idx1, out int idx2)) return;
            // Moving up takes the row just above the block and reinserts it after the block. The
            // block from idx1 to idx2 therefore becomes idx1-1 to idx2-1, and the model mirrors
            // this with the same Move.
            var tvm = TunableViewModels[idx1 - 1];
            TunableViewModels.RemoveAt(idx1 - 1);
            TunableViewModels.Insert(idx2, tvm);
            _tunableList.Move(idx1 - 1, idx2);
            // SelectItems takes an exclusive end, so (idx1-1, idx2) reselects the shifted block.
            SelectItems(idx1 - 1, idx2);
            ScrollToCurrent();
            OnEdited();
        }
        private bool CheckMoveDown(out int idx1, out int idx2) {
            if(!CheckMove(out idx1, out idx2)) return false;
            // A block whose last row is the final row cannot move down.
            if(idx2 > TunableViewModels.Count - 2) return false;
            return true;
        }
        public bool CanMoveDown {
            get {
                return CheckMoveDown(out var idx1, out var idx2);
            }
        }
        public void MoveDown() {
            if(!CheckMoveDown(out int idx1, out int idx2)) return;
            // Moving down takes the row just below the block and reinserts it at the block's
            // start. The block shifts to idx1+1 through idx2+1, so the exclusive end passed to
            // SelectItems is idx2+2.
            var tvm = TunableViewModels[idx2 + 1];
            TunableViewModels.RemoveAt(idx2 + 1);
            TunableViewModels.Insert(idx1, tvm);
            _tunableList.Move(idx2 + 1, idx1);
            SelectItems(idx1 + 1, idx2 + 2);
            ScrollToCurrent();
            OnEdited();
        }
        private static IList? SelectedItems => TunableWindowViewModel.SelectedItems;
        private void SelectionChanged() {
            this.RaisePropertyChanged(nameof(SelectedItem));
            TunableWindowViewModel.Instance.SelectionChanged();
        }
        /// <summary>
        /// Replaces the selection with rows idx1 up to but not including idx2. The first row
        /// becomes SelectedItem, and the rest are added to the shared selection list.
        /// </summary>
        private void SelectItems(int idx1, int idx2) {
            if(SelectedItems == null) return;
            SelectedItems.Clear();
            SelectItem(TunableViewModels[idx1]);
            for(int idx = idx1 + 1; idx < idx2; idx++) {
                SelectedItems.Add(TunableViewModels[idx]);
            }
        }
        public void SelectItem(TunableViewModel item) {
            SelectedItem = item;
            this.RaisePropertyChanged(nameof(SelectedItem));
        }
        private void SortingChanged() => TunableWindowViewModel.Instance.SortingChanged();
        /// <summary>
        /// Searches from the row after SelectedIndex (or before it, when previous is set) and stops
        /// at the first match, which it selects and scrolls to. Rows are fetched through
        /// getTunableItem, so the caller decides which row each index maps to. If nothing matches,
        /// it shows notFoundMessage.
        /// </summary>
        public async void Find(Predicate<TunableViewModel> isMatch,bool wrapAround,bool previous,Func<int,object?> getTunableItem,Action scrollToCurrent,string notFoundMessage) {
            bool checkItem(int i) {
                if(getTunableItem(i) is TunableViewModel item) {
                    if(isMatch(item)) {
                        SelectedItem = item;
                        this.RaisePropertyChanged(nameof(SelectedItem));
                        scrollToCurrent();
                        return true;
                    }
                }
                return false;
            }
            if(previous) {
                // With SelectedIndex -1, a backward search starts at the last row. Otherwise it
                // starts just before the selection.
                var startIdx = (SelectedIndex < 0 ? TunableViewModels.Count : SelectedIndex) - 1;
                for(int i = startIdx; i > -1; i--)
                    if(checkItem(i)) return;
                if(wrapAround) {
                    // The wrap covers from the last row down to startIdx+1, which includes the
                    // current row. With SelectedIndex 3 in ten rows, the order is 2, 1, 0, then 9
                    // down to 3.
                    for(int i = TunableViewModels.Count - 1; i > startIdx; i--)
                        if(checkItem(i)) return;
                }
            } else {
                var startIdx = SelectedIndex + 1;
                for(int i = startIdx; i < TunableViewModels.Count; i++)
                    if(checkItem(i)) return;
                if(wrapAround) {
                    // A forward wrap scans from 0 through SelectedIndex, so the current row is
                    // checked last. With SelectedIndex 3 in ten rows, the order is 4 to 9, then 0
                    // to 3.
                    for(int i = 0; i < startIdx; i++)
                        if(checkItem(i)) return;
                }
            }
            await OkWindow.ShowAsync(notFoundMessage, Message.Category.Info, FindTunableWindow.Instance);
        }
        /// <summary>
        /// Makes the grid's current display order the list's real order. Rows are collected in the
        /// order getParameter returns them for indices 0 to Count-1. Collection has to happen
        /// before clearing, since clearing empties the source.
        /// </summary>
        public void CaptureSort(Func<int, object?> getParameter) {
            var tunables = new List<TunableViewModel>(TunableViewModels.Count);
            for(int i = 0; i < TunableViewModels.Count; ++i) {
                if(getParameter(i) is TunableViewModel item) {
                    tunables.Add(item);
                }
            }
            _tunableList.Clear();
            TunableViewModels.Clear();
            // The grid's sort is removed so the captured order is shown as-is and pasting and
            // moving become possible again.
            TunableDataGrid.Instance?.SetSorting(null);
            tunables.ForEach(tvm => {
                _tunableList.Add(tvm.Tunable);
                TunableViewModels.Add(tvm);
            });
            IsEdited = true;
            this.RaisePropertyChanged(nameof(TabTitle));
        }
        public void ScrollToCurrent() {
            if(SelectedItem == null) return;
            TunableDataGrid.Instance?.DispatchScrollIntoView(SelectedItem);
        }
        /// <summary>
        /// Called by every row after an edit, and by list-level changes, to mark the tab unsaved
        /// and refresh its markers.
        /// </summary>
        private void OnEdited() {
            IsEdited = true;
            this.RaisePropertyChanged(nameof(TabTitle));
            UpdateAggregates();
        }
        private void ResetEdited() {
            IsEdited = false;
            this.RaisePropertyChanged(nameof(TabTitle));
        }
        /// <summary>
        /// Each read builds a new tab from clones of the list's modified tunables. Its rows get no
        /// edit callback, and it counts as edited when it has any rows, so it shows as unsaved.
        /// </summary>
        public TunableListViewModel Modifications {
            get {
                var modName = $"Modifications: '{Name}'";
                // The extended name exists only when this list has a file name.
                var modfileName = FileName == null ? null : $"Modifications: '{FileName}'";
                var modifications = CreateNew(modName, modfileName, _tunableList.ApplicationName, _tunableList.GAPDate);
                _tunableList.Modifications.ForEach(t => modifications.Add(new TunableViewModel(t.Clone())));
                modifications.IsEdited = modifications.TunableViewModels.Count > 0;
                return modifications;
            }
        }
        /// <summary>
        /// Baseline entries with no match in the comparand become Deleted rows, and matches with a
        /// different CurrentValue become Different rows. Comparand entries with no match in the
        /// baseline become Added rows. Equal pairs produce no row, and rows appear in baseline
        /// order, followed by the additions.
        /// </summary>
        private void Compare(TunableList baseline, TunableList comparand) {
            foreach(Tunable tunable1 in baseline) {
                var tunable2 = comparand.Find(tunable1);
                if(tunable2 == null) {
                    Add(TunableViewModel.Comparison.CreateDeletion(tunable1));
                } else if(tunable1.CurrentValue != tunable2.CurrentValue) {
                    Add(TunableViewModel.Comparison.CreateDifference(tunable1, tunable2));
                }
            }
            foreach(Tunable tunable2 in comparand) {
                var tunable1 = baseline.Find(tunable2);
                if(tunable1 == null) {
                    Add(TunableViewModel.Comparison.CreateAddition(tunable2));
                }
            }
        }
        public TunableListViewModel Compare(TunableListViewModel comparand) {
            var comparisonName = $"Comparison: '{comparand.Name}' vs. baseline '{Name}'";
            // An extended name is produced only when at least one side has a file. It then uses
            // file names where they exist, and list names otherwise.
            var comparisonFileName = FileName != null || comparand.FileName != null ? $"Comparison: '{comparand.NameOrFileName}' vs. baseline '{NameOrFileName}'" : null;
            var comparison = CreateComparison(comparisonName, comparisonFileName, _tunableList, comparand._tunableList);
            // A comparison with differences opens as unsaved; an empty one does not.
            comparison.IsEdited = comparison.TunableViewModels.Count > 0;
            return comparison;
        }
        private void SaveComparison(string? fileName) {
            // With no name given, the current file name is used. With neither, nothing is written.
            fileName ??= FileName;
            if(fileName == null) return;
            var tunableList1 = TunableList.CreateForFile(fileName, _tunableList.ApplicationName, _tunableList.GAPDate);
            var tunableList2 = TunableList.CreateNew(null, ApplicationName2, GAPDate2);
            foreach(var tunableViewModel in TunableViewModels) {
                // Rows are split back into two lists. Deleted rows go only to the baseline, Added
                // rows only to the comparand, and Different rows contribute one tunable to each.
                if(tunableViewModel.Tunable2 == null) {
                    if(tunableViewModel.IsDeletion) {
                        tunableList1.Add(tunableViewModel.Tunable);
                    } else {
                        tunableList2.Add(tunableViewModel.Tunable);
                    }
                } else {
                    tunableList1.Add(tunableViewModel.Tunable);
                    tunableList2.Add(tunableViewModel.Tunable2);
                }
            }
            TC2_0_File.WriteComparison(fileName, Name, ExtendedName, tunableList1, tunableList2);
            _tunableList.UpdateFileName(fileName);
        }
        public static ObservableCollection<string> ColumnVisibilityDescriptors => TunableWindowViewModel.Instance.ColumnVisibilityDescriptors;
        public override string ToString() => $"{nameof(TunableListViewModel)} {Name}";
    }
}
