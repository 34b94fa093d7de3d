using Avalonia.Controls;

namespace WinPanel.Views
{
    /// <summary>
    /// The content of one tab of the tunable window (TunableWindow.axaml's ContentTemplate): the
    /// grid of a TunableListViewModel.
    /// </summary>
    public partial class TunableListView : UserControl
    {
        public TunableListView()
        {
            InitializeComponent();
        }
    }
}
