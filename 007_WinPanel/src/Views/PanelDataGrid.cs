/*
 * A DataGrid that remembers its sort order, selected rows and bottom-most visible row for each
 * data context object, and puts them back when the data context changes. Sort-description,
 * selection, scroll and viewport events write into the State kept for the current DataContext, and
 * OnDataContextEndUpdate or RestoreState read it back. Keys are mapped to commands of the shared
 * MainWindowViewModel. While a row is being edited, keys and the spin and write buttons go to the
 * edited PanelParameterViewModel instead. The collection view is read through reflection, so
 * sorting can be watched and set.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using WinPanel.ViewModels;
using static WinPanel.ViewModels.MainWindowViewModel;

namespace WinPanel.Views;

public class PanelDataGrid : DataGrid
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed grid.
    /// </summary>
    public static PanelDataGrid? Instance { get; private set; }

    /// <summary>
    /// Found by UpdateCollectionView. Until then SetSorting, IsSorted and SortedDataGridItem fall
    /// back to doing nothing, false or null.
    /// </summary>
    private DataGridCollectionView? _dataGridCollectionView;
    private DataGridColumn? _editColumn;
    /// <summary>
    /// Set in OnBeginningEdit only for a tunable parameter and cleared in OnCellEditEnding. While
    /// it is non-null, IsEditing is true and key handling switches to Cell_PreviewKeyDown.
    /// </summary>
    private PanelParameterViewModel? _editedPvm;

    private static MainWindowViewModel? ViewModel => MainWindowViewModel.Instance;

    public PanelDataGrid() => Instance = this;

    /// <summary>
    /// Returning DataGrid makes the subclass pick up the stock DataGrid theme.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(DataGrid);

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // The _editColumn is used by TuneValue; pick the first editable column
        foreach (DataGridColumn column in Columns)
        {
            // If every column is read-only, _editColumn stays null and TuneValue does nothing.
            if (!column.IsReadOnly)
            {
                _editColumn = column;
                break;
            }
        }

        // Tunnel handlers to preview key and text input
        AddHandler(InputElement.KeyDownEvent, PreviewKeyDown, RoutingStrategies.Tunnel, false);
        // Tunnel routing lets the grid see keys and text before the cell editor and the grid's own
        // handlers. Setting Handled in the handlers stops them there.
        AddHandler(InputElement.TextInputEvent, PreviewTextInput, RoutingStrategies.Tunnel, false);
        SelectionChanged += OnSelectionChanged;
        VerticalScroll += OnVerticalScroll;
        EffectiveViewportChanged += OnEffectiveViewportChanged;
        // The value is discarded, so only the getter runs. The null-forgiving operator assumes
        // MainWindowViewModel.Instance exists by now; otherwise this throws.
        _ = ViewModel!.ColumnVisibilityDescriptors;
    }

    /// <summary>
    /// Converts the pointer position to this grid's coordinates and tests it against
    /// (0,0)-(Width,Height), so a point at (-3, 10) gives false.
    /// </summary>
    public bool HitTest(PointerEventArgs e) => new Rect(Bounds.Size).Contains(e.GetCurrentPoint(this).Position);

    /// <summary>
    /// Runs the same steps as OnDataContextEndUpdate for callers outside the data-context update
    /// cycle.
    /// </summary>
    public void RestoreState()
    {
        base.OnDataContextEndUpdate();
        if (ItemsSource == null)
        {
            return;
        }
        UpdateCollectionView();
        // For a data context seen for the first time, an empty State is created. Restoring it
        // clears the sorting and the selection.
        GetStateCache(createIfNotFound: true)?.Restore(this);
    }

    private void UpdateCollectionView()
    {
        // DataConnection is non-public. If either property lookup fails, null flows through and
        // the method returns without change.
        var dataConnection = GetType().GetProperty("DataConnection", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this, null);
        var dcv = dataConnection?.GetType().GetProperty("DataSource")?.GetValue(dataConnection, null) as DataGridCollectionView;
        // The reference check keeps OnSortingChanged from being attached twice to the same view.
        if (dcv == null || dcv == _dataGridCollectionView)
        {
            return;
        }
        dcv.SortDescriptions.CollectionChanged += OnSortingChanged;
        _dataGridCollectionView = dcv;
    }

    // Restore the cached UI state for the new data context
    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();
        if (ItemsSource == null)
        {
            return;
        }
        UpdateCollectionView();
        GetStateCache(createIfNotFound: true)?.Restore(this);
    }

    protected override void OnColumnSorting(DataGridColumnEventArgs e)
    {
        // Finding the view before sorting starts lets the resulting sort-description change reach
        // OnSortingChanged.
        UpdateCollectionView();
        base.OnColumnSorting(e);
    }

    /// <summary>
    /// Keys are data context objects, so each removed item drops its cached State. Items without an
    /// entry are ignored.
    /// </summary>
    public void PurgeStateCache(IList removedItems)
    {
        if (removedItems == null)
        {
            return;
        }
        foreach (var removedItem in removedItems)
        {
            _statesByDataContext.Remove(removedItem);
        }
    }

    // Cached UI state per data context
    private class State
    {
        /// <summary>
        /// Positions in ItemsSource order, not sorted order, so re-sorting does not change which
        /// items they name.
        /// </summary>
        private readonly List<int> _selectedItemIndices = new();
        private DataGridSortDescriptionCollection? _sortDescriptions;
        private object? _bottomMostVisibleItem;
        public State() { }
        public void CacheSorting(DataGridSortDescriptionCollection? sortDescriptions) => _sortDescriptions = sortDescriptions;
        public void CacheSelectedItems(DataGrid dataGrid)
        {
            _selectedItemIndices.Clear();
            if (dataGrid.ItemsSource is not ObservableCollection<PanelParameterViewModel?> items)
            {
                return;
            }
            // Items [A,B,C,D] with B and D selected give [1,3].
            for (var i = 0; i < items.Count; ++i)
            {
                if (dataGrid.SelectedItems.Contains(items[i]))
                {
                    _selectedItemIndices.Add(i);
                }
            }
        }
        public void CacheScrollState(PanelDataGrid dataGrid) => _bottomMostVisibleItem = dataGrid.BottomMostVisibleItem;
        public void Restore(PanelDataGrid dataGrid)
        {
            // Sorting comes first, then selection. The scroll goes last and is dispatched at
            // ContextIdle, after the new order and selection are applied.
            dataGrid.SetSorting(_sortDescriptions);
            dataGrid.SelectedItems.Clear();
            if (dataGrid.ItemsSource is not ObservableCollection<PanelParameterViewModel?> items)
            {
                return;
            }
            _selectedItemIndices.ForEach(i =>
            {
                // Indices beyond a shrunken collection are skipped; with 3 items, a cached index 3
                // is dropped.
                if (i > -1 && i < items.Count)
                {
                    dataGrid.SelectedItems.Add(items[i]);
                }
            });
            dataGrid.DispatchScrollIntoView(_bottomMostVisibleItem);
        }
    }

    /// <summary>
    /// Entries stay until PurgeStateCache removes their key.
    /// </summary>
    private readonly Dictionary<object?, State?> _statesByDataContext = new();

    // Retrieve or create cache
    private State? GetStateCache(bool createIfNotFound = false)
    {
        // A null DataContext gets no state; the null check also keeps a null key out of the
        // dictionary.
        if (DataContext == null)
        {
            return null;
        }
        // A stored null value is treated like a missing entry.
        if (!_statesByDataContext.TryGetValue(DataContext, out var state) || state == null)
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

    // Handles ScrollIntoView when changing the sorting order. It works more reliably at low priority.
    public void DispatchScrollIntoView(object? item) => Dispatcher.UIThread.InvokeAsync(() => ScrollIntoView(item, null), DispatcherPriority.ContextIdle);

    // Raised when the sorting changes
    public event EventHandler? SortingChanged;

    // Handles changes of the sort descriptions
    private void OnSortingChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Passing createIfNotFound false means events for a context without a State are not
        // recorded.
        GetStateCache(createIfNotFound: false)?.CacheSorting(_dataGridCollectionView?.SortDescriptions);
        // Keeps the selected row in view after the rows are reordered.
        DispatchScrollIntoView(SelectedItem);
        SortingChanged?.Invoke(this, EventArgs.Empty);
    }

    // Cache the selected items for restoring later
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        GetStateCache(createIfNotFound: false)?.CacheSelectedItems(this);
    }

    // Cache the scroll state for restoring later
    private void OnVerticalScroll(object? sender, ScrollEventArgs e)
    {
        GetStateCache(createIfNotFound: false)?.CacheScrollState(this);
    }

    // Cache scroll state when viewport changes due to window resize
    private void OnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        GetStateCache(createIfNotFound: false)?.CacheScrollState(this);
    }

    public void SetSorting(DataGridSortDescriptionCollection? sortDescriptions)
    {
        if (_dataGridCollectionView == null)
        {
            return;
        }
        using (_dataGridCollectionView.DeferRefresh())
        {
            _dataGridCollectionView.SortDescriptions.Clear();
            // A null argument leaves the view unsorted.
            if (sortDescriptions != null)
            {
                _dataGridCollectionView.SortDescriptions.AddRange(sortDescriptions);
            }
        }
    }

    /// <summary>
    /// True when at least one sort description is active.
    /// </summary>
    public bool IsSorted => (_dataGridCollectionView?.SortDescriptions?.Count ?? 0) > 0;

    /// <summary>
    /// Editing starts later, at ContextIdle. Setting CurrentColumn before BeginEdit makes the edit
    /// start in the editable column, and BeginEdit leads to OnBeginningEdit.
    /// </summary>
    public void TuneValue()
    {
        if (_editColumn == null)
        {
            return;
        }
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            CurrentColumn = _editColumn;
            BeginEdit();
        }, DispatcherPriority.ContextIdle);
    }

    public bool IsEditing => _editedPvm != null;

    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
        // When no PanelParameterViewModel is selected, the edit goes ahead untracked and IsEditing
        // stays false.
        if (SelectedItem is not PanelParameterViewModel pvm)
        {
            return;
        }
        if (pvm.CanTune)
        {
            _editedPvm = pvm;
            pvm.StartEdit();
        }
        else
        {
            // Cancelling keeps parameters that cannot be tuned out of edit mode.
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Every ending of an edit, commit or cancel, clears the tracked row.
    /// </summary>
    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e) => _editedPvm = null;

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

    private static void DataGrid_PreviewKeyDown(KeyEventArgs e)
    {
        // Modifiers must match exactly: Ctrl+Shift+C reaches default and is not handled.
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Enter:
                        // Execute returns an observable, and the ReactiveUI command only runs once
                        // it is subscribed to.
                        ViewModel?.TuneValueCommand.Execute().Subscribe();
                        break;
                    case Key.Home:
                        ViewModel?.SelectFirstItemCommand.Execute().Subscribe();
                        break;
                    case Key.End:
                        ViewModel?.SelectLastItemCommand.Execute().Subscribe();
                        break;
                    case Key.Delete:
                        ViewModel?.DeleteCommand.Execute().Subscribe();
                        break;
                    case Key.Escape:
                        ViewModel?.UnselectCommand.Execute().Subscribe();
                        break;
                    default:
                        // Returning early leaves Handled false, so the grid's normal key handling
                        // still runs.
                        return;
                }
                break;
            case KeyModifiers.Control:
                switch (e.Key)
                {
                    case Key.X:
                        ViewModel?.CutCommand.Execute().Subscribe();
                        break;
                    case Key.C:
                        ViewModel?.CopyCommand.Execute().Subscribe();
                        break;
                    case Key.V:
                        ViewModel?.PasteCommand.Execute().Subscribe();
                        break;
                    case Key.Up:
                        ViewModel?.MoveUpCommand.Execute().Subscribe();
                        break;
                    case Key.Down:
                        ViewModel?.MoveDownCommand.Execute().Subscribe();
                        break;
                    case Key.U:
                        ViewModel?.UnsortCommand.Execute().Subscribe();
                        break;
                    case Key.A:
                        ViewModel?.SelectAllCommand.Execute().Subscribe();
                        break;
                    default:
                        return;
                }
                break;
            case KeyModifiers.Shift:
                // Shift+Home is the only Shift chord handled; other Shift keys pass through.
                if (e.Key != Key.Home)
                {
                    return;
                }
                ViewModel?.ScrollToCurrentCommand.Execute().Subscribe();
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void Cell_PreviewKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Enter:
                        // Enter writes the value but does not end the edit here. Handled is set,
                        // so the grid does not also commit.
                        _editedPvm?.WriteEditValue();
                        break;
                    case Key.Up:
                        // Up and Down spin in single steps. PageUp, PageDown and Shift+Up/Down
                        // pass true for the faster spin.
                        _editedPvm?.SpinValue(SpinDirection.Increase);
                        break;
                    case Key.Down:
                        _editedPvm?.SpinValue(SpinDirection.Decrease);
                        break;
                    case Key.PageUp:
                        _editedPvm?.SpinValue(SpinDirection.Increase, true);
                        break;
                    case Key.PageDown:
                        _editedPvm?.SpinValue(SpinDirection.Decrease, true);
                        break;
                    default:
                        return;
                }
                break;
            case KeyModifiers.Shift:
                switch (e.Key)
                {
                    case Key.Up:
                        _editedPvm?.SpinValue(SpinDirection.Increase, true);
                        break;
                    case Key.Down:
                        _editedPvm?.SpinValue(SpinDirection.Decrease, true);
                        break;
                    default:
                        return;
                }
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void PreviewTextInput(object? sender, TextInputEventArgs e)
    {
        // The handler is registered on this grid, so sender is normally the grid itself. Text goes
        // to the selected parameter, not only the edited one.
        if (sender is not DataGrid dg || dg.SelectedItem is not PanelParameterViewModel pvm)
        {
            return;
        }
        if (e.Text is null)
        {
            return;
        }
        // Validate receives the whole event args, not just the text.
        pvm.Validate(e);
    }

    /// <summary>
    /// Indexes are in the view's sorted order. A negative index means the last item: with 5 items,
    /// -1 becomes 4. On an empty view it stays -1 and gives null.
    /// </summary>
    public object? SortedDataGridItem(int idx)
    {
        if (_dataGridCollectionView == null)
        {
            return null;
        }
        if (idx < 0)
        {
            idx = _dataGridCollectionView.Count - 1;
        }
        if (idx < 0 || idx >= _dataGridCollectionView.Count)
        {
            return null;
        }
        return _dataGridCollectionView.GetItemAt(idx);
    }

    public object? BottomMostVisibleItem
    {
        get
        {
            // Only rows the presenter has realized are examined, so rows virtualized away are
            // never considered.
            var rowsPresenter = this.FindDescendantOfType<DataGridRowsPresenter>();
            if (rowsPresenter == null)
            {
                return null;
            }
            DataGridRow? bottomMostRow = null;
            foreach (var child in rowsPresenter.Children)
            {
                if (child is not DataGridRow row || !row.IsVisible)
                {
                    continue;
                }
                // The first visible row is taken without the coverage test below, so a lone,
                // partly hidden row is still returned.
                if (bottomMostRow == null)
                {
                    bottomMostRow = row;
                    continue;
                }
                // A row counts only if at least 60% of its height lies inside the presenter. With
                // height 100 and a 20-high row, top 85 gives 97 and is kept, but top 90 gives 102
                // and is skipped.
                if (row.Bounds.Top + row.Bounds.Height * 0.6 > rowsPresenter.Bounds.Height)
                {
                    continue;
                }
                if (row.Bounds.Bottom > bottomMostRow.Bounds.Bottom)
                {
                    bottomMostRow = row;
                }
            }
            // Gives the row's item, or null when no row is visible.
            return bottomMostRow?.DataContext;
        }
    }

    public void WriteButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The button handlers act only while a row is being edited; otherwise _editedPvm is null
        // and nothing happens.
        _editedPvm?.WriteEditValue();
    }

    public void SlowSpinButton_Click(object? sender, SpinEventArgs e)
    {
        _editedPvm?.SpinValue(e.Direction);
    }

    public void FastSpinButton_Click(object? sender, SpinEventArgs e)
    {
        // Passing true selects the same fast spin as PageUp and PageDown.
        _editedPvm?.SpinValue(e.Direction, true);
    }
}
