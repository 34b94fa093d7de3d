// AccountInfo's own InitializeComponent and the fields it fills, as first written; left out of the
// build (README, "Left out of every build"): in a Debug build it attaches Avalonia's DevTools, which
// Avalonia 12 no longer has. The class takes the InitializeComponent generated from AccountInfo.axaml.
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelroVia.Views;

public partial class AccountInfo
{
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
