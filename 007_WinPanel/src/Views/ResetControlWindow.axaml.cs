/*
 * Shows a modal warning that resetting the control may lose unsaved tunable values, and returns
 * whether the user chose Reset or Cancel. ShowAsync builds the dialog around a save callback, and
 * Save Values runs that callback without closing, so the user can save first and then reset.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WinPanel.Views;

public partial class ResetControlWindow : CenterOwnerWindow
{
    public enum Response
    {
        /// <summary>
        /// Cancel is the first member and so the default value, which the awaited dialog yields
        /// when closed without a result, as on Escape.
        /// </summary>
        Cancel,
        Reset
    }

    private readonly Action _saveValues;

    /// <summary>
    /// A null owner falls back to the main window instance.
    /// </summary>
    public static async Task<Response> ShowAsync(Action saveValues, Window owner = null)
    {
        var dialog = new ResetControlWindow(saveValues);
        return await dialog.ShowDialog<Response>(owner ?? MainWindow.Instance);
    }

    public ResetControlWindow()
    {
        InitializeComponent();
        messageLabel1.Content = "The Reset-operation is not supported on all control platforms.\n" +
                                "On some controls a Reset has to be performed by restarting the application with AppManager.\n" +
                                "Please consult the control documentation for the proper procedure to Reset the control.";
        messageLabel2.Content = "A Reset will cause tunable changes since the last save to get lost.\n" +
                                "Choose 'Save Values' first and subsequently perform a 'Reset' to ensure retaining recent changes.";
        SetDefaultControl(saveValuesButton);
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist first; that public constructor
    /// leaves the callback null, making Save Values do nothing.
    /// </summary>
    private ResetControlWindow(Action saveValues) : this()
    {
        _saveValues = saveValues;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Any held modifier lets the key pass through unhandled.
        if (e.KeyModifiers != KeyModifiers.None) return;
        
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                break;
            
            // Left cycles Cancel, Reset, Save Values, then back to Cancel, skipping Reset while it
            // is disabled; Right walks the same ring the other way.
            case Key.Left:
                if (saveValuesButton.IsFocused) cancelButton.Focus(NavigationMethod.Tab); 
                else if (resetButton.IsFocused) saveValuesButton.Focus(NavigationMethod.Tab); 
                else if (cancelButton.IsFocused) { if (resetButton.IsEnabled) resetButton.Focus(NavigationMethod.Tab);  else saveValuesButton.Focus(NavigationMethod.Tab); }
                break;

            case Key.Right:
                if (saveValuesButton.IsFocused) { if (resetButton.IsEnabled) resetButton.Focus(NavigationMethod.Tab); else cancelButton.Focus(NavigationMethod.Tab); }
                else if (resetButton.IsFocused) cancelButton.Focus(NavigationMethod.Tab); 
                else if (cancelButton.IsFocused) saveValuesButton.Focus(NavigationMethod.Tab); 
                break;

            default:
                // Unlisted keys return before e.Handled is set, so they keep routing.
                return;
        }
        
        e.Handled = true;
    }

    public void SaveValuesButtonClick(object sender, RoutedEventArgs e)
    {
        // Keeps the dialog open so Reset can follow the save.
        _saveValues?.Invoke();
    }

    public void ResetButtonClick(object sender, RoutedEventArgs e) => Close(Response.Reset);

    public void CancelButtonClick(object sender, RoutedEventArgs e) => Close(Response.Cancel);
}
