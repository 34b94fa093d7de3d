using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Reflection;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WinPanel.ViewModels;

namespace WinPanel.Views;

/// <summary>
/// Serves as a data grid for tunables.
/// </summary>
public class TunableDataGrid : DataGrid
{
    /// <summary>
    /// Creates an instance of <see cref="TunableDataGrid"/>
    /// </summary>
    public TunableDataGrid()
    {
        // Each construction overwrites this static, so it refers only to the most recently created
        // grid.
        Instance = this;
    }

    /// <summary>
    /// The currently created instance
    /// </summary>
    public static TunableDataGrid? Instance { get; private set; } = null; // The currently created instance

    /// <summary>
    /// If <c>true</c>, the grid is currently editing a cell.
    /// </summary>
    public bool IsEditing { get; private set; } = false;

    /// <inheritdoc />
    protected override Type StyleKeyOverride => typeof(DataGrid);

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Get the first editable column so that we can trigger editing.
        foreach (DataGridColumn column in Columns)
        {
            if (!column.IsReadOnly)
            {
                // Only the first editable column is used. If every column is read-only this stays
                // null and EditValue does nothing.
                _editColumn = column;
                break;
            }
        }

        // Add some event handlers.
        AddHandler<KeyEventArgs>(KeyDownEvent, PreviewKeyDown, RoutingStrategies.Tunnel);
        // These handlers are attached in OnInitialized, so initialization is expected to happen
        // once per instance. A second call would attach every handler again.
        SelectionChanged += OnSelectionChanged;
        VerticalScroll += OnVerticalScroll;
        EffectiveViewportChanged += OnEffectiveViewportChanged;

        // Make sure the column visibility descriptors are ready.
        _ = ViewModel.ColumnVisibilityDescriptors;
    }

    /// <summary>
    /// Updates our reference to the underlying collection view.
    /// It would be more robust and apparently more idiomatic if we could bind the grid's SortDescriptions
    /// property to our underlying collection view and fully lean on the standard binding, but making that
    /// work reliably with initial sorting, caching of sorting amongst multiple data contexts, etc is very 
    /// difficult. This approach is a bit hacky, but it reliably allows us to cache sorting and avoid blank
    /// rows and stuck scrolling when changing data sets.
    /// </summary>
    private void UpdateCollectionView()
    {
        // These two lines are equivalent to DataConnection.DataSource, which is not publicly accessible.
        object? dataConnection = GetType().GetProperty("DataConnection", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this);
        // If either reflected property is missing or the source is not a DataGridCollectionView,
        // this stays null and the previous reference is kept.
        DataGridCollectionView? dataGridCollectionView = dataConnection?.GetType()?.GetProperty("DataSource")?.GetValue(dataConnection) as DataGridCollectionView;

        // Update our idea of what the current collection view of this grid is.
        if (dataGridCollectionView != null && dataGridCollectionView != _dataGridCollectionView)
        {
            // A handler is attached only once per new view, when the reference changes, so
            // repeated calls with the same view add no duplicate subscription. Handlers on earlier
            // views are left attached.
            dataGridCollectionView.SortDescriptions.CollectionChanged += OnSortingChanged;
            _dataGridCollectionView = dataGridCollectionView;
        }
    }

    /// <inheritdoc />
    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();

        // Once we get bound to the actual data, we ought to know what the collection view is.
        if (ItemsSource == null)
        {
            return;
        }
        UpdateCollectionView();

        // Restore the sorting, selection, and scrolling state if we have any.
        State? state = GetStateCache(true);
        // Restore runs only after UpdateCollectionView, because SetSorting does nothing while the
        // collection view reference is null.
        state?.Restore(this);
    }

    /// <inheritdoc />
    protected override void OnColumnSorting(DataGridColumnEventArgs e)
    {
        // Before we do normal sorting, we should update the collection view reference here to make sure it is up-to-date.
        UpdateCollectionView();
        base.OnColumnSorting(e);
    }

    /// <summary>
    /// Removes any cached states for the provided items.
    /// </summary>
    /// <param name="removedItems">Removed items to remove states for.</param>
    public void PurgeStateCache(IList? removedItems)
    {
        if (removedItems == null)
        {
            return;
        }
        foreach (object removedItem in removedItems)
        {
            // Items with no cached state are ignored, because Remove returns false without
            // throwing.
            _ = _statesByDataContext.Remove(removedItem);
        }
    }

    /// <summary>
    /// Retrieves the <see cref="State"/> for the current data context.
    /// </summary>
    /// <param name="createIfNotFound">If <c>true</c>, a <see cref="State"/> will be created and cached if one is not found for the data context.</param>
    /// <returns>The <see cref="State"/>.</returns>
    private State? GetStateCache(bool createIfNotFound = false)
    {
        // Make sure we have a data context.
        if (DataContext == null)
        {
            return null;
        }

        // Get the state, creating one if requested.
        if (!_statesByDataContext.TryGetValue(DataContext, out State? state) || state == null)
        {
            if (createIfNotFound)
            {
                state = new();
                // States are keyed by data context object identity or equality and stay in the
                // dictionary until PurgeStateCache removes them.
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
    /// Scrolls the specified item into view once the dispatcher is idle.
    /// </summary>
    /// <param name="item">Item to scroll into view.</param>
    public void DispatchScrollIntoView(object? item) => Dispatcher.UIThread.InvokeAsync(() => ScrollIntoView(item, null), DispatcherPriority.ContextIdle);

    /// <summary>
    /// Called when the sorting changes to trigger an auto-scroll and invoke relevant events.
    /// </summary>
    /// <param name="sender">The object that called the event handler.</param>
    /// <param name="e">Notifies listeners of dynamic changes, such as when items get added and removed.</param>
    private void OnSortingChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The collection object itself is cached, not a copy. Because it is the live
        // SortDescriptions of the current view, later changes to that view show through the cached
        // state.
        GetStateCache()?.CacheSorting(_dataGridCollectionView?.SortDescriptions);
        // Dispatched so that the scroll happens after the view has re-sorted. If nothing is
        // selected, the item passed is null.
        DispatchScrollIntoView(SelectedItem);
        SortingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called when the grid's selection changes.
    /// </summary>
    /// <param name="sender">The object that called the event handler.</param>
    /// <param name="e">Information about the event.</param>
    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        GetStateCache()?.CacheSelectedItems(this);
    }

    /// <summary>
    /// Called when the vertical scroll position changes.
    /// </summary>
    /// <param name="sender">The object that called the event handler.</param>
    /// <param name="e">Information about the event.</param>
    private void OnVerticalScroll(object? sender, Avalonia.Controls.Primitives.ScrollEventArgs e)
    {
        GetStateCache()?.CacheScrollState(this);
    }

    /// <summary>
    /// Called when the effective viewport changes.
    /// </summary>
    /// <param name="sender">The object that called the event handler.</param>
    /// <param name="e">Information about the event.</param>
    private void OnEffectiveViewportChanged(object? sender, EffectiveViewportChangedEventArgs e)
    {
        GetStateCache()?.CacheScrollState(this);
    }

    /// <summary>
    /// Applies the specified sorting to the current collection view.
    /// </summary>
    /// <param name="sortDescriptions">Sort descriptions to apply.</param>
    public void SetSorting(DataGridSortDescriptionCollection? sortDescriptions)
    {
        // Handle conditions that do not allow us to set the sorting.
        if (_dataGridCollectionView == null)
        {
            return;
        }

        // Defer the refresh so the clear and the re-add produce one view refresh, not an unsorted
        // refresh followed by a sorted one.
        using (_dataGridCollectionView.DeferRefresh())
        {
            _dataGridCollectionView.SortDescriptions.Clear();
            if (sortDescriptions != null)
            {
                _dataGridCollectionView.SortDescriptions.AddRange(sortDescriptions);
            }
        }
    }

    /// <summary>
    /// Returns <c>true</c> if any sorting has been applied to the underlying collection view.
    /// </summary>
    public bool IsSorted => (_dataGridCollectionView?.SortDescriptions?.Count ?? 0) > 0;

    /// <summary>
    /// Event that fires when sorting changes.
    /// </summary>
    public event EventHandler? SortingChanged;

    /// <summary>
    /// Returns the sorted data grid item at the specified index.
    /// </summary>
    /// <param name="idx">Index, with -1 denoting the last index</param>
    /// <returns>The data grid item, or <c>null</c> if out of bounds.</returns>
    public object? SortedDataGridItem(int idx)
    {
        // Without a collection view there is nothing to return.
        if (_dataGridCollectionView == null)
        {
            return null;
        }

        // -1 denotes the last index.
        if (idx < 0)
        {
            // With an empty view, -1 maps to -1 here and falls through to the bounds check below,
            // which returns null.
            idx = _dataGridCollectionView!.Count - 1;
        }

        // Don't blow up if we are out of bounds.
        if (idx < 0 || idx >= _dataGridCollectionView!.Count)
        {
            return null;
        }

        return _dataGridCollectionView!.GetItemAt(idx);
    }

    /// <summary>
    /// Returns the bottom-most data item that is at least 60% visible.
    /// </summary>
    public object? BottomMostVisibleItem
    {
        get
        {
            // Search all children of the items presenter in search of the bottom-most one.
            DataGridRowsPresenter? itemsPanel = this.FindDescendantOfType<DataGridRowsPresenter>();
            if (itemsPanel == null)
            {
                return null;
            }
            DataGridRow? bottomMostChild = null;
            foreach (Control child in itemsPanel.Children)
            {
                // Skip anything that isn't a DataGridRow.
                if (child is not DataGridRow row || !row.IsVisible)
                {
                    continue;
                }

                // Save the first one we encounter or the one that is bottom-most-visible.
                if (bottomMostChild == null)
                {
                    // The first visible row is taken without the 60% check, so a single partly
                    // visible row can still be returned.
                    bottomMostChild = row;
                }
                else
                {
                    // Make sure the row is at least 60% visible.
                    if (row.Bounds.Top + row.Bounds.Height * 0.6 > itemsPanel.Bounds.Height)
                    {
                        continue;
                    }
                    // If it is beyond the bottom of the current, it becomes the new one.
                    if (row.Bounds.Bottom > bottomMostChild.Bounds.Bottom)
                    {
                        bottomMostChild = row;
                    }
                }
            }

            return bottomMostChild?.DataContext;
        }
    }

    /// <summary>
    /// Triggers value editing in a data grid cell.
    /// </summary>
    public void EditValue()
    {
        // Handle conditions that do not allow us to edit values.
        if (_editColumn == null)
        {
            return;
        }

        // We cannot directly call methods that trigger a refresh because the right-click menus will get mad at us and close.
        // The task must originate from the idle priority queue for some reason.
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            // The edit column is set as current first, because BeginEdit edits the current cell.
            CurrentColumn = _editColumn;
            BeginEdit();
        }, DispatcherPriority.ContextIdle);
    }

    /// <inheritdoc />
    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
        // If something unvalidated is selected, we should never trigger the edit here.
        if (SelectedItem is not TunableViewModel item)
        {
            // The edit is left uncancelled and IsEditing stays false when the selection is not a
            // TunableViewModel.
            return;
        }
        if (item.IsComparison)
        {
            // Comparison entries are never editable in place.
            e.Cancel = true;
        }
        else
        {
            e.Cancel = false;
            IsEditing = true;
        }
    }

    /// <inheritdoc />
    protected override void OnCellEditEnding(DataGridCellEditEndingEventArgs e)
    {
        // If the actual editing action was successful, we should save the value.
        if (e.EditAction == DataGridEditAction.Commit    // The edit is being committed
            && SelectedItem is TunableViewModel item    // The selected item is a TunableViewModel
            && e.EditingElement is TextBox textBox)    // The editor is a TextBox
        {
            // Only text from a TextBox editor is saved. Cancelled edits and other editor types are
            // discarded.
            item.SetCurrentValue(textBox.Text);
        }

        // We are no longer editing after editing ended.
        IsEditing = false;
    }

    /// <summary>
    /// What to do when a key is pressed and the instance decides where to dispatch the event.
    /// </summary>
    /// <param name="sender">The object that called the event handler.</param>
    /// <param name="e">Information about the key press event.</param>
    private void PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (IsEditing)
        {
            // While a cell is being edited, only Enter and Escape are intercepted. Other keys
            // reach the cell editor untouched.
            Cell_PreviewKeyDown(e);
        }
        else
        {
            DataGrid_PreviewKeyDown(e);
        }
    }

    /// <summary>
    /// What to do when a key is pressed and we aren't editing.
    /// </summary>
    /// <param name="e">Information about the key press event.</param>
    private static void DataGrid_PreviewKeyDown(KeyEventArgs e)
    {
        // Handle key down events without any special modifiers.
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Home:
                        // Subscribe is required to actually run the reactive command, because
                        // Execute alone is cold.
                        ViewModel.SelectFirstItemCommand.Execute().Subscribe();
                        break;
                    case Key.End:
                        ViewModel.SelectLastItemCommand.Execute().Subscribe();
                        break;
                    case Key.Enter:
                        ViewModel.EditValueCommand.Execute().Subscribe();
                        break;
                    case Key.Escape:
                        ViewModel.UnselectCommand.Execute().Subscribe();
                        break;
                    case Key.Delete:
                        ViewModel.DeleteCommand.Execute().Subscribe();
                        break;
                    default:
                        // Unhandled keys return before e.Handled is set, so they continue to the
                        // grid and its children.
                        return;
                };
                break;

            // Handle key down events with the control button modifier.
            case KeyModifiers.Control:
                switch (e.Key)
                {
                    case Key.X:
                        ViewModel.CutCommand.Execute().Subscribe();
                        break;
                    case Key.C:
                        ViewModel.CopyCommand.Execute().Subscribe();
                        break;
                    case Key.V:
                        ViewModel.PasteCommand.Execute().Subscribe();
                        break;
                    case Key.F:
                        ViewModel.FindCommand.Execute().Subscribe();
                        break;
                    case Key.Up:
                        ViewModel.MoveUpCommand.Execute().Subscribe();
                        break;
                    case Key.Down:
                        ViewModel.MoveDownCommand.Execute().Subscribe();
                        break;
                    case Key.U:
                        ViewModel.UnsortCommand.Execute().Subscribe();
                        break;
                    case Key.A:
                        ViewModel.SelectAllCommand.Execute().Subscribe();
                        break;
                    default:
                        return;
                }
                break;

            // Handle key down events with the shift button modifier.
            case KeyModifiers.Shift:
                if (e.Key == Key.Home)
                {
                    ViewModel.ScrollToCurrentCommand.Execute().Subscribe();
                }
                else
                {
                    // Only Shift+Home is claimed. Other shifted keys keep their default behavior,
                    // such as extending the selection.
                    return;
                }

                break;

            default:
                return;
        }

        // In any case, the event has been handled at this point.
        e.Handled = true;
    }

    /// <summary>
    /// What to do when a key is pressed and we are editing.
    /// </summary>
    /// <param name="e">Information about the key press event.</param>
    private void Cell_PreviewKeyDown(KeyEventArgs e)
    {
        // Handle key down events without any special modifiers.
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
                };

                // The key is marked handled only for Enter and Escape, so the grid does not also
                // act on them, for example by moving to the next row on Enter.
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Holds all the caches for a particular data context.
    /// </summary>
    private class State
    {
        /// <summary>
        /// Caches sorting state.
        /// </summary>
        /// <param name="sortDescriptions">Sorting state collection</param>
        public void CacheSorting(DataGridSortDescriptionCollection? sortDescriptions) => _sortDescriptions = sortDescriptions;

        /// <summary>
        /// Caches selected items.
        /// </summary>
        /// <param name="dataGrid">Data grid whose selected items will be cached.</param>
        public void CacheSelectedItems(DataGrid dataGrid)
        {
            _selectedItems.Clear();
            foreach (object item in dataGrid.SelectedItems)
            {
                _selectedItems.Add(item);
            }
        }

        /// <summary>
        /// Caches scroll state.
        /// </summary>
        /// <param name="dataGrid">Data grid whose scroll state will be cached.</param>
        public void CacheScrollState(TunableDataGrid dataGrid) => _bottomMostVisibleItem = dataGrid.BottomMostVisibleItem;

        /// <summary>
        /// Restores cached state.
        /// </summary>
        /// <param name="dataGrid">Data grid to restore state to.</param>
        public void Restore(TunableDataGrid dataGrid)
        {
            // Restore the sorting, selection, and scroll position.
            dataGrid.SetSorting(_sortDescriptions);
            // Each Add below raises SelectionChanged, which re-caches the selection into this same
            // State. The loop therefore reads from _selectedItems while CacheSelectedItems may
            // clear and refill it.
            dataGrid.SelectedItems.Clear();
            foreach (object item in _selectedItems)
            {
                dataGrid.SelectedItems.Add(item);
            }
            // The scroll is dispatched at ContextIdle so it runs after the sorting and selection
            // changes above have been laid out.
            dataGrid.DispatchScrollIntoView(_bottomMostVisibleItem);
        }

        /// <summary>
        /// Cached sort descriptions
        /// </summary>
        private DataGridSortDescriptionCollection? _sortDescriptions;

        /// <summary>
        /// Cached selected items
        /// </summary>
        private readonly List<object> _selectedItems = new();

        /// <summary>
        /// Cached bottom-most visible item in the viewport
        /// </summary>
        private object? _bottomMostVisibleItem;
    }

    /// <summary>
    /// Maps data context to the state for that grouping.
    /// </summary>
    private readonly Dictionary<object, State?> _statesByDataContext = new();

    /// <summary>
    /// Column to use for triggering value editing.
    /// </summary>
    private DataGridColumn? _editColumn;

    /// <summary>
    /// Current collection view
    /// </summary>
    private DataGridCollectionView? _dataGridCollectionView;

    /// <summary>
    /// Shorthand for the data model
    /// </summary>
    private static TunableWindowViewModel ViewModel => TunableWindowViewModel.Instance;
}
