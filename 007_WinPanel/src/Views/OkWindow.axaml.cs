/*
 * Shows a modal message dialog with an OK button. Static entry points build an OkWindow titled
 * after its owner and show it modally over that owner. The ShowDispatched overloads post this to
 * the UI thread and return at once, while the ShowAsync overloads wait until the dialog closes.
 * The dialog shows a label or an expander, reveals the image for the category, and closes on OK or
 * Escape.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace WinPanel.Views
{
    public partial class OkWindow : CenterOwnerWindow
    {
        public static void ShowDispatched(string message, Message.Category image, Window owner = null)
        {
            // The returned operation is not awaited, so the caller continues without waiting for
            // the dialog.
            Dispatcher.UIThread.InvokeAsync(() => DoShowAsync(message, expandedMessage: null, image, owner));
        }

        public static void ShowDispatched(string message, string expandedMessage, Message.Category image, Window owner = null)
        {
            Dispatcher.UIThread.InvokeAsync(() => DoShowAsync(message, expandedMessage, image, owner));
        }

        public static async Task ShowAsync(string message, Message.Category image, Window owner = null)
        {
            await DoShowAsync(message, expandedMessage: null, image, owner);
        }

        public static async Task ShowAsync(string message, string expandedMessage, Message.Category image, Window owner = null)
        {
            await DoShowAsync(message, expandedMessage, image, owner);
        }

        private static async Task DoShowAsync(string message, string expandedMessage, Message.Category image, Window owner = null)
        {
            // A null owner falls back to the main window, whose title then becomes the dialog's
            // title.
            if (owner == null)
                owner = MainWindow.Instance;

            OkWindow dialog = new(owner.Title, message, expandedMessage, image);
            await dialog.ShowDialog(owner);
        }

        public OkWindow() { InitializeComponent(); }

        private OkWindow(string title, string message, string expandedMessage, Message.Category image) : this()
        {
            Title = title ?? "WinPanel";
            messageLabel.IsVisible = false;
            messageExpander.IsVisible = false;
            // With expanded text, the short message becomes the expander header and the long text
            // its content; otherwise only the plain label is shown.
            if (expandedMessage != null)
            {
                messageExpander.Header = message;
                messageExpander.Content = expandedMessage;
                messageExpander.IsVisible = true;
            }
            else
            {
                messageLabel.Content = message;
                messageLabel.IsVisible = true;
            }
            // The image is found by the category's string name, so a category with no control of
            // that name shows no image.
            if (this.FindControl<Image>($"{image}") is Image i)
            {
                i.IsVisible = true;
            }
            CenterOwnerWindow.SetDefaultControl(okButton);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.KeyModifiers)
            {
                // Only Escape with no modifiers closes the dialog; Escape with Shift or Ctrl is
                // left unhandled here.
                case KeyModifiers.None:
                    switch (e.Key)
                    {
                        case Key.Escape:
                            Close();
                            e.Handled = true;
                            break;
                    }
                    break;
            }
        }

        public void OkButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
