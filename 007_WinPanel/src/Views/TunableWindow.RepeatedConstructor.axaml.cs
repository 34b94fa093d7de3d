/*
 * Loads the window's markup, then attaches a fresh view model for its bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using WinPanel.ViewModels;

namespace WinPanel.Views
{
    public partial class TunableWindow : Window
    {
        public TunableWindow()
        {
            InitializeComponent();
            // Each new window gets its own view model instance.
            DataContext = new TunableWindowViewModel();
        }
    }
}
