using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

/// <summary>
/// The constructors set the message; the header names it an error.
/// </summary>
public partial class GeneralErrorDialog : Window
{
    public GeneralErrorDialog()
    {
        InitializeComponent();
    }

    public GeneralErrorDialog(string msg) : this()
    {
        ErrHeader.Content = "An error occurred:";
        ErrMsg.Content = msg;
        OkButton.IsDefault = true;
    }

    public GeneralErrorDialog(System.Exception ex) : this(ex.Message)
    {
    }

    private void OkButton_Click(object? s, RoutedEventArgs e)
    {
        Close();
    }

    private void OkButton_Load(object? s, RoutedEventArgs e)
    {
        Close();
    }
}
