/*
 * Holds one panel tab's list of parameter rows and keeps it in step with a Session's
 * subscriptions. Rows are created in session.SubscribeParameters callbacks. UnsubscribeParameters
 * disposes them and keeps only their escaped names in a cache, and SubscribeParameters later
 * replays that cache into a session and drops it. HasParameter and ParameterNames count either the
 * rows or the cache. Tab commands, selection changes and the shared multi-selection list go
 * through MainWindowViewModel.Instance, while SelectedItem and SelectedIndex belong to each panel.
 * Paste, delete, move and find all work on collection indices, and paste and move refuse to run
 * while the grid is sorted.
 */
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Threading;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using WinPanel.Views;
namespace WinPanel.ViewModels
{
    public class PanelViewModel : ViewModelBase
    {

        #region Properties

        /// <summary>
        /// The selection list is shared through MainWindowViewModel, so this gives the same answer
        /// for every panel. A null list yields false.
        /// </summary>
        public static bool IsParameterSelected => SelectedItems?.Count > 0;

        public bool CanTuneValue
        {
            get
            {
                // Tunability comes from SelectedItem only when the shared selection is non-empty.
                // With no selection it is false.
                PanelParameterViewModel? item = IsParameterSelected ? SelectedItem : null;
                return item is not null ? item.IsTunable : false;
            }
        }

        public static bool CanClose => MainWindowViewModel.Instance.CanClosePanel;

        public bool IsLastTab => MainWindowViewModel.Instance.IsLastTab(this);

        public string TabTitle => Name;

        public string Name
        {
            get => _name;

            set
            {
                _name = value;
                this.RaisePropertyChanged("Name");
                this.RaisePropertyChanged("TabTitle");
            }
        }

        /// <summary>
        /// Checks the field, so only an unrenamed "Panel 1" with no rows counts as the initial
        /// panel.
        /// </summary>
        public bool IsInitial => _name == "Panel 1" && ParameterViewModels.Count == 0;

        public System.Collections.ObjectModel.ObservableCollection<PanelParameterViewModel> ParameterViewModels { get; } =
            new System.Collections.ObjectModel.ObservableCollection<PanelParameterViewModel>();

        #endregion

        #region Fields

        private const string PANEL = "Panel";

        /// <summary>
        /// Shared by all panels and never decremented, so unnamed panels get "Panel 1", "Panel 2"
        /// and so on, and numbers are not reused after a tab closes.
        /// </summary>
        private static int _newPanelCount = 0;

        private string _name;   // Cannot use Name setter!
        #endregion

        #region Commands

        public ReactiveCommand<Unit, Unit> CloseTabCommand { get; }
        public ReactiveCommand<Unit, Unit> AddTabCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectionChangedEvent { get; }
        public ReactiveCommand<Unit, Unit> SortingChangedEvent { get; }
        #endregion

        #region Constructor

        public PanelViewModel(string? name = null)
        {
            // Example: the first panel made without a name becomes "Panel 1" and the counter
            // becomes 1. Passing a name leaves the counter untouched.
            _name = name ?? $"Panel {++_newPanelCount}";
            CloseTabCommand = ReactiveCommand.CreateFromTask(Close);
            AddTabCommand = ReactiveCommand.Create(Add);
            SelectionChangedEvent = ReactiveCommand.Create(SelectionChanged);
            SortingChangedEvent = ReactiveCommand.Create(SortingChanged);
        }
        #endregion

        #region Command methods

        async Task Close()
        {
            await MainWindowViewModel.Instance.ClosePanel(this);
        }

        /// <summary>
        /// A null reply means the dialog was cancelled and the name stays. Otherwise the setter
        /// raises both Name and TabTitle.
        /// </summary>
        public async Task Rename()
        {
            string? response = await RenamePanelWindow.ShowAsync(Name, null);
            if (response is null) { return; }
            Name = response; 
        }

        /// <summary>
        /// ReactiveCommand.Execute returns an observable that runs nothing until subscribed, so
        /// Subscribe is what actually triggers the main window's add-panel command.
        /// </summary>
        private void Add() => MainWindowViewModel.Instance.AddPanelCommand.Execute().Subscribe();
        #endregion

        #region Methods

        /// <summary>
        /// Determines if this panel has parameters, even those not yet applied to the session because no control is connected.
        /// </summary>
        public bool HasParameter => ParameterViewModels.Count > 0 || _subscribedParameterNameCache?.Count > 0;

        public void AddParameters(Session session, List<string> parameterNames)
        {
            // Captured before subscribing, so the main window is notified only when the panel goes
            // from empty to non-empty.
            bool hadParameter = this.HasParameter;

            // Each parameter the session delivers becomes a row stamped with the session's current
            // IP address and control ID.
            session.SubscribeParameters(parameterNames, (PanelParameter par) => ParameterViewModels.Add(new PanelParameterViewModel(session.IPAddress, session.ControlID, par)));

            // So main window canvas gets shut when all parameters removed, and review/tunable window added
            if (!hadParameter && HasParameter) { MainWindowViewModel.Instance.RaisePropertyChanged("HasParameter"); }

            // We're not sure why, but circumvent the ReactiveUI error: 
            // "Reason: Operation not performed by creator thread: UIThread0=6 UIThread=10."
            // by assigning to the collection on the creator thread (i.e. the UI thread)
            Dispatcher.UIThread.Invoke(() => this.RaisePropertyChanged("ParameterViewModels"), DispatcherPriority.ContextIdle);
        }

        private static IList? SelectedItems => MainWindowViewModel.SelectedItems;
            
        private void SelectionChanged()
        {
            this.RaisePropertyChanged("SelectedItem");
            MainWindowViewModel.Instance.SelectionChanged();
        }

        void SortingChanged() => MainWindowViewModel.Instance.SortingChanged();

        /// <summary>
        /// SelectedItem has no change notification of its own, so every assignment in this class is
        /// followed by an explicit raise.
        /// </summary>
        public void SelectItem(PanelParameterViewModel item) 
        {
            SelectedItem = item;

            this.RaisePropertyChanged("SelectedItem");
        }
        /// <summary>
        /// Selects the half-open range [idx1, idx2) and makes the item at idx1 the SelectedItem.
        /// Example: idx1 2 and idx2 5 select rows 2, 3 and 4. idx1 must be a valid index because
        /// the indexer is read before the loop.
        /// </summary>
        private void SelectItems(int idx1, int idx2)
        {
            if (SelectedItems is null) return;

            SelectedItems.Clear();
            SelectItem(ParameterViewModels[idx1]);
            for (int i = idx1; i < idx2; i++)
            {
                SelectedItems.Add(ParameterViewModels[i]);
            }
        }

        public PanelParameterViewModel SelectedItem { get; set; }

        /// <summary>
        /// Find starts its searches from this index. In a backward search, -1 means nothing is
        /// selected.
        /// </summary>
        public int SelectedIndex { get; set; }

        public void UpdateIPAddress(string ipAddress)
        {
            foreach (PanelParameterViewModel parameterViewModel in ParameterViewModels)
            {
                parameterViewModel.UpdateIPAddress(ipAddress);
            }
        }

        public void UpdateControlID(string controlID)
        {
            foreach (PanelParameterViewModel parameterViewModel in ParameterViewModels)
            {
                parameterViewModel.UpdateControlID(controlID);
            }
        }

        /// <summary>
        /// Callback used while replaying the cache or pasting at the end. It notifies the main
        /// window only when the panel was empty beforehand.
        /// </summary>
        private void AddParameter(Session session, PanelParameter parameter)
        {
            bool hadParameter = this.HasParameter;

            ParameterViewModels.Add(new PanelParameterViewModel(session.IPAddress, session.ControlID, parameter));

            // So main window canvas gets shut when all parameters removed, and review/tunable window added
            if (!hadParameter) { MainWindowViewModel.Instance.RaisePropertyChanged("HasParameter"); }
        }

        private void InsertParameter(int idx, Session session, PanelParameter parameter)
        {
            bool hadParameter = this.HasParameter;

            // The caller passes an index it advances after each call, so successive parameters
            // land one after another.
            ParameterViewModels.Insert(idx, new PanelParameterViewModel(session.IPAddress, session.ControlID, parameter));

            // So main window canvas gets shut when all parameters removed, and review/tunable window added
            if (!hadParameter) { MainWindowViewModel.Instance.RaisePropertyChanged("HasParameter"); }
        }

        /// <summary>
        /// Removes the row without disposing it; DeleteSelected disposes it afterwards. The main
        /// window is told once neither rows nor cached names remain.
        /// </summary>
        private void DeleteParameter(PanelParameterViewModel parameterViewModel)
        {
           ParameterViewModels.Remove(parameterViewModel);
            
            // So main window canvas gets shut when all parameters removed, and review/tunable window added
            if (!HasParameter) { MainWindowViewModel.Instance.RaisePropertyChanged("HasParameter"); }
        }

        public void SuspensionUpdated()
        {
            foreach (PanelParameterViewModel parameterViewModel in ParameterViewModels)
            {
                parameterViewModel.UpdateSuspension();
            }
        }

        /// <summary>
        /// Subscribing parameters has a non-trivial uptime. The parameters are cached and actual subscription postponed until
        /// a control is connected.
        /// </summary>
        public void UnsubscribeParameters(Session? session)
        {
            // An empty panel returns at once, leaving any earlier cache in place.
            int count = ParameterViewModels.Count;
            if (count == 0) { return; }

            List<PanelParameter> list = new List<PanelParameter>(count);
            // The cache replaces any earlier one and records escaped names in the current row
            // order.
            _subscribedParameterNameCache = new List<string>();
            foreach (PanelParameterViewModel pvm in ParameterViewModels)
            {
                list.Add(pvm.Parameter);
                _subscribedParameterNameCache.Add(pvm.Parameter.EscapedName);
                // Each row is detached from its parameter's ValueChanged event before the list is
                // cleared.
                pvm.Dispose();
            }
            // Without a session, the rows are still cached and cleared, but nothing is
            // unsubscribed at the session.
            session?.UnsubscribeParameters(list);

            ParameterViewModels?.Clear();
        }

        private List<string>? _subscribedParameterNameCache = null;

        public void SubscribeParameters(Session? session)
        {
            // Needs both a session and a non-empty cache. Afterwards the cache is dropped, so
            // HasParameter and ParameterNames fall back to the rows.
            if (session is null) return;
            if (_subscribedParameterNameCache is null) { return; }
            if (_subscribedParameterNameCache.Count == 0) { return; }

            // Why use the parameter name cache to re-subscribe the parameters rather than keeping it around
            // and calling AddInitialParameters? The problem is the loss of the post-subscription suspension state
            // of the parameter viewmodel.
            session?.SubscribeParameters(_subscribedParameterNameCache, (PanelParameter par) => AddParameter(session, par));

            _subscribedParameterNameCache = null;  // We don't need the cache any more
        }

        /// <summary>
        /// While parameters are cached this returns the cache itself, not a copy. Otherwise it
        /// builds a new list of escaped names in row order.
        /// </summary>
        public List<string> ParameterNames
        {
            get
            {
                // Normally null when DataGrid is visible
                if (_subscribedParameterNameCache is not null)
                {
                    return _subscribedParameterNameCache;
                }

                return new List<PanelParameterViewModel>(ParameterViewModels).ConvertAll((pvm) => pvm.Parameter.EscapedName);
            }
        }

        /// <summary>
        /// getParameter(i) supplies the item shown at display position i, and entries that are not
        /// rows are skipped. The collection is rebuilt in that displayed order and the grid's sort
        /// is cleared, so the sorted view becomes the real order that paste and move rely on.
        /// </summary>
        public void CaptureSort(Func<int, object> getParameter)
        {
            List<PanelParameterViewModel> list = new List<PanelParameterViewModel>(this.ParameterViewModels.Count);

            for (int i = 0; i < this.ParameterViewModels.Count; i++)
            {
                if (getParameter(i) is PanelParameterViewModel pvm)
                {
                    list.Add(pvm);
                }
            }

            ParameterViewModels.Clear();
            PanelDataGrid.Instance?.SetSorting(null);

            list.ForEach((pvm) => { this.ParameterViewModels.Add(pvm!); });

            this.RaisePropertyChanged("TabTitle");
        }

        public void ScrollToCurrent()
        {
            if (SelectedItem is null) return;

            PanelDataGrid.Instance?.DispatchScrollIntoView(SelectedItem);
        }

        /// <summary>
        /// Find a parameter in the list of all parameters using a parametrized predicate.
        /// </summary>
        public async void Find(Predicate<PanelParameterViewModel> isMatch, bool wrapAround, bool previous, Func<int, object> getParameter, Action scrollToCurrent, string notFoundMessage)
        {
            // The forward search starts after the selection and, with wrapAround, goes on from 0
            // up to the selection itself. Example: with 5 rows and SelectedIndex 2 it checks 3, 4,
            // then 0, 1, 2. With SelectedIndex -1 it checks every row once. A failed search shows
            // notFoundMessage over the find window.
            if (!previous)      // Search for the next parameter
            {
                int startIdx = SelectedIndex + 1;

                for (int i = startIdx; i < ParameterViewModels.Count; i++)
                {
                    if (getParameter(i) is not PanelParameterViewModel pvm) { continue; }

                    if (isMatch(pvm))
                    {
                        SelectedItem = pvm;
                        this.RaisePropertyChanged("SelectedItem");
                        scrollToCurrent();
                        return;
                    }
                }

                if (wrapAround)
                {
                    for (int i = 0; i < startIdx; i++)
                    {
                        if (getParameter(i) is not PanelParameterViewModel pvm) { continue; }

                        if (isMatch(pvm))
                        {
                            this.SelectedItem = pvm;
                            this.RaisePropertyChanged("SelectedItem");
                            scrollToCurrent();
                            return;
                        }
                    }
                }
            }
            else    // Search for the previous parameter (in reverse order!)
            {
                // Example for the backward search: with 5 rows and SelectedIndex 2 it checks 1, 0,
                // then wraps to 4, 3, 2. With SelectedIndex -1 it starts at row 4 and the wrap
                // loop is empty.
                int startIdx = (SelectedIndex < 0 ? ParameterViewModels.Count : SelectedIndex) - 1;

                for (int i = startIdx; i > -1; i--)
                {
                    if (getParameter(i) is not PanelParameterViewModel pvm) { continue; }

                    if (isMatch(pvm))
                    {
                        this.SelectedItem = pvm;
                        this.RaisePropertyChanged("SelectedItem");
                        scrollToCurrent();
                        return;
                    }
                }

                if (wrapAround)
                {
                    for (int i = ParameterViewModels.Count - 1; i > startIdx; i--)
                    {
                        if (getParameter(i) is not PanelParameterViewModel pvm) { continue; }

                        if (isMatch(pvm))
                        {
                            this.SelectedItem = pvm;
                            this.RaisePropertyChanged("SelectedItem");
                            scrollToCurrent();
                            return;
                        }
                    }
                }
            }

            // If we get here the parameter went not found
            await OkWindow.ShowAsync(notFoundMessage, Message.Category.Info, FindWinPanelWindow.Instance);
        }

        public void Paste(Session session, List<string> clipCache)
        {
            if (PanelDataGrid.Instance is null) return;
            // Paste positions are collection indices, so a sorted display is refused with a
            // message instead.
            if (PanelDataGrid.Instance.IsSorted)
            {
                OkWindow.ShowDispatched("Cannot paste into sorted list.\nPlease unsort list or capture current sort to enable pasting.", 
                                        Message.Category.Info, TunableWindow.Instance);
                return;
            }

            // Add/paste whole clip to end
            if (SelectedItem is null)
            {
                // This is the index the first pasted row will take. After subscribing,
                // SelectItems(sidx, Count) selects exactly the pasted rows.
                int sidx = ParameterViewModels.Count;

                // So main window canvas gets shut when parameters added, and main panel window added
                session?.SubscribeParameters(clipCache, (PanelParameter par) => AddParameter(session, par));
                PanelDataGrid.Instance?.DispatchScrollIntoView(ParameterViewModels.Last());
                this.SelectItems(sidx, ParameterViewModels.Count);    // Note we must select by indicies as there is not selected item
            }
            // Paste before selected item
            else
            {
                // Each callback inserts at idx and then increments it, so the clip goes in order
                // before the selected row. Example: selected row at 3 and two names pasted gives
                // rows 3 and 4, idx ends at 5, and rows 3 to 4 get selected.
                int idx = ParameterViewModels.IndexOf(SelectedItem);
                int idx0 = idx;

                // So main window canvas gets shut when parameters added, and main panel window added
                session?.SubscribeParameters(clipCache, (PanelParameter par) => InsertParameter(idx++, session, par));
                this.SelectItems(idx0, idx);    // This triggers RaisePropertyChanged("SelectedItem")
            }
        }

        public void DeleteSelected(Session session)
        {
            if (SelectedItems is null) return;
            if (SelectedItems.Count == 0) { return; }

            // The selection is copied first so that removing rows, which can change the shared
            // selection, does not disturb the loop.
            List<PanelParameterViewModel> parametersToDelete = new List<PanelParameterViewModel>(SelectedItems.Count);
            foreach(PanelParameterViewModel pvm in SelectedItems)
            {
                parametersToDelete.Add(pvm);
            }

            List<PanelParameter> deleted = new List<PanelParameter>();
            // Each row is removed, its parameter collected and the row disposed. The session then
            // unsubscribes all collected parameters in one call.
            parametersToDelete.ForEach((PanelParameterViewModel pvm) => { this.DeleteParameter(pvm); deleted.Add(pvm.Parameter); pvm.Dispose(); });  
            session.UnsubscribeParameters(deleted);
        }

        private bool CheckMove(out int idx1, out int idx2)
        {
            // These start as sentinels (Count and -1), so the first Min and Max take real indices.
            idx1 = ParameterViewModels.Count;
            idx2 = -1;

            try
            {
                if (PanelDataGrid.Instance is null) { return false; }

                // Ignore moves on a sorted list (may result in bogus operations!)
                if (PanelDataGrid.Instance.IsSorted) { return false; }

                IList? items = SelectedItems;
                if (items is null) { return false; }

                // Ignore if nothing is selected
                if (items.Count == 0) { return false; }

                // Determine if the selected parameters are continuous
                foreach (PanelParameterViewModel pvm in items)
                {
                    int idx = ParameterViewModels.IndexOf(pvm);
                    idx1 = Math.Min(idx1, idx);
                    idx2 = Math.Max(idx2, idx);
                }
                // A contiguous selection spans exactly Count indices. Example: rows 2, 3, 4 give 4
                // - 2 = 2, which is less than 3, so it passes. Rows 2 and 4 give 2, which is not
                // less than 2, so it fails.
                if (idx2 - idx1 >= items.Count) { return false; }

                return true;
            }
            catch
            {
                // Any exception here, such as a selected item that is not a row, simply makes the
                // move unavailable.
                return false;   // Free catch, it doesn't deliver debug displays anyway.
            }
        }

        private bool CheckMoveUp(out int idx1, out int idx2)
        {
            if (!CheckMove(out idx1, out idx2)) { return false; }

            // Ignore move up when parameters start at index 0
            if (idx1 < 1) { return false; }

            return true;
        }

        public bool CanMoveUp
        {
            get
            {
                int idx1, idx2;
                return CheckMoveUp(out idx1, out idx2);
            }
        }

        public void MoveUp()
        {
            int idx1, idx2;
            if (!CheckMoveUp(out idx1, out idx2)) { return; }

            // The row above the block is moved to just after it. Example: block 3..5, row 2 is
            // removed so the block shifts to 2..4, the row is reinserted at 5, and rows 2 to 4 are
            // selected.
            PanelParameterViewModel ppvm = ParameterViewModels[idx1 - 1];
            ParameterViewModels.RemoveAt(idx1 - 1);
            ParameterViewModels.Insert(idx2, ppvm);
            this.SelectItems(idx1 - 1, idx2);   // This gives us the correct SelectedItem and SelectedItems!

            ScrollToCurrent();
        }

        private bool CheckMoveDown(out int idx1, out int idx2)
        {
            if (!CheckMove(out idx1, out idx2)) { return false; }

            // Ignore move down when parameters end at last index
            if (idx2 > ParameterViewModels.Count - 2) { return false; }

            return true;
        }

        public bool CanMoveDown
        {
            get
            {
                int idx1, idx2;
                return CheckMoveDown(out idx1, out idx2);
            }
        }
        public void MoveDown()
        {
            int idx1, idx2;
            if (!CheckMoveDown(out idx1, out idx2)) { return; }

            // The row below the block is moved to just before it. Example: block 3..5, row 6 is
            // removed and reinserted at 3, the block shifts to 4..6, and SelectItems(4, 7) selects
            // it.
            PanelParameterViewModel ppvm = ParameterViewModels[idx2 + 1];
            ParameterViewModels.RemoveAt(idx2 + 1);
            ParameterViewModels.Insert(idx1, ppvm);
            this.SelectItems(idx1 + 1, idx2 + 2);   // This gives us the correct SelectedItem and SelectedItems!

            ScrollToCurrent();
        }

        public static System.Collections.ObjectModel.ObservableCollection<string> ColumnVisibilityDescriptors => MainWindowViewModel.Instance.ColumnVisibilityDescriptors;

        public override string ToString() => "PanelViewModel " + Name;
        #endregion
    }
}
