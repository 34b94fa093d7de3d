using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public partial class GeneralSuccessDialog : Window
{
    public GeneralSuccessDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() loads the XAML first, so SuccessMsg and OkButton are set before they are
    /// used. IsDefault lets Enter press OK.
    /// </summary>
    public GeneralSuccessDialog(string msg) : this()
    {
        SuccessMsg.Content = msg;
        OkButton.IsDefault = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
