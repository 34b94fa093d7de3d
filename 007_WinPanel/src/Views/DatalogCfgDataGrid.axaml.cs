/*
 * Extends the Avalonia DataGrid so that each DataContext (one per datalog cfg tab) keeps its own
 * sorting, selection and scroll position, and turns key presses into view-model commands. Once
 * OnInitialized has hooked the selection, scroll and viewport events, their handlers write into
 * the State of the current DataContext, but only when that State already exists.
 * OnDataContextEndUpdate creates that State when it is missing and replays it. The sort collection
 * is reached through a non-public DataGrid member by reflection, and a handler on it records sort
 * changes and raises SortingChanged. Editing is tracked by IsEditing, which decides whether keys
 * go to the cell or to the grid handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Collections;
using WinPanel.ViewModels;
using System.Reactive.Disposables;
using System.Reflection;

namespace WinPanel.Views;

public class DatalogCfgDataGrid : Avalonia.Controls.DataGrid
{
    #region Static properties
    /// <summary>
    /// Set in the constructor, so it points at the most recently constructed grid.
    /// </summary>
    public static DatalogCfgDataGrid? Instance { get; private set; }

    // Used for key bindings only.
    private static DatalogCfgWindowViewModel ViewModel => DatalogCfgWindowViewModel.Instance;
    #endregion

    #region State data
    /// <summary>
    /// True from OnBeginningEdit on a DatalogCfgParameterViewModel row until OnCellEditEnding;
    /// PreviewKeyDown uses it to pick the key handler.
    /// </summary>
    public bool IsEditing { get; private set; } = false;

    /// <summary>
    /// Filled only by UpdateCollectionView; while null, SetSorting, IsSorted and SortedDataGridItem
    /// fall back to doing nothing, false and null.
    /// </summary>
    private DataGridCollectionView? _dataGridCollectionView;

    // Saves the states of each datalog cfg tab (DataContext) so when user switches between them, the state is be remembered.
    private readonly Dictionary<object, State> _statesByDataContext = new Dictionary<object, State>();

    /// <summary>
    /// Snapshot for one DataContext, filled piece by piece by the grid's event handlers and
    /// replayed by Restore.
    /// </summary>
    private class State
    {
        #region State
        /// <summary>
        /// Null means unsorted; Restore then clears all sort descriptions.
        /// </summary>
        private DataGridSortDescriptionCollection? _sortDescriptions = null;
        private readonly List<object> _selectedItems = new List<object>();
        /// <summary>
        /// Holds a data item rather than a row control, so ScrollIntoView can find it again after
        /// rows are rebuilt.
        /// </summary>
        private object? _bottomMostVisibleItem = null;
        #endregion

        #region Membpush functions
        public void CacheSorting(DataGridSortDescriptionCollection? sortDescriptions) => _sortDescriptions = sortDescriptions;

        /// <summary>
        /// Copies the items into its own list, cleared first, so the snapshot matches exactly the
        /// grid's current selection.
        /// </summary>
        public void CacheSelectedItems(DataGrid dataGrid)
        {
            _selectedItems.Clear();
            foreach (var item in dataGrid.SelectedItems)
            {
                _selectedItems.Add(item);
            }
        }

        public void CacheScrollState(DatalogCfgDataGrid dataGrid)
            => _bottomMostVisibleItem = dataGrid.BottomMostVisibleItem;

        /// <summary>
        /// Sorting is applied first so the view has its final order, then the selection, and the
        /// scroll is queued last so it runs after layout reflects both; a fresh State clears
        /// sorting and selection.
        /// </summary>
        public void Restore(DatalogCfgDataGrid dataGrid)
        {
            dataGrid.SetSorting(_sortDescriptions);

            dataGrid.SelectedItems.Clear();
            foreach (var o in _selectedItems)
            {
                dataGrid.SelectedItems.Add(o);
            }

            dataGrid.DispatchScrollIntoView(_bottomMostVisibleItem);
        }

        #endregion
    }

    #endregion

    public DatalogCfgDataGrid()
    {
        Instance = this;
    }

    /// <summary>
    /// Reuses DataGrid's theme; without this Avalonia would look for styles keyed by this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DataGrid);

    #region Overriden functions and Event handlers
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Tunnel routing runs this before the grid and its cells handle the key, so a shortcut
        // marked Handled never reaches them.
        AddHandler(KeyDownEvent, PreviewKeyDown, RoutingStrategies.Tunnel);

        SelectionChanged += OnSelectionChanged;
        VerticalScroll += OnVerticalScroll;
        EffectiveViewportChanged += OnEffectiveViewportChanged;
    }

    /// <summary>
    /// Bounds.Size starts at the origin, matching the control-local point from
    /// GetCurrentPoint(this).
    /// </summary>
    public bool HitTest(PointerEventArgs e)
    {
        var r = new Rect(Bounds.Size);
        return r.Contains(e.GetCurrentPoint(this).Position);
    }

    private void UpdateCollectionView()
    {
        // DataConnection is a non-public DataGrid member; if it or DataSource cannot be read, the
        // chain yields null and the cached view stays as it was.
        object? dataConnection = GetType().GetProperty("DataConnection", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this);
        var v = dataConnection?.GetType().GetProperty("DataSource")?.GetValue(dataConnection) as DataGridCollectionView;
        // Subscribing only when the view changes prevents attaching OnSortingChanged twice to the
        // same view.
        if (v is not null && v != _dataGridCollectionView)
        {
            v.SortDescriptions.CollectionChanged += OnSortingChanged;
            _dataGridCollectionView = v;
        }
    }

    /// <summary>
    /// Runs after a DataContext switch; creating the State here is what lets the event handlers,
    /// which never create one, start caching for this context.
    /// </summary>
    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();

        if (this.ItemsSource is null) return;

        UpdateCollectionView();

        GetStateCache(true)?.Restore(this);
    }

    /// <summary>
    /// Refreshing the view before base sorts makes the header-click sort change reach
    /// OnSortingChanged.
    /// </summary>
    protected override void OnColumnSorting(DataGridColumnEventArgs e)
    {
        UpdateCollectionView();
        base.OnColumnSorting(e);
    }

    /// <summary>
    /// Drops the States of removed DataContexts; null input is ignored.
    /// </summary>
    public void PurgeStateCache(IList? removedItems)
    {
        if (removedItems is null) return;
        foreach (var item in removedItems)
        {
            _statesByDataContext.Remove(item);
        }
    }

    /// <summary>
    /// Returns null when there is no DataContext, or when none is cached and createIfNotFound is
    /// false.
    /// </summary>
    private State? GetStateCache(bool createIfNotFound = false)
    {
        if (DataContext is null)
        {
            return null;
        }

        if (!_statesByDataContext.TryGetValue(DataContext, out var state) || state is null)
        {
            if (createIfNotFound)
            {
                state = new State();
                _statesByDataContext[DataContext] = state;
            }
            else
            {
                state = null;
            }
        }

        return state;
    }

    /// <summary>
    /// ContextIdle priority queues the scroll behind layout, so it sees rows as they are after a
    /// refresh; the null column scrolls only vertically.
    /// </summary>
    public void DispatchScrollIntoView(object? item) => Dispatcher.UIThread.InvokeAsync(() =>
        ScrollIntoView(item, null), DispatcherPriority.ContextIdle);

    public event EventHandler? SortingChanged;

    /// <summary>
    /// Also fires for the Clear and AddRange done by SetSorting.
    /// </summary>
    private void OnSortingChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        GetStateCache(false)?.CacheSorting(_dataGridCollectionView?.SortDescriptions);

        // Scrolling dispatched so it happens after view refresh.
        DispatchScrollIntoView(SelectedItem);

        //Notify time review tab to keep current's description in view.
        SortingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Overwrites the cached selection on every change.
    /// </summary>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        GetStateCache(false)?.CacheSelectedItems(this);

    /// <summary>
    /// Both scrolling and viewport size changes can alter which row is bottom-most, so both refresh
    /// the cache.
    /// </summary>
    private void OnVerticalScroll(object? sender, ScrollEventArgs e) =>
        GetStateCache(false)?.CacheScrollState(this);

    private void OnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e) =>
        GetStateCache(false)?.CacheScrollState(this);
    #endregion

    #region Properties
    /// <summary>
    /// DeferRefresh merges the Clear and AddRange into a single view refresh; passing null leaves
    /// the view unsorted.
    /// </summary>
    public void SetSorting(DataGridSortDescriptionCollection? sortDescriptions)
    {
        if (_dataGridCollectionView is null) return;

        using (_dataGridCollectionView.DeferRefresh())
        {
            _dataGridCollectionView.SortDescriptions.Clear();
            if (sortDescriptions is not null)
            {
                _dataGridCollectionView.SortDescriptions.AddRange(sortDescriptions);
            }
        }
    }

    /// <summary>
    /// False when the view is null, since a null count does not compare greater than zero.
    /// </summary>
    public bool IsSorted => _dataGridCollectionView?.SortDescriptions?.Count > 0;

    /// <summary>
    /// A negative idx means the last item: with 5 items, -1 gives index 4; in an empty view it
    /// becomes -1 and null is returned, as for any index out of range.
    /// </summary>
    public object? SortedDataGridItem(int idx)
    {
        if (_dataGridCollectionView is null) return null;
        if (idx < 0) idx = _dataGridCollectionView.Count - 1;
        return idx >= 0 && idx < _dataGridCollectionView.Count
            ? _dataGridCollectionView.GetItemAt(idx)
            : null;
    }

    /// <summary>
    /// Walks the realized row controls and returns the data item of the lowest row that is mostly
    /// visible.
    /// </summary>
    public object? BottomMostVisibleItem
    {
        get
        {
            var scrollViewer = this.FindDescendantOfType<DataGridRowsPresenter>();
            if (scrollViewer is null) return null;

            Control? bottomMostVisibleItem = null;
            foreach (Control control in scrollViewer.Children)
            {
                // Rows hidden by the presenter are ignored.
                if (control is DataGridRow { IsVisible: true } row)
                {
                    // The first visible row is kept whatever its visibility, so a result exists
                    // whenever any row is shown.
                    if (bottomMostVisibleItem is null)
                    {
                        bottomMostVisibleItem = row;
                        continue;
                    }

                    // Skip the row if less than 60% of it is visible.
                    if (row.Bounds.Top + row.Bounds.Height * 0.6 > scrollViewer.Bounds.Height)
                    {
                        continue;
                    }

                    if (row.Bounds.Bottom > bottomMostVisibleItem.Bounds.Bottom)
                    {
                        bottomMostVisibleItem = row;
                    }
                }
            }

            return bottomMostVisibleItem?.DataContext;
        }
    }
    #endregion

    #region Editing Cell
    /// <summary>
    /// Only parameter rows turn on IsEditing; for any other row the Enter and Escape handling of
    /// Cell_PreviewKeyDown stays off.
    /// </summary>
    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
        if (SelectedItem is not DatalogCfgParameterViewModel)
        {
            return;
        }

        IsEditing = true;
    }

    /// <summary>
    /// A committed TextBox edit is passed to the setter matching the column header text; other
    /// columns and cancelled edits change nothing, and IsEditing is cleared in every case.
    /// </summary>
    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit
            && SelectedItem is DatalogCfgParameterViewModel selected
            && e.EditingElement is TextBox textBox)
        {
            switch (e.Column.Header)
            {
                case "Detail":
                    selected.SetDetail(textBox.Text);
                    break;

                case "Tag":
                    selected.SetTag(textBox.Text);
                    break;
            }
        }

        IsEditing = false;
    }

    #endregion

    #region Key Bindings
    private void PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsEditing)
        {
            Cell_PreviewKeyDown(e);
        }
        else
        {
            DataGrid_PreviewKeyDown(e);
        }
    }

    /// <summary>
    /// Only an exact modifier match counts, so Ctrl+Shift+C matches nothing; unlisted keys return
    /// before Handled is set and keep the grid's default behavior.
    /// </summary>
    private static void DataGrid_PreviewKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Home:
                        ViewModel.SelectFirstItemCommand.Execute().Subscribe();
                        break;

                    case Key.End:
                        ViewModel.SelectLastItemCommand.Execute().Subscribe();
                        break;

                    case Key.Delete:
                        ViewModel.DeleteCommand.Execute().Subscribe();
                        break;

                    case Key.Escape:
                        ViewModel.UnselectCommand.Execute().Subscribe();
                        break;

                    default:
                        return;
                }
                break;

            case KeyModifiers.Control:
                switch (e.Key)
                {
                    case Key.Up:
                        ViewModel.MoveUpCommand.Execute().Subscribe();
                        break;

                    case Key.Down:
                        ViewModel.MoveDownCommand.Execute().Subscribe();
                        break;

                    case Key.A:
                        ViewModel.SelectAllCommand.Execute().Subscribe();
                        break;

                    case Key.C:
                        ViewModel.CopyCommand.Execute().Subscribe();
                        break;

                    case Key.V:
                        ViewModel.PasteCommand.Execute().Subscribe();
                        break;

                    case Key.X:
                        ViewModel.CutCommand.Execute().Subscribe();
                        break;

                    case Key.K:
                        ViewModel.CommentOutCommand.Execute().Subscribe();
                        break;

                    case Key.L:
                        ViewModel.UncommentCommand.Execute().Subscribe();
                        break;

                    case Key.F:
                        ViewModel.FindCommand.Execute().Subscribe();
                        break;

                    case Key.U:
                        ViewModel.UnsortCommand.Execute().Subscribe();
                        break;

                    default:
                        return;
                }
                break;

            case KeyModifiers.Shift:
                switch (e.Key)
                {
                    case Key.Home:
                        ViewModel.ScrollToCurrentCommand.Execute().Subscribe();
                        break;

                    default:
                        return;
                }
                break;

            default:
                return;
        }

        // Reached only after a listed shortcut ran its command.
        e.Handled = true;
    }

    /// <summary>
    /// Enter commits and Escape cancels, and both are marked Handled; every other key goes on to
    /// the editing TextBox.
    /// </summary>
    private void Cell_PreviewKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Enter:
                        CommitEdit();
                        break;

                    case Key.Escape:
                        CancelEdit();
                        break;

                    default:
                        return;
                }

                e.Handled = true;
                break;
        }
    }

    #endregion
}
