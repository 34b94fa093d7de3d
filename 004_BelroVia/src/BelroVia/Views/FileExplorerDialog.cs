using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Views
{
    /// <summary>
    /// Browses the control's folders over the file transfer session of a control interface:
    /// list its folders and their files, open a folder, go up.
    /// </summary>
    public class FileExplorerDialog : Window
    {
        /// <summary>
        /// One entry of the listed folder.
        /// </summary>
        public class FileEntry
        {
            public string Name { get; set; } = "";
            public string Size { get; set; } = "";
            public string Date { get; set; } = "";
            public bool IsDirectory { get; set; }
            public string Display => IsDirectory ? $"[{Name}]" : $"{Name}\t{Size}\t{Date}";
        }

        static FileExplorerDialog? _instance;
        readonly ControlInterface _controlInterface;
        readonly long _fileTransferKey;
        readonly ObservableCollection<FileEntry> _entries = new();
        readonly ComboBox _folderCombo = new() { MinWidth = 220, Margin = new Thickness(4) };
        readonly TextBox _pathBox = new() { Margin = new Thickness(4), MinWidth = 300 };
        readonly ListBox _list = new();
        readonly TextBlock _status = new() { Margin = new Thickness(4) };
        readonly Dictionary<string, string> _folders;
        string _currentFolder = "";

        public FileExplorerDialog(ControlInterface controlInterface, long fileTransferKey, Dictionary<string, string> folders, string startFolder)
        {
            _controlInterface = controlInterface;
            _fileTransferKey = fileTransferKey;
            _folders = folders;
            Title = $"Explore files on \"{controlInterface.ControlName}\"";
            Width = 640;
            Height = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = MainWindow.BackgroundBrush;
            Foreground = MainWindow.ForegroundBrush;

            _folderCombo.ItemsSource = folders.Keys.ToList();
            _folderCombo.SelectionChanged += (_, _) =>
            {
                if (_folderCombo.SelectedItem is string label && _folders.TryGetValue(label, out var path)) OpenFolder(path);
            };
            _pathBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) OpenFolder(_pathBox.Text ?? "/"); };
            _list.ItemsSource = _entries;
            _list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FileEntry>((entry, _) => new TextBlock { Text = entry?.Display });
            _list.DoubleTapped += (_, _) =>
            {
                if (_list.SelectedItem is FileEntry { IsDirectory: true } entry) OpenFolder(Utility.CombinePath(_currentFolder, entry.Name, ""));
            };

            Button MakeButton(string text, EventHandler<RoutedEventArgs> handler)
            {
                var button = new Button { Content = text, Margin = new Thickness(4) };
                button.Click += handler;
                return button;
            }
            var top = new StackPanel { Orientation = Orientation.Horizontal, Children = { _folderCombo, _pathBox } };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children =
                {
                    MakeButton("Up", (_, _) => OpenFolder(ParentFolder(_currentFolder))),
                    MakeButton("Refresh", (_, _) => OpenFolder(_currentFolder)),
                    MakeButton("Close", (_, _) => Close())
                }
            };
            var panel = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_status, Dock.Bottom);
            panel.Children.Add(top);
            panel.Children.Add(buttons);
            panel.Children.Add(_status);
            panel.Children.Add(new ScrollViewer { Content = _list });
            Content = panel;

            _instance = this;
            Closed += (_, _) => { if (_instance == this) _instance = null; };
            Opened += (_, _) => OpenFolder(string.IsNullOrEmpty(startFolder) ? "/" : startFolder);
        }

        static string ParentFolder(string folder)
        {
            var trimmed = folder.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            return slash <= 0 ? "/" : trimmed.Substring(0, slash + 1);
        }

        /// <summary>
        /// Lists a control folder; directories first.
        /// </summary>
        public async void OpenFolder(string folder)
        {
            _status.Text = $"Reading \"{folder}\"...";
            string message = "";
            var entries = await Task.Run(() =>
            {
                var list = new List<FileEntry>();
                if (!ChilkatFileTransfer.GetFolderContents(_fileTransferKey, folder, ref message)) return null;
                string name = "", size = "", date = "";
                bool isDirectory = false;
                while (ChilkatFileTransfer.GetNextFileAttributes(_fileTransferKey, ref name, ref size, ref date, ref isDirectory))
                {
                    if (name is "." or "..") continue;
                    list.Add(new FileEntry { Name = name, Size = size, Date = date, IsDirectory = isDirectory });
                }
                return list;
            });
            if (entries == null)
            {
                _status.Text = $"Unable to read \"{folder}\" {message}";
                return;
            }
            _currentFolder = folder;
            _pathBox.Text = folder;
            _entries.Clear();
            foreach (var entry in entries.OrderByDescending(e => e.IsDirectory).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)) _entries.Add(entry);
            _status.Text = $"{entries.Count(e => !e.IsDirectory)} file(s), {entries.Count(e => e.IsDirectory)} folder(s) in \"{folder}\"";
            _controlInterface.ResetLastSessionActiveTime();
        }

        /// <summary>
        /// A transferred file got its final name: the open explorer shows the new name.
        /// </summary>
        public static void RenameFile(string oldName, string newName) => Dispatcher.UIThread.Post(() =>
        {
            var explorer = _instance;
            if (explorer == null) return;
            var entry = explorer._entries.FirstOrDefault(e => e.Name == oldName);
            if (entry == null) return;
            int index = explorer._entries.IndexOf(entry);
            explorer._entries[index] = new FileEntry { Name = newName, Size = entry.Size, Date = entry.Date, IsDirectory = entry.IsDirectory };
        });
    }
}
