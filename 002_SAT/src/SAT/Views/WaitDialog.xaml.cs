using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace SAT.Views
{
    /// <summary>
    /// This progress notice has no buttons, so it closes only from code.
    /// </summary>
    public partial class WorkingDialog : Window
    {
        public WorkingDialog()
        {
            InitializeComponent();
        }        
    }
}
