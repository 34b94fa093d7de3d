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

        public static TunableWindow GetOrCreate() => Instance ?? new TunableWindow();

        /// <summary>
        /// Handlers go through the static TunableWindowViewModel.Instance, not through DataContext.
        /// </summary>
        private static TunableWindowViewModel ViewModel => TunableWindowViewModel.Instance;

        /// <summary>
        /// Kept between an Enter KeyDown and its KeyUp. It is null when the Enter key came from
        /// something that is not a MenuItem.
        /// </summary>
        MenuItem? _lastToggledColumnsMenuItem = null;

        public TunableWindow()
        {
            // Set before InitializeComponent so GetOrCreate returns this window from then on.
            Instance = this;

            InitializeComponent();
            
            DataContext = new TunableWindowViewModel();

            // Direct and Bubble catch keys raised on the window and keys bubbling up from
            // children. Events a child already marked handled do not reach Window_KeyDown.
            AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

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
                // Focus moves to the parent first, and ColumnsMenuItem_KeyUp hands it back to the
                // remembered item.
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

        private async void Window_KeyDown(object? sender, KeyEventArgs e)
        {
            // Modifiers are compared for equality, so a combination such as Ctrl+Alt matches no
            // branch.
            if (e.KeyModifiers == KeyModifiers.Control)
            {
                switch (e.Key)
                {
                    case Key.S:
                        {
                            if (await ViewModel.SaveDataAndShowMessage())
                            {
                                // Runs only after a successful save, and waits for ContextIdle so
                                // the save buttons are refreshed after pending dispatcher work.
                                await Dispatcher.UIThread.InvokeAsync(ViewModel.CommandUpdateSaveButtonsIsEnabled, DispatcherPriority.ContextIdle);
                            }
                        }
                        break;
                    case Key.C:
                        ViewModel.CopyCommand(null);
                        break;
                    case Key.V:
                        ViewModel.PasteFromClipboard();
                        break;
                    case Key.X:
                        ViewModel.CutAndPasteClipboard();
                        break;
                    case Key.D:
                        ViewModel.ResetCommand(null);
                        break;
                    case Key.A:
                        ViewModel.SelectAllCommand();
                        break;
                    case Key.R:
                        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                        {
                            ViewModel.CommandSaveAs();
                        }
                        break;
                    case Key.F:
                        ViewModel.CommandFindText();
                        break;
                    // Key.Add and Key.Subtract are the numeric keypad plus and minus keys.
                    case Key.Add:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.Ten, Direction.Up);
                        break;
                    case Key.Subtract:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.Ten, Direction.Down);
                        break;
                    case Key.M:
                        ViewModel.CommandSetCompareBaseline();
                        break;
                    case Key.G:
                        ViewModel.CommandScrollToCurrentRowIndex();
                        break;
                    case Key.OemComma/*VK_OEM_COMMA*/:
                        // Tab moves run only when the command allows them, for example not past
                        // the end.
                        if (!ViewModel.MoveTabLeftCommand.CanExecute(null))
                        {
                            return;
                        }
                        ViewModel.MoveTabLeftCommand.Execute(null);
                        break;
                    case Key.OemPeriod/*VK_OEM_PERIOD*/:
                        if (!ViewModel.MoveTabRightCommand.CanExecute(null))
                        {
                            return;
                        }
                        ViewModel.MoveTabRightCommand.Execute(null);
                        break;
                    case Key.E:
                        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                        {
                            TunableDataGrid.Instance?.Edit();
                        }
                        else
                        {
                            ViewModel.CommandCloseSelectedTab();
                        }
                        break;
                    case Key.Z:
                        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
                        {
                            TunableDataGrid.Instance?.CommandModifyValueMinimum();
                        }
                        else
                        {
                            TunableDataGrid.Instance?.CommandModifyValueMinus1Percent();
                        }
                        break;
                }
            }
            else if (e.KeyModifiers == KeyModifiers.Alt)
            {
                switch (e.Key)
                {
                    case Key.Delete:
                        ViewModel.ClearCommand(null);
                        break;
                    case Key.Insert:
                        ViewModel.CopyFromClipboard();
                        break;
                    case Key.Z:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.Quarter, Direction.Down);
                        break;
                    case Key.X:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.Quarter, Direction.Up);
                        break;
                    case Key.V:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.One, Direction.Down);
                        break;
                    case Key.W:
                        TunableDataGrid.Instance?.CommandModifyValue(AmountModify.One, Direction.Up);
                        break;
                    case Key.OemPlus  /*VK_OEM_PLUS*/:
                        TunableDataGrid.Instance?.Edit();
                        break;
                }
            }
            else if(e.KeyModifiers == KeyModifiers.Shift)
            {
                switch(e.Key)
                {
                    case Key.Delete:
                        ViewModel.RemoveCommand(null);
                        break;
                }
            }
            else if (e.KeyModifiers == KeyModifiers.None)
            {
                switch (e.Key)
                {
                    case Key.F5:
                        // Reload runs only when the command currently allows it.
                        if (ViewModel.ReloadCommand.CanExecute(null))
                        {
                            ViewModel.ReloadCommand.Execute(null);
                        }
                        break;
                    case Key.F6:
                        ViewModel.CommandModificationsMenuItem();
                        break;
                    case Key.F7:
                        ViewModel.CommandCompareMenuItem();
                        break;
                }
            }
        }
        
        private void TabItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch(e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // After an Add, a count of 1 means this is the first tab. Focusing the grid
                    // waits for ContextIdle so the new tab's content can be built first.
                    if (TabControl.ItemCount == 1)
                    {
                        Dispatcher.UIThread.InvokeAsync(() => TunableDataGrid.Instance?.Focus(), DispatcherPriority.ContextIdle);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Removed tabs are passed on so the grid can drop state it kept for them.
                    TunableDataGrid.Instance?.PurgeStateCache(e.OldItems);
                    break;
            }
        }

        private void TabControl_GotFocus(object? sender, GotFocusEventArgs e)
        {
            // With no grid instance the fallback is true, so focus stays put. It is also left
            // alone while a cell is being edited.
            if(TunableDataGrid.Instance?.IsEditing ?? true)
            {
                return;
            }

            TunableDataGrid.Instance?.Focus();
        }

        /// <summary>
        /// This override returns at the view model's first incomplete await, so the window sees
        /// only what OnClosing sets on e before that point.
        /// </summary>
        protected override async void OnClosing(WindowClosingEventArgs e) => await ViewModel.OnClosing(e);

        protected override void OnClosed(System.EventArgs e)
        {
            ViewModel.UpdateApplicationProperties();
            // Cleared after closing, so the next GetOrCreate builds a new window instead of
            // returning a closed one.
            Instance = null;
            base.OnClosed(e);
        }
        private void TabControl_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Pressing anywhere inside a tab's visual tree selects that tab. The first TabItem
            // whose descendants include the pressed element wins. A press outside every tab
            // changes nothing.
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
