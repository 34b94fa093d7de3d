/*
 * Shows a stack of control-information entries in a secondary Avalonia window, coloured with the
 * main window's brushes, and can open a saved text copy of that information. Every instance joins
 * a static list, and its position in that list at construction sets how far a delayed timer moves
 * it when several are shown. Show(true) turns off real closing, so closing only hides the window
 * until EnableClose is called. CloseInstances then drains the list and closes each window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Timers;

namespace BelroVia.Views
{
    public partial class ControlInfoWindow : Window
    {
        private readonly System.Timers.Timer _cascadePositionTimer;
        private readonly ZalvaniaManager.ControlInterface _controlInterface;

        private const int C_INDENT = 16;

        /// <summary>
        /// Shared registry of windows: added in the constructor, removed when a close is allowed or
        /// by CloseInstances.
        /// </summary>
        private static readonly List<ControlInfoWindow> Instances = new List<ControlInfoWindow>();

        private bool _closeEnabled = true;
        private readonly int _iNum = 0;

        private string _textFilePath = string.Empty;

        public ControlInfoWindow()
        {
            InitializeComponent();
            Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
            Instances.Add(this);
            // One-based count after adding, e.g. the third window gets 3 and later shifts 48
            // pixels on each axis.
            _iNum = Instances.Count;
            // One-shot 500 ms timer. Its Elapsed handler runs off the UI thread, which is why
            // CascadeWindowPosition goes through DoInvoke.
            _cascadePositionTimer = new System.Timers.Timer(500) { AutoReset = false };
            _cascadePositionTimer.Elapsed += CascadeWindowPosition;
            PointerMoved += OnPointerMoved;
        }

        public ControlInfoWindow(Window owner, ZalvaniaManager.ControlInterface controlInterface) : this()
        {
            Owner = owner;
            _controlInterface = controlInterface;
        }

        public void OnPointerMoved(object? sender, PointerEventArgs e) =>
            ZalvaniaManager.MainWindow.BaseHandlePointerMoved(sender, e);

        public StackPanel StackPanel => ControlInfoStackPanel;

        public void Clear() =>
            ZalvaniaManager.MainWindow.DoInvoke(new Action(() => ControlInfoStackPanel.Children.Clear()));

        /// <summary>
        /// Hiding empties the entries. Showing re-reads the main window's brushes and cascades only
        /// when more than one window is registered. Returns the argument unchanged.
        /// </summary>
        public bool Show(bool show)
        {
            if (!show)
            {
                Clear();
            }
            else
            {
                // From here on, a close request only hides the window until EnableClose runs.
                _closeEnabled = false;
                Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
                DialogBorder.Background = ZalvaniaManager.MainWindow.BackgroundBrush;

                if (Instances.Count > 1)
                {
                    _cascadePositionTimer.Start();
                }
            }
            IsVisible = show;
            return show;
        }

        /// <summary>
        /// Offsets from the current position, so each timer run adds another C_INDENT * _iNum step.
        /// </summary>
        private void CascadeWindowPosition(object? source, ElapsedEventArgs args) =>
            ZalvaniaManager.MainWindow.DoInvoke(new Action(() =>
                Position = new PixelPoint(Position.X + C_INDENT * _iNum, Position.Y + C_INDENT * _iNum)));

        public string ControlName
        {
            set => Title = $"{value} CPU information";
        }

        /// <summary>
        /// A null or empty note hides both the note and its divider.
        /// </summary>
        private void SetNote(string? value)
        {
            Comment.IsVisible = !string.IsNullOrEmpty(value);
            Comment.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
            Comment.Text = value;
            Divider.IsVisible = Comment.IsVisible;
        }

        public string TextFilePath
        {
            set
            {
                _textFilePath = value;
                OpenFileMenuItem.Header = $"Open \"{Path.GetFileName(_textFilePath)}\"";
                OpenFileMenuItem.Background = ZalvaniaManager.MainWindow.BackgroundBrush;
                OpenFileMenuItem.Foreground = ZalvaniaManager.MainWindow.ForegroundBrush;
                SetNote($"The control information above is saved to the following file:{Environment.NewLine}\"{_textFilePath}\"");
            }
        }

        public void OpenTextFile(object? sender, RoutedEventArgs e)
        {
            // Opens the file with the shell's default handler, only if it exists and ends in .txt
            // in any letter case.
            if (!string.IsNullOrEmpty(_textFilePath) && _textFilePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) && File.Exists(_textFilePath))
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        FileName = _textFilePath
                    }
                };
                process.Start();
                process.Dispose();
            }
        }

        public void EnableClose() => _closeEnabled = true;

        public void CloseCommand(object? sender, RoutedEventArgs e) => Hide();

        /// <summary>
        /// While closing is disabled, the request is cancelled and the window hidden instead, so it
        /// stays in Instances.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            if (_closeEnabled)
            {
                base.OnClosing(e);
                Instances.Remove(this);
            }
            else
            {
                Hide();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Each window is removed before Close, so the loop ends even if a window cancels its
        /// close.
        /// </summary>
        public static void CloseInstances()
        {
            while (Instances.Count > 0)
            {
                var w = Instances.First();
                Instances.Remove(w);
                w.Close();
            }
        }
    }
}
