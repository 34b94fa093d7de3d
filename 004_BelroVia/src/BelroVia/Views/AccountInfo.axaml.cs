using System.Diagnostics.CodeAnalysis;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System.Collections.Generic;

namespace BelroVia.Views;

public class AccountInfo :Window
{
    private readonly int _iNum;
    private const int C_INDENT = 16;
    private static readonly List<AccountInfo> Instances = [];

    internal Border DialogBorder;
    internal Label ControlName;
    internal Label ControlType;
    internal Label IPAddress;
    internal Label Protocol;
    internal Label AccountName;
    internal Label PasswordType;
    internal Label Expiration;
    internal Label Level;
    internal Button CloseButton;

    public AccountInfo()
    {
        InitializeComponent();
        Instances.Add(this);
        _iNum = Instances.Count;
        if (Instances.Count > 1)
        {
            var oPositionTimer = new Timer(500){AutoReset = false};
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
    
    [MemberNotNull(nameof(DialogBorder))]
    [MemberNotNull(nameof(ControlName))]
    [MemberNotNull(nameof(ControlType))]
    [MemberNotNull(nameof(IPAddress))]
    [MemberNotNull(nameof(Protocol))]
    [MemberNotNull(nameof(AccountName))]
    [MemberNotNull(nameof(PasswordType))]
    [MemberNotNull(nameof(Expiration))]
    [MemberNotNull(nameof(Level))]
    [MemberNotNull(nameof(CloseButton))]
    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        #if DEBUG
        if (attachDevTools)
            this.AttachDevTools();
        #endif
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        DialogBorder = this.FindNameScope()?.Find<Border>("DialogBorder");
        ControlName = this.FindNameScope()?.Find<Label>("ControlName");
        ControlType = this.FindNameScope()?.Find<Label>("ControlType");
        IPAddress = this.FindNameScope()?.Find<Label>("IPAddress");
        Protocol = this.FindNameScope()?.Find<Label>("Protocol");
        AccountName = this.FindNameScope()?.Find<Label>("AccountName");
        PasswordType = this.FindNameScope()?.Find<Label>("PasswordType");
        Expiration = this.FindNameScope()?.Find<Label>("Expiration");
        Level = this.FindNameScope()?.Find<Label>("Level");
        CloseButton = this.FindNameScope()?.Find<Button>("CloseButton");
    }
}
