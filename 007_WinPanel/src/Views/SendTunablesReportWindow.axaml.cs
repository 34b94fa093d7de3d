/*
 * Shows a modal report about sending tunables to a control, given its ID and IP address. The user
 * can either run a save callback and close, or just close. ShowAsync builds the dialog through the
 * private constructor and awaits it over the given owner, or over MainWindow.Instance when none is
 * passed. The private constructor chains to the parameterless one so the markup is loaded before
 * the named controls are filled in.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace WinPanel.Views;

public partial class SendTunablesReportWindow : CenterOwnerWindow
{
    private readonly Action _saveValues;

    public static async Task ShowAsync(
        string controlID, 
        string IPAddress,
        string report, 
        Action saveValues,
        Window? owner = null)
    {
        var dialog = new SendTunablesReportWindow(controlID, IPAddress, report, saveValues);
        await dialog.ShowDialog(owner ?? MainWindow.Instance);
    }

    public SendTunablesReportWindow()
    {
        InitializeComponent(true, true);
        // A no-op default keeps _saveValues non-null for a window built with the parameterless
        // constructor.
        _saveValues = () => { };
    }

    private SendTunablesReportWindow(string controlID, string IPAddress, string report, Action saveValues) : this()
    {
        Title = $"Send tunables to '{controlID}' at IP {IPAddress}";
        reportTextBlock.Text = report;
        _saveValues = saveValues;
        SetDefaultControl(storeButton);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.KeyModifiers)
        {
            case KeyModifiers.None:
                switch (e.Key)
                {
                    case Key.Escape:
                        Close();
                        break;
                    case Key.Left:
                    case Key.Right:
                        // With only two buttons, Left and Right do the same thing: each moves
                        // focus to whichever button is not focused now.
                        if (skipStoreButton.IsFocused)
                            storeButton.Focus(NavigationMethod.Tab, KeyModifiers.None);
                        else
                            skipStoreButton.Focus(NavigationMethod.Tab, KeyModifiers.None);
                        break;
                    default:
                        // Other unmodified keys return here with Handled left false, so they keep
                        // their normal routing; keys pressed with any modifier are also left
                        // unhandled.
                        return;
                }

                e.Handled = true;
                break;
        }
    }

    public void StoreButtonClick(object sender, RoutedEventArgs e)
    {
        // The callback runs synchronously before Close, so the save is done by the time the
        // awaited ShowAsync returns.
        _saveValues();
        Close();
    }

    public void SkipStoreButtonClick(object sender, RoutedEventArgs e) => Close();
}
