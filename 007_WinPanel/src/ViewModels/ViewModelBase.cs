/*
 * Base class that gives view models ReactiveUI's ReactiveObject change notification.
 */
using ReactiveUI;

namespace WinPanel.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
