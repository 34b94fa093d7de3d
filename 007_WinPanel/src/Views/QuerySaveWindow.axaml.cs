using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace WinPanel.Views;

public class QuerySaveWindow : CenterOwnerWindow
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Label messageLabel;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Button saveButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Button dontSaveButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    internal Button cancelButton;
    public enum Response
    {
        Cancel = 0,
        Save,
        DontSave
    };

    public static async Task<Response> ShowAsync(string message, Window? owner = null)
    {
        var dialog = new QuerySaveWindow(message);
        return await dialog.ShowDialog<Response>(owner ?? MainWindow.Instance);
    }

    public QuerySaveWindow()
    {
        InitializeComponent();
    }

    private QuerySaveWindow(string message) : this()
    {
        messageLabel.Content = message;
        SetDefaultControl(saveButton);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Escape:
                        Close();
                        break;
                    case Key.Left:
                        if (cancelButton.IsFocused)
                            dontSaveButton.Focus(NavigationMethod.Unspecified);
                        else if (dontSaveButton.IsFocused)
                            saveButton.Focus(NavigationMethod.Unspecified);
                        else
                            cancelButton.Focus(NavigationMethod.Tab);
                        break;
                    case Key.Right:
                        if (cancelButton.IsFocused)
                            saveButton.Focus(NavigationMethod.Tab);
                        else if (saveButton.IsFocused)
                            dontSaveButton.Focus(NavigationMethod.Tab);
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

    public void SaveButtonClick(object sender, RoutedEventArgs e) => Close(Response.Save);

    public void DontSaveButtonClick(object sender, RoutedEventArgs e) => Close(Response.DontSave);

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close(Response.Cancel);

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.1.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
        var nameScope = this.FindNameScope();
        messageLabel = nameScope?.Find<global::Avalonia.Controls.Label>("messageLabel");
        saveButton = nameScope?.Find<global::Avalonia.Controls.Button>("saveButton");
        dontSaveButton = nameScope?.Find<global::Avalonia.Controls.Button>("dontSaveButton");
        cancelButton = nameScope?.Find<global::Avalonia.Controls.Button>("cancelButton");
    }
}
