using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SecureShell;
using ZalvaniaManager;

namespace BelroVia.Views
{
    /// <summary>
    /// Browses the control's folders over the file transfer session of a control interface:
    /// list, open, go up, download, upload, rename and delete files.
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
        readonly ListBox _list = new() { SelectionMode = SelectionMode.Multiple };
        readonly TextBlock _status = new() { Margin = new Thickness(4) };
        readonly TextBox _nameBox = new() { Margin = new Thickness(4), MinWidth = 160 };
        readonly Dictionary<string, string> _folders;
        string _currentFolder = "";

        public FileExplorerDialog(ControlInterface controlInterface, long fileTransferKey, Dictionary<string, string> folders, string startFolder)
        {
            _controlInterface = controlInterface;
            _fileTransferKey = fileTransferKey;
            _folders = folders;
            Title = $"Explore files on \"{controlInterface.ControlName}\"";
            Width = 780;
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
            _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is FileEntry { IsDirectory: false } entry) _nameBox.Text = entry.Name; };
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
                    MakeButton("Download...", OnDownload),
                    MakeButton("Upload...", OnUpload),
                    _nameBox,
                    MakeButton("Rename", OnRename),
                    MakeButton("Delete", OnDelete),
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

        async void OnDownload(object? sender, RoutedEventArgs e)
        {
            var files = _list.SelectedItems?.OfType<FileEntry>().Where(f => !f.IsDirectory).ToList() ?? new();
            if (files.Count == 0) return;
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Download to", AllowMultiple = false });
            var local = folders.FirstOrDefault()?.TryGetLocalPath();
            if (string.IsNullOrEmpty(local)) return;
            _status.Text = $"Downloading {files.Count} file(s) to \"{local}\"";
            foreach (var file in files)
            {
                if (!ChilkatFileTransfer.RetrieveFile(_fileTransferKey, _currentFolder, local, file.Name, file.Name))
                    _status.Text = $"Unable to download \"{file.Name}\"";
            }
        }

        async void OnUpload(object? sender, RoutedEventArgs e)
        {
            var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Upload files", AllowMultiple = true });
            var files = picked.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => new FileInfo(p!)).ToList();
            if (files.Count == 0) return;
            _status.Text = $"Uploading {files.Count} file(s) to \"{_currentFolder}\"...";
            await Task.Run(() => _controlInterface.SendFiles(files, _currentFolder, true));
            OpenFolder(_currentFolder);
        }

        /// <summary>
        /// Renames the selected file to the name in the box beside the button.
        /// </summary>
        async void OnRename(object? sender, RoutedEventArgs e)
        {
            string newName = _nameBox.Text?.Trim() ?? "";
            if (_list.SelectedItem is not FileEntry { IsDirectory: false } entry || newName.Length == 0 || newName == entry.Name) return;
            if (_entries.Any(f => f.Name == newName) && await MessageBox.Show(this, $"\"{newName}\" already exists in \"{_currentFolder}\". Replace it?", "Rename file",
                    MessageBox.MessageBoxButtons.YesNo, MessageBox.MessageBoxIcons.Question) != MessageBox.MessageBoxResult.Yes) return;
            string message = "";
            string from = Utility.CombinePath(_currentFolder, entry.Name, ""), to = Utility.CombinePath(_currentFolder, newName, "");
            if (!await Task.Run(() => ChilkatFileTransfer.RenameFile(_fileTransferKey, from, to, ref message)))
                MainWindow.AddTabWindowMessage($"Unable to rename \"{entry.Name}\" to \"{newName}\": {message}{Environment.NewLine}",
                    MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            OpenFolder(_currentFolder);
        }

        async void OnDelete(object? sender, RoutedEventArgs e)
        {
            var files = _list.SelectedItems?.OfType<FileEntry>().Where(f => !f.IsDirectory).ToList() ?? new();
            if (files.Count == 0) return;
            var answer = await MessageBox.Show(this, $"Delete {string.Join(", ", files.Select(f => $"\"{f.Name}\""))} from \"{_currentFolder}\"?", "Delete files",
                MessageBox.MessageBoxButtons.YesNo, MessageBox.MessageBoxIcons.Question);
            if (answer != MessageBox.MessageBoxResult.Yes) return;
            foreach (var file in files)
            {
                string message = "";
                if (!ChilkatFileTransfer.RemoveFile(_fileTransferKey, _currentFolder, file.Name, ref message))
                    MainWindow.AddTabWindowMessage($"Unable to delete \"{file.Name}\": {message}{Environment.NewLine}",
                        MainWindow.DisplayMessageType.Append, MainWindow.TargetWindow.Both, MainWindow.TextColorType.Error);
            }
            OpenFolder(_currentFolder);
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
