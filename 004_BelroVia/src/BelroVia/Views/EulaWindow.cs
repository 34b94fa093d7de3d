using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BelroVia.Views;

// Modal license dialog that gates installation: the service pack cannot proceed
// until the user explicitly accepts the EULA.
public class EulaWindow : Window
{
    private bool _accepted;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    internal global::Avalonia.Controls.Border DialogBorder;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    internal global::Avalonia.Controls.TextBlock EulaText;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    internal global::Avalonia.Controls.TextBlock Prompt;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    internal global::Avalonia.Controls.CheckBox Acknowledged;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    internal global::Avalonia.Controls.Button AcceptButton;

    public EulaWindow()
    {
        InitializeComponent();
        _accepted = false;
    }

    // Applies the current theme's foreground/background brushes and loads the
    // EULA text into the read-only body.
    public void Prepare(string text)
    {
        Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
        DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
        Acknowledged.Foreground = Foreground;
        Prompt.Foreground = Foreground;
        EulaText.Text = text;
    }

    public bool Accepted => _accepted;

    public void AcceptCommand(object sender, RoutedEventArgs e)
    {
        _accepted = true;
        Close();
    }

    public void CloseCommand(object sender, RoutedEventArgs e) => Close();

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml)
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        var nameScope = this.FindNameScope();
        DialogBorder = nameScope?.Find<global::Avalonia.Controls.Border>("DialogBorder");
        EulaText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("EulaText");
        Prompt = nameScope?.Find<global::Avalonia.Controls.TextBlock>("Prompt");
        Acknowledged = nameScope?.Find<global::Avalonia.Controls.CheckBox>("Acknowledged");
        AcceptButton = nameScope?.Find<global::Avalonia.Controls.Button>("AcceptButton");
    }
}
