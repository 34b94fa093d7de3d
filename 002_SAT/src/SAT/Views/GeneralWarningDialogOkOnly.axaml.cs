/*
 * Shows a warning with only an OK button, which closes the window without a result; the controls
 * are looked up by name after the markup loads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public class GeneralWarningDialogOkOnly : Window
{
    internal Label WarningMsg;
    internal Button OkButton;

    public GeneralWarningDialogOkOnly()
    {
        InitializeComponent();
    }

    public GeneralWarningDialogOkOnly(string msg) : this()
    {
        WarningMsg.Content = msg;
        OkButton.IsDefault = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        WarningMsg = this.FindControl<Label>("WarningMsg");
        OkButton = this.FindControl<Button>("OkButton");
    }
}
