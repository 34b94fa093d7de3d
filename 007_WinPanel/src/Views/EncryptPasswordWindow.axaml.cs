/*
 * Shows a modal dialog that turns a typed password into an encrypted string with
 * CommandLineCredentialEncryption.Encrypt and copies that string to the main window's clipboard.
 * Both action buttons start disabled, and text-change handlers enable each one only while its
 * source box holds text.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace WinPanel.Views;

public partial class EncryptPasswordWindow : CenterOwnerWindow
{
    public static async Task ShowAsync()
    {
        var dlg = new EncryptPasswordWindow();
        // The awaited task finishes only when the dialog closes.
        await dlg.ShowDialog(MainWindow.Instance);
    }

    public EncryptPasswordWindow()
    {
        InitializeComponent();

        encryptButton.IsEnabled = false;
        copyButton.IsEnabled = false;
        passwordTextBox.TextChanged += PasswordTextBox_TextChanged;
        encryptedTextBox.TextChanged += EncryptedTextBox_TextChanged;
    }

    private void PasswordTextBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        => encryptButton.IsEnabled = passwordTextBox.Text?.Length > 0;

    private void EncryptedTextBox_TextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        => copyButton.IsEnabled = encryptedTextBox.Text?.Length > 0;

    private void EncryptButtonClick(object sender,Avalonia.Interactivity.RoutedEventArgs e)
        => encryptedTextBox.Text = CommandLineCredentialEncryption.Encrypt(passwordTextBox.Text ?? string.Empty);

    /// <summary>
    /// If Clipboard is null, nothing is copied.
    /// </summary>
    private void CopyButtonClick(object sender,Avalonia.Interactivity.RoutedEventArgs e) => MainWindow.Instance.Clipboard?.SetTextAsync(encryptedTextBox.Text);

    private void CloseButtonClick(object sender,Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
