/*
 * Shows a modal dialog with a message and one category image, and returns Yes, No or Cancel.
 * ShowAsync builds the dialog and shows it over the given owner, or over MainWindow.Instance if
 * none is given, then awaits the value passed to Close. The arrow keys move focus between the
 * three buttons.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace WinPanel.Views
{
    public partial class YesNoCancelWindow : CenterOwnerWindow
    {
        public static async Task<Response> ShowAsync(
        string message, Message.Category image,
        Window? owner = null)
        {
            var dialog = new YesNoCancelWindow(message, image);
            return await dialog.ShowDialog<Response>(owner ?? MainWindow.Instance);
        }

        public YesNoCancelWindow()
        {
            InitializeComponent(true);
        }

        private YesNoCancelWindow(string message, Message.Category image) : this()
        {
            messageLabel.Content = message;
            // Finds an Image whose name is the category's enum name and shows it. If no control
            // matches, no image is shown.
            var i = this.FindControl<Image>($"{image}");
            if (i != null) i.IsVisible = true;
            SetDefaultControl(yesButton);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Key presses with modifiers are passed on untouched.
            if (e.KeyModifiers != KeyModifiers.None) return;
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Left:
                    // Left goes Cancel to No to Yes, then back round to Cancel.
                    if (cancelButton.IsFocused) noButton.Focus(NavigationMethod.Tab);
                    else if (noButton.IsFocused) yesButton.Focus(NavigationMethod.Tab);
                    else cancelButton.Focus(NavigationMethod.Tab); break;
                case Key.Right:
                    if (cancelButton.IsFocused) yesButton.Focus(NavigationMethod.Tab);
                    else if (yesButton.IsFocused) noButton.Focus(NavigationMethod.Tab);
                    else cancelButton.Focus(NavigationMethod.Tab); break;
                // Other keys return before Handled is set, so they keep normal handling.
                default: return;
            }
            e.Handled = true;
        }

        public void YesButtonClick(object? sender, RoutedEventArgs e)
        {
            Close(Response.Yes);
        }

        public void NoButtonClick(object? sender, RoutedEventArgs e)
        {
            Close(Response.No);
        }

        public void CancelButtonClick(object? sender, RoutedEventArgs e)
        {
            Close(Response.Cancel);
        }

        /// <summary>
        /// Cancel has value 0, so it is the default result.
        /// </summary>
        public enum Response { Cancel, No, Yes }
    }
}
