using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Collections.Generic;

namespace BelroVia.Views;

public partial class AccountInfo :Window
{
    private readonly int _iNum;
    private const int C_INDENT = 16;
    private static readonly List<AccountInfo> Instances = [];

    public AccountInfo()
    {
        InitializeComponent();
        Instances.Add(this);
        _iNum = Instances.Count;
        if (Instances.Count > 1)
        {
            var oPositionTimer = new System.Timers.Timer(500){AutoReset = false};
            oPositionTimer.Elapsed += CascadeWindowPosition;
            oPositionTimer.Start();
        }
    }

    private void CascadeWindowPosition(object? source, ElapsedEventArgs args)
    {
        //One may not call something that involves the UI from a background thread.
        //Thus temporarily we switch to the UI context (i.e. essentially the UI thread), and return to the background thread after this operation completes.
        Dispatcher.UIThread.InvokeAsync(() => { Position = new PixelPoint(Position.X + C_INDENT * _iNum, Position.Y + C_INDENT * _iNum);});
    }
    
    public void Show(ZalvaniaManager.ControlInterface controlInterface)
    {
        DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
        Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;

        ControlName.Content = controlInterface.ControlName;
        ControlType.Content = "(" + controlInterface.ControlType.ToString().ToLowerInvariant() + " cpu)";
        IPAddress.Content = controlInterface.IPAddress;
        Protocol.Content = controlInterface.Protocol;

        if (controlInterface.AccountName == "ServiceUser" && controlInterface.Password == "ServiceUser")
        {
            PasswordType.Content = "<default>";
            AccountName.Content = "<default>";
        }
        else
        {    
            AccountName.Content = controlInterface.AccountName;
            PasswordType.Content = controlInterface.IsFixedPasswordAccount ? "<fixed>" : "<modifiable>";
        }

        Expiration.Content = controlInterface.AccountExpirationString;            
        Level.Content = controlInterface.AccountLevel;
        
        Show();
    }

    public void CloseCommand(object sender, RoutedEventArgs e)
    {
        Close();
    }
    
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        Instances.Remove(this);
    }
}
