/*
 * Builds a message window from the shared XAML layout, shows it, and returns a task that completes
 * with the chosen result when the window closes. Show applies MainWindow's shared brushes, reveals
 * the icon control matching the requested icon, and fills the button panel for the requested
 * button set. Each button stores its result in a captured local and then closes the window. The
 * Closed handler completes the task with that local, so closing without a click reports the last
 * default set while buttons were added.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

using Avalonia.Input;

namespace ZalvaniaManager
{
    public partial class MessageBox : Window
    {
        public MessageBox()
        {
            // Loads the XAML first, so the FindControl lookups in Show can find the named
            // controls.
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Buttons are added in a fixed order: Ok or Yes, then No, then Yes to All, then Cancel,
        /// depending on which sets include them.
        /// </summary>
        public enum MessageBoxButtons
        {
            Ok,
            OkCancel,
            YesNo,
            YesNoCancel,
            YesNoAll,
            YesNoAllCancel
        }

        public enum MessageBoxResult
        {
            Ok,
            Cancel,
            Yes,
            No,
            All
        }

        /// <summary>
        /// Apart from None and Obtanix, each value's name is looked up as an Image control of the
        /// same name, and a missing control leaves no icon visible.
        /// </summary>
        public enum MessageBoxIcons
        {
            None,
            Info,
            Warning,
            Error,
            Stop,
            Forbidden,
            Question,
            Check,
            Account,
            Reboot,
            Zalvania,
            Obtanix,
            ObtanixEnergyBeam,
        }

        public static Task<MessageBoxResult> Show(Window? parent, string text, string title, MessageBoxButtons buttons, MessageBoxIcons icon = MessageBoxIcons.None)
        {
            var msgbox = new MessageBox() { Title = title };
            // Pointer movement over this window goes to MainWindow's shared handler.
            msgbox.PointerMoved += msgbox.OnPointerMoved;

            Border? MessageBoxBorder = msgbox.FindControl<Border>("Border");
            if (MessageBoxBorder != null)
            {
                MessageBoxBorder.Background = MainWindow.BackgroundBrush;
            }
            // Obtanix shows the Zalvania icon plus the logo panel. Only the logo matching
            // MainWindow.Dark is shown.
            if (icon == MessageBoxIcons.Obtanix)
            {
                var controlZalvania = msgbox.FindControl<Avalonia.Controls.Image>(nameof(MessageBoxIcons.Zalvania));
                if (controlZalvania != null)
                {
                    controlZalvania.IsVisible = true;
                }
                var controlObtanix = msgbox.FindControl<StackPanel>(icon.ToString());
                if (controlObtanix != null)
                {
                    controlObtanix.IsVisible = true;
                }
                var darkImage = msgbox.FindControl<Avalonia.Controls.Image>("DarkImage");
                var lightImage = msgbox.FindControl<Avalonia.Controls.Image>("LightImage");
                if (darkImage != null)
                {
                    darkImage.IsVisible = MainWindow.Dark;
                }
                if (lightImage != null)
                {
                    lightImage.IsVisible = !MainWindow.Dark;
                }

            } else if (icon != MessageBoxIcons.None)

            {
                // Every icon other than None and Obtanix, ObtanixEnergyBeam included, takes this
                // path.
                var control = msgbox.FindControl<Avalonia.Controls.Image>(icon.ToString());
                if (control != null)
                {
                    control.IsVisible = true;
                }
            }
            var textBlock = msgbox.FindControl<TextBlock>("Text");
            
            textBlock.Text = text;
            textBlock.Background = MainWindow.BackgroundBrush;
            // Explicitly set the TextBlock's Foreground to the theme's Foreground color.
            textBlock.Foreground = MainWindow.ForegroundBrush;

            var ButtonPanel = msgbox.FindControl<StackPanel>("Buttons");
            // Ok is reported only if no added button marks itself as the default result.
            MessageBoxResult res = MessageBoxResult.Ok;

            // def sets the result reported when the window closes without a click, and a later def
            // call replaces an earlier one. isDefaultButton sets Button.IsDefault, which lets the
            // Enter key activate the button.
            void AddButton(string caption, MessageBoxResult r, bool def = false, bool isDefaultButton = false)
            {
                var btn = new Button { Content = caption, IsDefault = isDefaultButton };
                btn.Click += (_, __) => { res = r; msgbox.Close(); };
                ButtonPanel.Children.Add(btn);
                if (def)
                    res = r;
            }

            if (buttons == MessageBoxButtons.Ok || buttons == MessageBoxButtons.OkCancel)
            {
                AddButton("Ok", MessageBoxResult.Ok, true, true);
            }

            if (buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.YesNoAll || buttons == MessageBoxButtons.YesNoAllCancel)
            {
                AddButton("Yes", MessageBoxResult.Yes, true, true);
                AddButton("No", MessageBoxResult.No, false, false);
            }

            if (buttons == MessageBoxButtons.YesNoAll || buttons == MessageBoxButtons.YesNoAllCancel)
            {
                AddButton("Yes to All", MessageBoxResult.All);
            }

            if (buttons == MessageBoxButtons.OkCancel || buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.YesNoAllCancel)
            {
                // Because Cancel passes def true after Ok or Yes, closing the window without a
                // click reports Cancel. For example, OkCancel sets Ok and then Cancel, while YesNo
                // keeps Yes.
                AddButton("Cancel", MessageBoxResult.Cancel, true, false);
            }

            var tcs = new TaskCompletionSource<MessageBoxResult>();
            // res is read when the window closes, so a clicked button's value, which is set before
            // Close, is the one reported.
            msgbox.Closed += (a, b) => tcs.TrySetResult(res);

            // With a parent, the window is modal, but the task ShowDialog returns is not used. In
            // both branches the caller gets its result through tcs.
            if (parent != null)
            {
                msgbox.ShowDialog(parent);
                msgbox.BringIntoView();
            }
            else
            {
                msgbox.Show();
            }

            return tcs.Task;
        }

        /// <summary>
        /// Lets MainWindow handle pointer movement the same way for this window as for its own.
        /// </summary>
        public void OnPointerMoved(object? sender, PointerEventArgs e) => MainWindow.BaseHandlePointerMoved(sender, e);
    }
}
