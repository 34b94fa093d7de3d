/*
 * Asks the user a yes/no question beside an image chosen by category, and returns the answer as a
 * Response. ShowAsync creates the window and awaits it as a modal dialog, and only the two buttons
 * can close it.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WinPanel.Views
{
    public partial class YesNoWindow : CenterOwnerWindow
    {
        public enum Response
        {
            No,
            Yes
        }

        public static async Task<Response> ShowAsync(string message, Message.Category image, Window? owner = null)
        {
            var dialog = new YesNoWindow(message, image);
            // Without an owner, the dialog is parented to MainWindow.Instance.
            return await dialog.ShowDialog<Response>(owner ?? MainWindow.Instance!);
        }

        public YesNoWindow()
        {
            InitializeComponent();
        }

        private YesNoWindow(string message, Message.Category image) : this()
        {
            messageLabel.Content = message;
            // Finds the image whose name equals the category's enum name; if none matches, no
            // image is shown.
            var imageControl = this.FindControl<Image>($"{image}");
            if (imageControl != null)
                imageControl.IsVisible = true;
            SetDefaultControl(yesButton);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Cancels closes started by the user, such as the title bar button, so the dialog ends
            // only through Close with a Response.
            if (!e.IsProgrammatic)
                e.Cancel = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e)
            {
            // Unmodified Left or Right arrows swap focus between the two buttons.
            case {
                KeyModifiers: KeyModifiers.None,
                Key: Key.Left or Key.Right
            }:
                if (noButton.IsFocused)
                    yesButton.Focus(NavigationMethod.Tab);
                else
                    noButton.Focus(NavigationMethod.Tab);
                e.Handled = true;
                break;
            }
        }

        public void YesButtonClick(object sender, RoutedEventArgs e) => Close(Response.Yes);

        public void NoButtonClick(object sender, RoutedEventArgs e) => Close(Response.No);
    }
}
