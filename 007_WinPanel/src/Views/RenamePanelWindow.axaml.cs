using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace WinPanel.Views;

public class RenamePanelWindow : CenterOwnerWindow
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal TextBox editBox;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Button okButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Button cancelButton;

    public static async Task<string?> ShowAsync(string panelName, Window? owner = null)
    {
        var dialog = new RenamePanelWindow(panelName);
        return await dialog.ShowDialog<string?>(owner ?? MainWindow.Instance);
    }

    public RenamePanelWindow()
    {
        InitializeComponent();
    }

    private RenamePanelWindow(string panelName) : this()
    {
        editBox.Text = panelName;
        // auto select and focus
        editBox.AttachedToVisualTree += (s, e) =>
        {
            editBox.SelectAll();
            editBox.Focus();
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Enter:
                        Close(editBox.Text);
                        break;
                    case Key.Escape:
                        Close(null);
                        break;
                    case Key.Left:
                    case Key.Right:
                        if (cancelButton.IsFocused)
                            okButton.Focus(NavigationMethod.Tab);
                        else
                            cancelButton.Focus(NavigationMethod.Tab);
                        break;
                    default:
                        return;
                }
                e.Handled = true;
                break;
            default:
                break;
        }
    }

    public void OkButtonClick(object sender, RoutedEventArgs e) => Close(editBox.Text);

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close(null);

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        editBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("editBox");
        okButton = nameScope?.Find<global::Avalonia.Controls.Button>("okButton");
        cancelButton = nameScope?.Find<global::Avalonia.Controls.Button>("cancelButton");
    }
}
