using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WinPanel.ViewModels;

namespace WinPanel.Views;

/// <summary>
/// The view of EditPanelCfgIPWindowViewModel: changes the IP address a saved panel configuration
/// names and saves the configuration under a chosen name.
/// </summary>
public partial class EditPanelCfgIPWindow : CenterOwnerWindow
{
    public static async Task ShowAsync(string fileName, XmlElement documentNode, string currentIP, ObservableCollection<string> ipAddressList, Window? owner = null)
    {
        var dialog = new EditPanelCfgIPWindow();
        dialog.DataContext = new EditPanelCfgIPWindowViewModel(fileName, documentNode, currentIP, ipAddressList, dialog.CloseIPAddressListFlyout);
        await dialog.ShowDialog(owner ?? MainWindow.Instance);
    }

    public EditPanelCfgIPWindow()
    {
        InitializeComponent();
        SetDefaultControl(ipAddressTextBox);
    }

    private void CloseIPAddressListFlyout() => IPAddressListButton.Flyout?.Hide();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close();
}
