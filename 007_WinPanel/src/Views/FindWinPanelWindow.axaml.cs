/*
 * A find dialog that turns keys into actions on a main window view model. Enter runs the find-next
 * command, Escape closes the window, and Left or Right moves focus between the previous and next
 * buttons. Each construction stores itself in Instance.
 */
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using WinPanel.ViewModels;


namespace WinPanel.Views;

public partial class FindWinPanelWindow : CenterOwnerWindow
{
    public static FindWinPanelWindow Instance { get; private set; }

    public static void Show(object dataContext, Avalonia.Controls.Window owner) => new FindWinPanelWindow(dataContext).Show(owner);

    public FindWinPanelWindow()
    {
        InitializeComponent();
        Instance = this;
    }


    private FindWinPanelWindow(object dataContext) : this()
    {
        DataContext = dataContext;
        SetDefaultControl(textToFindTextBox);
    }


    private MainWindowViewModel ViewModel => DataContext as MainWindowViewModel;




    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A key pressed with any modifier held is left unhandled.
        if (e.KeyModifiers != KeyModifiers.None)
            return;

        switch (e.Key)
        {
            case Key.Enter:
                // The returned observable does nothing until subscribed. With no matching view
                // model, Enter does nothing but is still marked handled.
                ViewModel?.FindNextCommand.Execute().Subscribe();
                break;
            case Key.Escape:
                Close();
                break;
            case Key.Left:
            case Key.Right:
                // Focus moves to Previous whenever Previous lacks focus, including while the text
                // box has it.
                if (previousButton.IsFocused)
                    nextButton.Focus(NavigationMethod.Tab);
                else
                    previousButton.Focus(NavigationMethod.Tab);
                break;
            default:
                // Other keys stay unhandled.
                return;
        }
        e.Handled = true;
    }
}
