/*
 * A simple dialog that loads its markup, binds the OkButton field by control name and closes when
 * OK is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;

namespace SAT.Views
{
    public class PrelimDialog : Window
    {
        internal Button OkButton;

        public PrelimDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With false, the markup is not loaded, but the button lookup still runs.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                AvaloniaXamlLoader.Load(this);
            }
            OkButton = this.FindControl<Button>("OkButton");
        }

        private void OnOkBtnClick(object s, RoutedEventArgs e)
        {
            Close();
        }
    }
}
