/*
 * Window that loads its markup and keeps a reference to the label named msg, so code in the
 * assembly can change the text it shows.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;

namespace SAT.Views
{
    public class WorkingDialog : Window
    {
        internal Avalonia.Controls.Label msg;

        public WorkingDialog()
        {
            InitializeComponent();
        }        
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                AvaloniaXamlLoader.Load(this);
            }
            msg = this.FindControl<Avalonia.Controls.Label>("msg");
        }
    }
}
