/*
 * View model for the main window, exposing only a fixed, read-only greeting string.
 */
using ReactiveUI;

namespace BelroVia.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        public string Greeting => "Welcome to Avalonia!";
    }
}
