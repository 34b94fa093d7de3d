/*
 * Keeps one diagnostic log window at a time: the constructor records itself in Instance and
 * closing clears it, so GetOrCreate reuses the open window or builds a new one. Escape closes it,
 * and Left or Right swap focus between the export and clear buttons.
 */
using Avalonia.Input;
using System;
using Avalonia.ReactiveUI;
using Avalonia.Controls;
using WinPanel.ViewModels;

namespace WinPanel.Views;

public partial class DiagnosticLogWindow : CenterOwnerWindow
{
    public static DiagnosticLogWindow Instance { get; private set; }
    
    public static DiagnosticLogWindow GetOrCreate()
    {
        return Instance ?? new DiagnosticLogWindow();
    }
    
    public DiagnosticLogWindow()
    {
        Instance = this;
        InitializeComponent();
        DataContext = new DiagnosticLogViewModel();
        
        SetDefaultControl(exportButton);
    }
    
    protected override void OnClosed(EventArgs e)
    {
        // Cleared first so a later GetOrCreate call builds a fresh window instead of returning
        // this closed one.
        Instance = null;
        (DataContext as DiagnosticLogViewModel)?.OnClosed();
        base.OnClosed(e);
    }
    
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Any modifier, such as Shift with Left, leaves the key unhandled here.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }
        
        switch (e.Key)
        {
            case Key.Escape:
            {
                Close();
                e.Handled = true;
                break;
            }
            
            case Key.Left:
            case Key.Right:
            {
                // Left and Right act the same, so either key toggles focus between the two
                // buttons.
                if (exportButton!.IsFocused)
                {
                    clearButton.Focus(NavigationMethod.Tab);
                }
                else
                {
                    exportButton!.Focus(NavigationMethod.Tab);
                }
                
                e.Handled = true;
                break;
            }
        }
    }
}
