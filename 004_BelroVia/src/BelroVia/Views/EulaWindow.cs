using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BelroVia.Views;

// Modal license dialog that gates installation: the service pack cannot proceed
// until the user explicitly accepts the EULA.
public partial class EulaWindow : Window
{
    private bool _accepted;

    public EulaWindow()
    {
        InitializeComponent();
        _accepted = false;
    }

    // Applies the current theme's foreground/background brushes and loads the
    // EULA text into the read-only body.
    public void Prepare(string text)
    {
        Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
        DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
        Acknowledged.Foreground = Foreground;
        Prompt.Foreground = Foreground;
        EulaText.Text = text;
    }

    public bool Accepted => _accepted;

    public void AcceptCommand(object sender, RoutedEventArgs e)
    {
        _accepted = true;
        Close();
    }

    public void CloseCommand(object sender, RoutedEventArgs e) => Close();
}
