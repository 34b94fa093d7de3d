using Avalonia.Interactivity;

namespace ZalvaniaManager
{
    /// <summary>
    /// Click handlers of the Accounts menu items that act on the connected control, through the
    /// same dialogs as the RTN account menu.
    /// </summary>
    public partial class MainWindow
    {
        public void ChangePasswordCommand(object? sender, RoutedEventArgs e)
        {
            if (FirstLocalControlInterface != null) TryChangeRtnPassword(FirstLocalControlInterface);
        }

        public void LoginWithDifferentCredentialsCommand(object? sender, RoutedEventArgs e)
        {
            if (FirstLocalControlInterface != null) TryRtnReLogin(FirstLocalControlInterface);
        }

        /// <summary>
        /// Logs every local control in again (as Logout logs every one out), with its cached
        /// credentials while they last, else those entered in the login dialog.
        /// </summary>
        public async void ReLoginCommand(object? sender, RoutedEventArgs e)
        {
            foreach (var ci in LocalControlInterfaces.ToArray())
            {
                if (await GetLoginCredentials(ci.IPAddress, ci.ControlName, this) is CachedCredentials credentials)
                    ci.AMServiceLogin(credentials.AccountName, credentials.Password);
            }
        }
    }
}
