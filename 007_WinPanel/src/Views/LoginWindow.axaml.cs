using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WinPanel.Views;

/// <summary>
/// Asks for the user name and password Session.Connect needs. Returns null on Cancel or Escape.
/// Credentials remembered for the address (Session.CredentialsCache) fill the boxes.
/// </summary>
public partial class LoginWindow : CenterOwnerWindow
{
    public static async Task<Session.Credentials.NonExpiring?> ShowAsync(string ipAddress, Session.Credentials? cached, Window? owner = null)
    {
        var dialog = new LoginWindow(ipAddress, cached);
        return await dialog.ShowDialog<Session.Credentials.NonExpiring?>(owner ?? MainWindow.Instance);
    }

    public LoginWindow()
    {
        InitializeComponent();
    }

    private LoginWindow(string ipAddress, Session.Credentials? cached) : this()
    {
        messageLabel.Content = "Log in to the control at " + ipAddress;
        userNameTextBox.Text = cached?.Username ?? string.Empty;
        passwordTextBox.Text = cached?.Password ?? string.Empty;
        cacheCheckBox.IsChecked = cached is not null;
        SetDefaultControl(string.IsNullOrEmpty(userNameTextBox.Text) ? userNameTextBox : okButton);
    }

    private Session.Credentials.NonExpiring Credentials =>
        new(userNameTextBox.Text ?? string.Empty, passwordTextBox.Text ?? string.Empty, cacheCheckBox.IsChecked ?? false);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyModifiers != KeyModifiers.None) return;
        switch (e.Key)
        {
            case Key.Escape:
                Close(null);
                break;
            case Key.Enter:
                Close(Credentials);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    public void OkButtonClick(object sender, RoutedEventArgs e) => Close(Credentials);

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close(null);
}
