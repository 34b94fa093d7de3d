using Avalonia.Controls;
using Avalonia.Interactivity;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Tests;

/// <summary>
/// Drives BelroVia's main window as the job tests do: a session to one control, its messages and
/// the message boxes and windows it opens.
/// </summary>
static class Drive
{
    /// <summary>
    /// A main window with the control in its list (under the protocol given) and a session
    /// logged in to it.
    /// </summary>
    public static (MainWindow, ControlInterface) Connect(string ip, CS_CONNECT_TYPE type, string protocol, string account, string password)
    {
        var window = new MainWindow();
        window.Show();
        var ci = new ControlInterface(window, ip, type, 0, 0, account, password);
        bool added = false;
        window.AddControlToList(false, "", "", "", "", ip, protocol, ref added);
        window.LocalControlInterfaces.Add(ci);
        string message = "";
        Assert.True(ci.Connect(ref message), message);
        Assert.True(ControlInterfaceTests.WaitFor(() => ci.SessionFullyEstablished), "session not established");
        return (window, ci);
    }

    /// <summary>
    /// Closes the module explorers, the RTN sessions, the session and the window.
    /// </summary>
    public static void Close(MainWindow window, ControlInterface ci)
    {
        foreach (var explorer in window.OwnedWindows.OfType<BelroVia.Views.ModuleExplorer>().ToList()) explorer.Close();
        window.RtnControlInterfaces.ForEach(rtn => rtn.Disconnect(false));
        window.RtnControlInterfaces.Clear();
        ci.Disconnect(false);
        window.LocalControlInterfaces.Clear();
        window.Close();
    }

    public static string Messages(MainWindow window) => window.FindControl<TextBox>("ApplicationTabMessages")!.Text ?? "";

    public static T Owned<T>(Window owner, int seconds = 15) where T : Window
    {
        Assert.True(ControlInterfaceTests.WaitFor(() => owner.OwnedWindows.OfType<T>().Any(), seconds), $"no {typeof(T).Name}");
        return owner.OwnedWindows.OfType<T>().First();
    }

    /// <summary>
    /// Waits for a message box owned by the window and clicks its button; returns the box's text.
    /// </summary>
    public static string Answer(Window owner, string button = "Ok")
    {
        var box = Owned<ZalvaniaManager.MessageBox>(owner);
        string text = box.FindControl<TextBlock>("Text")!.Text ?? "";
        box.FindControl<StackPanel>("Buttons")!.Children.OfType<Button>().First(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ControlInterfaceTests.WaitFor(() => !owner.OwnedWindows.Contains(box), 5);
        return text;
    }
}
