using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

/// <summary>
/// The (message, header) constructor fills ErrHeader and ErrMsg after the layout is loaded.
/// </summary>
public partial class ErrorDialog : Window
{
    public ErrorDialog()
    {
        InitializeComponent();
    }

    public ErrorDialog(string errMsg, string errHeader) : this()
    {
        ErrHeader.Content = errHeader;
        ErrMsg.Content = errMsg;
        OkButton.IsDefault = true;
    }

    private void OkButton_Click(object? s, RoutedEventArgs e)
    {
        Close();
    }
}
