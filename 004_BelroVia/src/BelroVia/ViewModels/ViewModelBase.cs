/*
 * Common base for view models; it adds nothing to ReactiveUI's ReactiveObject change notification.
 */
using ReactiveUI;

namespace BelroVia.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
