/*
 * Shows a window with a caller-supplied header and message, taken from named markup controls; the
 * OK button closes it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SAT.Views;

public class ErrorDialog : Window
{
    internal Label ErrHeader;
    internal Label ErrMsg;
    internal Button OkButton;

    public ErrorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so the control fields exist before use; IsDefault makes Enter press OK.
    /// </summary>
    public ErrorDialog(string errMsg, string errHeader) : this()
    {
        ErrHeader.Content = errHeader;
        ErrMsg.Content = errMsg;
        OkButton.IsDefault = true;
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
}
