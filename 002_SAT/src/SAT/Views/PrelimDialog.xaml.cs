using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;

namespace SAT.Views
{
    public partial class PrelimDialog : Window
    {
        public PrelimDialog()
        {
            InitializeComponent();
        }

        private void OnOkBtnClick(object s, RoutedEventArgs e)
        {
            Close();
        }
    }
}
