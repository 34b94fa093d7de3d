/*
 * Code-behind for an Avalonia window where parameters are picked from a browse tree and added to a
 * datalog configuration. The constructor stores the window in the static Instance and wires
 * handlers on the tree and the tab control. Plain Enter, a double-click on a leaf and a drop over
 * the data grid all run the same AddParametersCommand on the static view model. A single left
 * press on a tree item's text captures the pointer and attaches move and release handlers, and
 * release detaches them again. Closing is passed to the view model, and OnClosed clears Instance
 * so that GetOrCreate builds a new window next time.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class DatalogCfgWindow : Window
    {
        public static DatalogCfgWindow Instance { get; private set; }   // Must be a singleton

        /// <summary>
        /// Returns the open window if there is one; otherwise the constructor stores the new window
        /// in Instance, so later calls get that same object until OnClosed clears it.
        /// </summary>
        public static DatalogCfgWindow GetOrCreate() => Instance ?? new DatalogCfgWindow();

        private static DatalogCfgWindowViewModel ViewModel => DatalogCfgWindowViewModel.Instance;

        public DatalogCfgWindow()
        {
            InitializeComponent();
            Instance = this;
            DataContext = new DatalogCfgWindowViewModel();

            AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble,
                handledEventsToo: false);
            // Tunnel routing lets this handler see key presses before the tree's items handle
            // them.
            TreeView.AddHandler(KeyDownEvent, TreeView_PreviewKeyDown,
                RoutingStrategies.Tunnel, handledEventsToo: false);
            TreeView.TextInput += TreeView_TextInput;
            TreeView.AddHandler(PointerPressedEvent, TreeView_PreviewPointerPressed,
                RoutingStrategies.Tunnel, handledEventsToo: false);

            TabControl.AddHandler(PointerPressedEvent, TabControl_PointerPressed,
                RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        }

        public DatalogCfgViewModel? LastTabDataContext { get; private set; }

        // On click, try to find the tab element under the mouse and select it
        private void TabControl_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // This is stored even when no tab matches below, and it is null when the source is not
            // a Control or its context is another type.
            LastTabDataContext = (e.Source as Control)?.DataContext as DatalogCfgViewModel;
            // Each TabItem's visual subtree is searched for the event source; the first tab that
            // contains it is selected and the search stops.
            var tabHeaders = TabControl.GetLogicalDescendants().OfType<TabItem>();
            foreach (var tabHeader in tabHeaders)
            {
                var visualDescendants = tabHeader.GetVisualDescendants();
                foreach (var visualDescendant in visualDescendants)
                {
                    if (e.Source == visualDescendant)
                    {
                        tabHeader.IsSelected = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Because this is async void, the window goes on closing once the view model's task first
        /// yields, so only changes made to e before that point take effect.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            await DatalogCfgWindowViewModel.Instance.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            DatalogCfgWindowViewModel.Instance.UpdateApplicationProperties();
            Instance = null;
            base.OnClosed(e);
        }

        private async void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            if (ViewModel != null) await ViewModel.OnKeyDown(e);
        }

        private void TreeView_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // Any modifier, as in Shift+Enter, lets the key pass unhandled.
            if (e.KeyModifiers != KeyModifiers.None) return;
            if (e.Key == Key.Enter)
            {
                // Execute returns an observable, and Subscribe is what starts the command.
                ViewModel?.AddParametersCommand.Execute().Subscribe();
                e.Handled = true;
            }
        }

        private void TreeView_TextInput(object? sender, TextInputEventArgs e)
        {
            if (TreeView.SelectedItem is not BrowseTreeNode selectedNode) return;

            // Typed text moves the selection to the node's next match; with no match the selection
            // stays where it is.
            var match = selectedNode.FindNextMatch(e.Text);
            if (match != null) TreeView.SelectedItem = match;
        }

        // On left-click on text item, check double-click and start a drag&drop operation
        private void TreeView_PreviewPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (ViewModel == null) return;

            var point = e.GetCurrentPoint(this);
            // Don't respond to right-click
            if (!point.Properties.IsLeftButtonPressed) return;

            // The clicked TextBlock is found either as the source itself or as the first child of
            // the StackPanel inside a ContentPresenter.
            var tb = e.Source is TextBlock
                ? e.Source as TextBlock // Source can be a TextBlock or its parent ContentPresenter
                : ((e.Source as Avalonia.Controls.Presenters.ContentPresenter)?.Child as StackPanel)
                ?.Children[0] as TextBlock;
            // For Doubleclick on the Icon
            if (tb == null)
                tb = ((((e.Source as Border)?.Child as Grid)?.Children[1] as Avalonia.Controls.Presenters.ContentPresenter)
                    ?.Child as StackPanel)
                    ?.Children[0] as TextBlock;

            // Any other source, such as a click on empty space, is ignored.
            if (tb == null)
            {
                return;
            }
            var node = tb.DataContext as BrowseTreeNode;
            if (node == null)
            {
                return;
            }

            // Nodes the view model rejects can be neither double-clicked in nor dragged.
            if (!ViewModel.CanAddNodeToCfg(node))
            {
                return;
            }

            // Double-click
            if (e.ClickCount == 2)
            {
                // Skip Package node information nodes
                if (node.IsLeaf)
                {
                    // A double-click on a node that is not a leaf adds nothing.
                    ViewModel?.AddParametersCommand.Execute().Subscribe();
                }
            }
            else
            {
                // Possible drag&drop start
                e.Pointer.Capture(tb);
                // The capture keeps pointer events going to tb when the mouse leaves the tree, so
                // these handlers still see the move and the release over the grid.
                tb.PointerMoved += Tb_PointerMoved;
                tb.PointerReleased += Tb_PointerReleased;
            }
        }

        /// <summary>
        /// Returns false when no DatalogCfgDataGrid instance exists.
        /// </summary>
        private static bool IsInDataGrid(PointerEventArgs e) => DatalogCfgDataGrid.Instance?.HitTest(e) ?? false;

        // Detect if mouse has been dragged into DataGrid
        private void Tb_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (e.Source is TextBlock tb)
            {
                // Visually show the pointer by changing its cursor when dragging over DataGrid
                tb.Cursor = IsInDataGrid(e) ? new Cursor(StandardCursorType.DragMove) : new Cursor(StandardCursorType.No);
            }
        }

        private void Tb_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.Source is TextBlock tb)
            {
                // The capture is released and both handlers are detached, so the next press does
                // not subscribe them a second time.
                e.Pointer.Capture(null);
                tb.PointerMoved -= Tb_PointerMoved;
                tb.PointerReleased -= Tb_PointerReleased;
                tb.Cursor = Cursor.Default;

                // If the mouse button is released over the grid, send command to insert new rows
                if (IsInDataGrid(e)) ViewModel?.AddParametersCommand.Execute().Subscribe();
            }
        }
    }
}
