/*
 * Asks the user to confirm a warning, closing with true for OK or false for Cancel; Enter presses
 * OK.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public class GeneralWarningDialog : Window
{
    internal Label WarningMsg;
    internal Button OkButton;
    internal Button CancelButton;

    public GeneralWarningDialog()
    {
        InitializeComponent();
    }

    public GeneralWarningDialog(string msg) : this()
    {
        WarningMsg.Content = msg;
        OkButton.IsDefault = true;
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        WarningMsg = this.FindControl<Label>("WarningMsg");
        OkButton = this.FindControl<Button>("OkButton");
        CancelButton = this.FindControl<Button>("CancelButton");
    }
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // The value passed to Close becomes the result returned to a caller awaiting ShowDialog on
        // this window.
        Close(true);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
