/*
 * Shows an error window with a fixed header and a message taken from a string or an exception; the
 * named controls are filled from the loaded markup before the labels are set.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public class GeneralErrorDialog : Window
{
    internal Label ErrHeader;
    internal Label ErrMsg;
    internal Button OkButton;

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

    /// <summary>
    /// Only the exception's Message is shown; its type and stack trace are dropped.
    /// </summary>
    public GeneralErrorDialog(System.Exception ex) : this(ex.Message)
    {
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        ErrHeader = this.FindControl<Label>("ErrHeader");
        ErrMsg = this.FindControl<Label>("ErrMsg");
        OkButton = this.FindControl<Button>("OkButton");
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
