using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public partial class GeneralWarningDialogOkOnly : Window
{
    public GeneralWarningDialogOkOnly()
    {
        InitializeComponent();
    }

    /// <summary>
    /// this() loads the controls before the message is set. With IsDefault, Enter closes the
    /// dialog.
    /// </summary>
    public GeneralWarningDialogOkOnly(string msg) : this()
    {
        WarningMsg.Content = msg;
        OkButton.IsDefault = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without a result, so the dialog reports no choice and serves only as an
        // acknowledgement.
        Close();
    }
}
