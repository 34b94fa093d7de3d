// TunableWindow's first key handler, left out of the build (see README): an older version's
// shortcuts, calling view-model and grid members that exist nowhere. The built window handles its
// keys in InternalOnKeyDown (TunableWindow.InternalKeyDown.axaml.cs).
using Avalonia.Input;
using Avalonia.Threading;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class TunableWindow
    {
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
    }
}
