using System;
using System.Linq;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ReactiveUI;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This holds the most recently constructed window.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

        public MainWindow() : this(null)
        {
        }

        MenuItem _lastToggledColumnsMenuItem = null;
        bool _closeConfirmed = false;

        public MainWindow(string[]? args)
        {
            Instance = this;
            InitializeComponent();

            ApplicationProperties.Load();

            DataContext = new MainWindowViewModel(args);
            AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The tunnel handler sees Enter before the tree's own key handling does.
            TreeView.AddHandler(KeyDownEvent, TreeView_PreviewKeyDown, RoutingStrategies.Tunnel);
            TreeView.TextInput += TreeView_TextInput;
            // The tunnel handler sees a press before the tree item handles it.
            TreeView.AddHandler(PointerPressedEvent, TreeView_PreviewPointerPressed, RoutingStrategies.Tunnel);
            IPAddressTextBox.AddHandler(KeyDownEvent, IPAddressTextBox_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            TreeViewContextMenu_IPAddressTextBox.AddHandler(KeyDownEvent, IPAddressTextBox_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ColumnsMenuItem.AddHandler(KeyDownEvent, ColumnsMenuItem_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            ColumnsMenuItem.AddHandler(KeyUpEvent, ColumnsMenuItem_KeyUp, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            PanelTabControl.AddHandler(PointerPressedEvent, TabControl_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        private void ColumnsMenuItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter)
            {
                // On key down, remember the sub-item and move focus to its parent. On key up,
                // focus returns to that item, so focus stays on the item that Enter toggled.
                _lastToggledColumnsMenuItem = e.Source as MenuItem;
                ColumnsMenuItem.Focus();
            }
        }

        private void ColumnsMenuItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Enter)
            {
                _lastToggledColumnsMenuItem?.Focus();
            }
        }

        public PanelViewModel? LastTabDataContext { get; private set; }

        private void TabControl_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            LastTabDataContext = (e.Source as Control)?.DataContext as PanelViewModel;

            // Select the tab whose visual subtree holds the clicked element. The first match wins
            // and the search stops there.
            var tabItems = PanelTabControl.GetLogicalDescendants().OfType<TabItem>();
            foreach (var i in tabItems)
            {
                var visuals = i.GetVisualDescendants();
                foreach (var v in visuals)
                {
                    if (e.Source == v)
                    {
                        i.IsSelected = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// This is async void, so only what runs before the first await can hold the close. The
        /// prompts run in order: main view model, tunable window, data-log window. Any of them may
        /// set e.Cancel.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e)
        {
            if (_closeConfirmed) return;
            await MainWindowViewModel.Instance.OnClosing(e);
            if (TunableWindowViewModel.Instance is not null)
            {
                await TunableWindowViewModel.Instance.OnClosing(e);
            }
            if (DatalogCfgWindowViewModel.Instance is not null)
            {
                await DatalogCfgWindowViewModel.Instance.OnClosing(e);
            }
            // The diagnostic log window is closed even when a prompt cancels the close.
            DiagnosticLogWindow.Instance?.Close();
            if (e.Cancel)
            {
                return;
            }
            // Close() runs OnClosing again. This flag lets that second pass return at once, so the
            // window closes without asking a second time.
            _closeConfirmed = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            MainWindowViewModel.Instance.OnClosed();
            base.OnClosed(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyModifiers)
            {
                case KeyModifiers.None:
                    switch (e.Key)
                    {
                        case Key.Enter:
                            if (ViewModel is null)
                            {
                                return;
                            }
                            if (ViewModel.IsConnected)
                            {
                                return;
                            }
                            // ReactiveCommand.Execute does nothing until its result is subscribed.
                            ViewModel.ConnectCommand.Execute().Subscribe();
                            break;
                        default:
                            return;
                    }
                    break;
                case KeyModifiers.Control:
                    switch (e.Key)
                    {
                        case Key.N:
                            ViewModel?.AddPanelCommand.Execute().Subscribe();
                            break;
                        case Key.T:
                            ViewModel?.ShowTunableWindowCommand.Execute().Subscribe();
                            break;
                        case Key.D:
                            ViewModel?.ShowDatalogCfgWindowCommand.Execute().Subscribe();
                            break;
                        case Key.R:
                            ViewModel?.RetrieveTunablesCommand.Execute().Subscribe();
                            break;
                        case Key.F:
                            ViewModel?.FindCommand.Execute().Subscribe();
                            break;
                        default:
                            return;
                    }
                    break;
                case KeyModifiers.Control | KeyModifiers.Shift:
                    switch (e.Key)
                    {
                        case Key.T:
                            ViewModel?.OpenTunableListCommand.Execute().Subscribe();
                            break;
                        case Key.D:
                            ViewModel?.OpenDatalogCfgCommand.Execute().Subscribe();
                            break;
                        default:
                            return;
                    }
                    break;
                default:
                    return;
            }
            // Handled is set only when a shortcut matched. Modifiers must match exactly, so
            // Ctrl+Alt+N falls through unhandled. Enter while connected also returns unhandled.
            e.Handled = true;
        }

        private void IPAddressTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyModifiers)
            {
                case KeyModifiers.None:
                    switch (e.Key)
                    {
                        case Key.Enter:
                            if (ViewModel is null)
                            {
                                return;
                            }
                            if (ViewModel.IsConnected)
                            {
                                return;
                            }
                            ViewModel?.ConnectCommand.Execute().Subscribe();
                            // Handled stops the window handler from running Connect a second time
                            // for the same Enter.
                            e.Handled = true;
                            break;
                    }
                    break;
            }
        }

        private void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyModifiers)
            {
                case KeyModifiers.None:
                    switch (e.Key)
                    {
                        case Key.Enter:
                            if (ViewModel is null)
                            {
                                return;
                            }
                            if (ViewModel.IsConnected)
                            {
                                ViewModel?.AddParametersCommand.Execute().Subscribe();
                                // Focus goes back to the tree after adding, so Enter can add
                                // again.
                                TreeView.Focus();
                            }
                            else
                            {
                                ViewModel?.ConnectCommand.Execute().Subscribe();
                            }
                            // Handled stops Enter from bubbling up to Window_KeyDown, so one key
                            // press never runs two commands.
                            e.Handled = true;
                            break;
                    }
                    break;
            }
        }

        private void TreeView_TextInput(object? sender, TextInputEventArgs e)
        {
            // Type-to-search starts from the selected node. With no selection, typed text is
            // ignored.
            if (TreeView.SelectedItem is not BrowseTreeNode browseTreeNode)
            {
                return;
            }
            BrowseTreeNode? node = browseTreeNode.FindNextMatch(e.Text);
            if (node != null)
            {
                TreeView.SelectedItem = node;
            }
        }

        private void TreeView_PreviewPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (ViewModel is null)
            {
                return;
            }

            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The press may land on the text itself, on the item's content presenter, or on its
            // border. Each fallback follows that template's layout down to the item's first text
            // block.
            if (e.Source is not TextBlock tb)
            {
                tb = ((e.Source as ContentPresenter)?.Child as StackPanel)?.Children[0] as TextBlock;
            }
            if (tb == null)
            {
                tb = ((((((e.Source as Border)?.Child as Grid)?.Children[1] as ContentPresenter)?.Child as StackPanel))?.Children[0] as TextBlock);
            }

            if (tb == null)
            {
                return;
            }

            if (tb.DataContext is not BrowseTreeNode tn)
            {
                return;
            }

            if (!ViewModel.CanAddNodeToPanel(tn))
            {
                return;
            }

            // A double-click adds only leaf nodes. A single press starts a drag instead.
            if (e.ClickCount == 2)
            {
                if (tn.IsLeaf)
                {
                    ViewModel?.AddParametersCommand.Execute().Subscribe();
                }
            }
            else
            {
                // Capture sends move and release events to the text block even after the pointer
                // leaves it.
                e.Pointer.Capture(tb);

                tb.PointerMoved += Tb_PointerMoved;
                tb.PointerReleased += Tb_PointerReleased;
            }
        }

        /// <summary>
        /// This is false when no panel grid exists.
        /// </summary>
        private static bool IsInDataGrid(PointerEventArgs e) => PanelDataGrid.Instance?.HitTest(e) ?? false;

        private void Tb_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (e.Source is TextBlock tb)
            {
                // The cursor shows whether releasing here would drop onto the panel grid.
                tb.Cursor = IsInDataGrid(e) ? new Cursor(StandardCursorType.DragMove) : new Cursor(StandardCursorType.No);
            }
        }

        private void Tb_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (e.Source is TextBlock tb)
            {
                // The handlers are detached on release so they don't pile up over later presses.
                // This happens before the drop check.
                e.Pointer.Capture(null);

                tb.PointerMoved -= Tb_PointerMoved;
                tb.PointerReleased -= Tb_PointerReleased;

                tb.Cursor = Avalonia.Input.Cursor.Default;

                if (IsInDataGrid(e))
                {
                    ViewModel?.AddParametersCommand.Execute().Subscribe();
                }
            }
        }

        public void CloseIPAddressListFlyout()
        {
            IPAddressListButton?.Flyout?.Hide();
            TreeViewContextMenu_IPAddressListButton?.Flyout?.Hide();
        }

        /// <summary>
        /// The edit box takes focus as soon as it is attached.
        /// </summary>
        private void EditBox_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            (sender as TextBox)?.Focus();
        }

        private void WriteButton_Click(object? sender, RoutedEventArgs e)
        {
            // These button handlers forward to the panel grid and do nothing when no grid exists.
            PanelDataGrid.Instance?.WriteButton_Click(sender, e);
        }

        private void SlowSpinButton_Click(object? sender, Avalonia.Controls.SpinEventArgs e)
        {
            PanelDataGrid.Instance?.SlowSpinButton_Click(sender, e);
        }

        private void FastSpinButton_Click(object? sender, Avalonia.Controls.SpinEventArgs e)
        {
            PanelDataGrid.Instance?.FastSpinButton_Click(sender, e);
        }
    }
}
