/*
 * Walks the user through four panels, showing only the one for the current step and updating the
 * Back and Next buttons to match. Both button handlers change the step and then call UpdateState
 * to refresh the view. A checkbox writes the show-at-startup setting straight to the stored
 * settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Obtanix.Sat.Properties;

namespace SAT.Views;

public partial class GettingStartedDialog : Window
{
    private enum State
    {
        step1 = 1,
        step2,
        step3,
        step4,
        step5
    }

    /// <summary>
    /// Starts at step1, which has the value 1, so the IntState numbers match panels 1 to 4.
    /// </summary>
    private State _state = State.step1;

    public GettingStartedDialog()
    {
        InitializeComponent();

        startup.IsChecked = Settings.Default.ShowGStarted;

        UpdateState();
        NextButton.IsDefault = true;
    }

    /// <summary>
    /// Lets the handlers move the step by adding or subtracting one. There is no range check here:
    /// the disabled Back button and the early close on step4 keep the value between 1 and 4.
    /// </summary>
    private int IntState
    {
        get => (int)_state;
        set => _state = (State)value;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        IntState--;

        UpdateState();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // On the last panel, Next shows Finish and closes the window instead of moving on.
        if (_state == State.step4)
        {
            Close();
            return;
        }

        IntState++;
        UpdateState();
    }

    private void UpdateState()
    {
        step1.IsVisible = _state == State.step1;
        step2.IsVisible = _state == State.step2;
        step3.IsVisible = _state == State.step3;
        step4.IsVisible = _state == State.step4;

        // Back is disabled on step 1, so IntState never drops below 1.
        BackButton.IsEnabled = IntState > 1;

        NextButton.Content = IntState < 4 ? "Next" : "Finish";
    }

    private void Startup_Checked(object sender, RoutedEventArgs e)
    {
        Settings.Default.ShowGStarted = true;
        // Saves on every toggle, so the choice is kept even if the window is closed before Finish.
        Settings.Default.Save();
    }

    private void Startup_Unchecked(object sender, RoutedEventArgs e)
    {
        Settings.Default.ShowGStarted = false;
        Settings.Default.Save();
    }
}
