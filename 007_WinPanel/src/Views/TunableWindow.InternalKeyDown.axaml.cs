/*
 * Maps Ctrl+letter key presses in this window to the view model's commands. W, D, N and R start
 * their commands and return at once, O and S are awaited, and every matched key marks the event
 * handled.
 */
using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WinPanel.ViewModels;
using ReactiveUI;
using WinPanel.Models;

namespace WinPanel.Views
{
    public partial class TunableWindow : Window
    {
        #pragma warning disable CA1416

        async void InternalOnKeyDown(object? sender, KeyEventArgs e)
        {
            KeyModifiers mod = e.KeyModifiers;
            // This is an exact match, not a flag test, so Ctrl+Shift+S or Ctrl+Alt+W match nothing
            // here.
            if (mod == KeyModifiers.Control)
            {
                Key key = e.Key;
                switch (key)
                {
                    case Key.W:
                        // Subscribe starts the command without waiting for it to finish.
                        ViewModel.ShowWinPanelCommand.Execute().Subscribe();
                        break;
                    case Key.D:
                        ViewModel.ShowDatalogCfgWindowCommand.Execute().Subscribe();
                        break;
                    case Key.N:
                        ViewModel.NewCommand.Execute().Subscribe();
                        break;
                    case Key.O:
                        // The handler resumes only after the open command completes.
                        await ViewModel.OpenCommand.Execute();
                        break;
                    case Key.S:
                        await ViewModel.SaveCommand.Execute();
                        break;
                    case Key.R:
                        ViewModel.RetrieveTunablesCommand.Execute().Subscribe();
                        break;
                    default:
                        // Returning skips the Handled flag, so other handlers still receive
                        // unmatched Ctrl combinations.
                        return;
                }
                e.Handled = true;
            }
        }
    }
}
