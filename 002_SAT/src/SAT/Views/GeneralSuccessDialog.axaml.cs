/*
 * Shows a message in a window whose OK button closes it; the string constructor chains to this()
 * so the controls are found before SuccessMsg is set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public class GeneralSuccessDialog : Window
{
    internal Label SuccessMsg;
    internal Button OkButton;

    public GeneralSuccessDialog()
    {
        InitializeComponent();
    }

    public GeneralSuccessDialog(string msg) : this()
    {
        SuccessMsg.Content = msg;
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

        SuccessMsg = this.FindControl<Label>("SuccessMsg");
        OkButton = this.FindControl<Button>("OkButton");
    }
}
