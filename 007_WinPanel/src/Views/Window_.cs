/*
 * Adds a ShowWindow extension that restores a minimized window to its normal state, then shows and
 * activates it.
 */
using Avalonia.Controls;

namespace WinPanel.Views
{
    public static class Window_
    {
        public static void ShowWindow(this Window window)
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Show();
            window.Activate();
        }
    }
}
