/*
 * Shows a modal dialog for editing a control ID, which ShowAsync returns once the dialog closes.
 * Enter or the Set button returns the text box's current text. Escape or Cancel returns null. The
 * dialog starts with the current ID selected and focused, and explanatory text is shown beneath
 * it.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace WinPanel.Views;

public partial class SetControlIDWindow : CenterOwnerWindow
{
    public static async Task<string?> ShowAsync(string controlID, Window? owner = null)
    {
        var dialog = new SetControlIDWindow(controlID);
        return await dialog.ShowDialog<string?>(owner ?? MainWindow.Instance);
    }

    public SetControlIDWindow()
    {
        InitializeComponent(true, true);
    }

    private SetControlIDWindow(string controlID) : this()
    {
        controlIDTextBox.Text = controlID;
        // Selecting and focusing wait until the text box is attached to the visual tree, because
        // focus cannot be given to a control that is not yet displayed. Starting with the whole ID
        // selected lets typing replace it.
        controlIDTextBox.AttachedToVisualTree += (s, e) =>
        {
            controlIDTextBox.SelectAll();
            controlIDTextBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        };
        var s = new StringBuilder();
        s.AppendLine("The ControlID is used to identify the control and is used as a prefix for its tags in some tools.");
        s.AppendLine("Some controls do not allow the ControlID to be changed, or allow the ControlID to be set only once.");
        messageLabel.Content = s.ToString();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Escape:
                        // Null marks a cancel, which callers can tell apart from an empty string
                        // entered by the user.
                        Close(null);
                        break;
                    case Key.Enter:
                        // The text is returned as typed, with no trimming or validation, so an
                        // empty or unchanged ID can come back.
                        Close(controlIDTextBox.Text);
                        break;
                    case Key.Left:
                    case Key.Right:
                        // Left and Right swap focus between the two buttons; if focus is on the
                        // text box, they move it to Cancel.
                        if (cancelButton.IsFocused)
                            setButton.Focus(NavigationMethod.Tab, KeyModifiers.None);
                        else
                            cancelButton.Focus(NavigationMethod.Tab, KeyModifiers.None);
                        break;
                    default:
                        return;
                }

                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// This returns the same result as pressing Enter in OnKeyDown.
    /// </summary>
    public void SetButtonClick(object sender, RoutedEventArgs e) => Close(controlIDTextBox.Text);

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close(null);
}
