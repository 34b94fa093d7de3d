/*
 * Avalonia window that hosts a tab control and steers keyboard focus toward the shared
 * TunableDataGrid. The constructor publishes the window as the static Instance, sets a new view
 * model as DataContext and hooks key, pointer, focus and tab-collection handlers. Closing is
 * delegated to the shared TunableWindowViewModel, and OnClosed clears Instance so that GetOrCreate
 * builds a fresh window next time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WinPanel.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace WinPanel.Views
{
    public partial class TunableWindow : Window
    {
        public static TunableWindow? Instance { get; private set; }

        /// <summary>
        /// Returns the open window; after OnClosed has set Instance to null, a new window is
        /// constructed instead.
        /// </summary>
        public static TunableWindow GetOrCreate() => Instance ?? new TunableWindow();

        private static TunableWindowViewModel ViewModel => TunableWindowViewModel.Instance;

        /// <summary>
        /// Set on each unmodified Enter KeyDown inside ColumnsMenuItem and read on the following
        /// KeyUp; null when the key source was not a MenuItem, so KeyUp then focuses nothing.
        /// </summary>
        MenuItem? _lastToggledColumnsMenuItem = null;

        public TunableWindow()
        {
            // The newest constructed window always replaces any earlier Instance.
            Instance = this;

            InitializeComponent();
            
            DataContext = new TunableWindowViewModel();

            // Direct and Bubble catch keys raised on the window and keys bubbling up from
            // children. Events a child already marked handled do not reach InternalOnKeyDown.
            AddHandler(KeyDownEvent, InternalOnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            TabControl.PointerPressed += TabControl_PointerPressed;
            
            TabControl.Items.CollectionChanged += TabItems_CollectionChanged;
            
            TabControl.GotFocus += TabControl_GotFocus;
            
            ColumnsMenuItem.AddHandler(KeyDownEvent, ColumnsMenuItem_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            
            ColumnsMenuItem.AddHandler(KeyUpEvent, ColumnsMenuItem_KeyUp, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
        
        /// <summary>
        /// If a MenuItem under the ColumnsMenuItem is toggled by the Enter key,
        /// remembers it and moves the focus to the ColumnsMenuItem.
        /// </summary>
        private void ColumnsMenuItem_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter)
            {
                _lastToggledColumnsMenuItem = e.Source as MenuItem;
                ColumnsMenuItem.Focus();
            }
        }

        /// <summary>
        /// Keyboard interface seems to be irregular while selecting ColumnsMenuItem
        /// by the Enter key. On KeyUp of the Enter key,
        /// restores the focus to the last toggled MenuItem.
        /// </summary>
        private void ColumnsMenuItem_KeyUp(object? sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter)
            {
                _lastToggledColumnsMenuItem?.Focus();
            }
        }

        private void TabItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch(e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Only the first tab added triggers this; ContextIdle priority runs the focus
                    // call after pending layout and render work.
                    if (TabControl.ItemCount == 1)
                    {
                        Dispatcher.UIThread.InvokeAsync(() => TunableDataGrid.Instance?.Focus(), DispatcherPriority.ContextIdle);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Passes the removed tabs so the grid can drop state it cached for them.
                    TunableDataGrid.Instance?.PurgeStateCache(e.OldItems);
                    break;
            }
        }

        private void TabControl_GotFocus(object? sender, GotFocusEventArgs e)
        {
            // A missing grid counts as editing, so focus is only moved to an existing grid that is
            // not in edit mode.
            if(TunableDataGrid.Instance?.IsEditing ?? true)
            {
                return;
            }

            TunableDataGrid.Instance?.Focus();
        }

        /// <summary>
        /// The view model receives the closing args; base.OnClosing is not called here.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e) => await ViewModel.OnClosing(e);

        protected override void OnClosed(System.EventArgs e)
        {
            // Runs while Instance still points to this window.
            ViewModel.UpdateApplicationProperties();
            Instance = null;
            base.OnClosed(e);
        }
        private void TabControl_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Searches every TabItem's visual descendants for the pressed element; a click on any
            // part of a tab, such as its header text, selects that tab, and the first match ends
            // the search.
            IEnumerable<TabItem> enumerable = TabControl.GetLogicalDescendants().OfType<TabItem>();

            foreach (TabItem tabItem in enumerable)
            {
                IEnumerable<Visual> visuals = tabItem.GetVisualDescendants();

                foreach (Visual v in visuals)
                {
                    if (e.Source == v)
                    {
                        tabItem.IsSelected = true;
                        return;
                    }
                }
            }
        }
    }
}
