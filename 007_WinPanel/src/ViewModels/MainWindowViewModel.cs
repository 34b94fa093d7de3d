using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Obtanix.Sid.Descriptors;
using ReactiveUI;
using WinPanel.Models;
using WinPanel.Views;

namespace WinPanel.ViewModels
{
    /// <summary>
    /// View model of the main window. One instance per process: it owns the one Session (the
    /// connection to a control), the browse tree of the connected control's parameters and the
    /// panels, and it receives the Session's callbacks, which arrive on non-UI threads.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        #region Application properties

        private const int MAX_RECENT_FILES = 10;

        private static readonly Property<List<string>> RECENT_TUNABLE_FILES = new("RecentTunableFiles", new List<string>(0));
        private static readonly Property<List<string>> RECENT_DATALOG_CFG_FILES = new("RecentDatalogCfgFiles", new List<string>(0));
        private static readonly Property<List<string>> RECENT_PANEL_CFG_FILES = new("RecentPanelCfgFiles", new List<string>(0));
        private static readonly Property<List<string>> IP_ADDRESSES = new("IPAddresses", new List<string>(0));
        private static readonly Property<string> IP_ADDRESS = new("IPAddress", string.Empty);
        /// <summary>
        /// Default visibility per panel grid column, in column order (IP, Control, Full name,
        /// Category, Block, Field, *, Value, Low, High, R, W); as in the tunable window, only the
        /// full name, which category, block and field spell out, is hidden.
        /// </summary>
        private static readonly Property<bool[]> COLUMN_VISIBLITIES = new("ColumnVisibilities", new bool[] { true, true, false, true, true, true, true, true, true, true, true, true });
        public static readonly PropertyGroup PROPERTIES = new("MainWindow", new IXmlSerializableProperty[]
        {
            RECENT_TUNABLE_FILES, RECENT_DATALOG_CFG_FILES, RECENT_PANEL_CFG_FILES, IP_ADDRESSES, IP_ADDRESS, COLUMN_VISIBLITIES
        });

        #endregion

        public static MainWindowViewModel Instance { get; private set; }

        private readonly Session _session;

        public MainWindowViewModel(string[]? args)
        {
            Instance = this;

            RecentTunableFiles = new ObservableCollection<string>(RECENT_TUNABLE_FILES.Value);
            RecentDatalogCfgFiles = new ObservableCollection<string>(RECENT_DATALOG_CFG_FILES.Value);
            RecentPanelCfgFiles = new ObservableCollection<string>(RECENT_PANEL_CFG_FILES.Value);
            IPAddressList = new ObservableCollection<string>(IP_ADDRESSES.Value);
            _IPAddress = IP_ADDRESS.Value;

            // A dotted-quad argument is the address to connect to.
            string? ipArgument = args?.FirstOrDefault(IP.IsValidAddress);
            if (ipArgument != null)
            {
                _IPAddress = ipArgument;
            }

            ConnectCommand = ReactiveCommand.CreateFromTask(Connect);
            DisconnectCommand = ReactiveCommand.Create(Disconnect);
            ResetControlCommand = ReactiveCommand.CreateFromTask(ResetControl);
            LockIOCommand = ReactiveCommand.Create(LockIO);
            SetControlIDCommand = ReactiveCommand.CreateFromTask(SetControlID);
            EncryptPasswordCommand = ReactiveCommand.CreateFromTask(EncryptPasswordWindow.ShowAsync);
            ShowDiagnosticLogCommand = ReactiveCommand.Create(() => Window_.ShowWindow(DiagnosticLogWindow.GetOrCreate()));
            ExitCommand = ReactiveCommand.Create(() => MainWindow.Instance?.Close());

            ShowTunableWindowCommand = ReactiveCommand.Create(ShowTunableWindow);
            ShowDatalogCfgWindowCommand = ReactiveCommand.Create(ShowDatalogCfgWindow);
            OpenTunableListCommand = ReactiveCommand.CreateFromTask(OpenTunableList);
            OpenRecentTunableFileCommand = ReactiveCommand.CreateFromTask<string>(OpenRecentTunableFile);
            OpenDatalogCfgCommand = ReactiveCommand.CreateFromTask(OpenDatalogCfg);
            OpenRecentDatalogCfgFileCommand = ReactiveCommand.CreateFromTask<string>(OpenRecentDatalogCfgFile);
            RetrieveTunablesCommand = ReactiveCommand.Create(RetrieveTunables);
            SendTunablesCommand = ReactiveCommand.CreateFromTask(SendTunables);
            SetDatalogCfgBrowseTreeCommand = ReactiveCommand.CreateFromTask(SetDatalogCfgBrowseTree);

            LoadPanelCfgCommand = ReactiveCommand.CreateFromTask(LoadPanelCfg);
            OpenRecentPanelCfgFileCommand = ReactiveCommand.CreateFromTask<string>(LoadPanelCfg);
            SavePanelCfgCommand = ReactiveCommand.CreateFromTask(SavePanelCfg);
            EditPanelCfgIPCommand = ReactiveCommand.CreateFromTask(EditPanelCfgIP);

            AddPanelCommand = ReactiveCommand.Create(AddPanel);
            RenamePanelCommand = ReactiveCommand.CreateFromTask(RenamePanel);
            ClosePanelCommand = ReactiveCommand.CreateFromTask(() => SelectedPanelViewModel is null ? Task.CompletedTask : ClosePanel(SelectedPanelViewModel));
            AddParametersCommand = ReactiveCommand.Create(AddParameters);

            TuneValueCommand = ReactiveCommand.Create(() => PanelDataGrid.Instance?.TuneValue());
            CutCommand = ReactiveCommand.Create(Cut);
            CopyCommand = ReactiveCommand.Create(Copy);
            PasteCommand = ReactiveCommand.Create(Paste);
            DeleteCommand = ReactiveCommand.Create(Delete);
            MoveUpCommand = ReactiveCommand.Create(() => { SelectedPanelViewModel?.MoveUp(); SelectionChanged(); });
            MoveDownCommand = ReactiveCommand.Create(() => { SelectedPanelViewModel?.MoveDown(); SelectionChanged(); });
            UnsortCommand = ReactiveCommand.Create(Unsort);
            CaptureSortCommand = ReactiveCommand.Create(CaptureSort);
            SelectFirstItemCommand = ReactiveCommand.Create(() => SelectItem(0));
            SelectLastItemCommand = ReactiveCommand.Create(() => SelectItem(-1));
            SelectAllCommand = ReactiveCommand.Create(() => PanelDataGrid.Instance?.SelectAll());
            UnselectCommand = ReactiveCommand.Create(Unselect);
            ScrollToCurrentCommand = ReactiveCommand.Create(() => SelectedPanelViewModel?.ScrollToCurrent());

            FindCommand = ReactiveCommand.Create(Find);
            FindNextCommand = ReactiveCommand.Create(() => Find(false));
            FindPreviousCommand = ReactiveCommand.Create(() => Find(true));
            FindText = true;
            FindInFullName = true;
            WrapAround = true;

            ToggleColumnVisibilityCommand = ReactiveCommand.Create<string>(ToggleColumnVisibility);

            BrowseTree.Add(BrowseTreeNode.CreateRoot());
            BrowseTree[0].SetConnectState(Session.ConnectState.Disconnected, _IPAddress);
            AddPanel();

            _session = new Session(this);
            // The pipe server serves one session for the life of the process; it may be started
            // only once.
            if (!_pipeServiceStarted)
            {
                _pipeServiceStarted = true;
                GAPNamedPipeService.StartServer(_session);
            }
        }

        private static bool _pipeServiceStarted;

        #region Connection

        public ReactiveCommand<Unit, Unit> ConnectCommand { get; }
        public ReactiveCommand<Unit, Unit> DisconnectCommand { get; }
        public ReactiveCommand<Unit, Unit> ResetControlCommand { get; }
        public ReactiveCommand<Unit, Unit> LockIOCommand { get; }
        public ReactiveCommand<Unit, Unit> SetControlIDCommand { get; }
        public ReactiveCommand<Unit, Unit> EncryptPasswordCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowDiagnosticLogCommand { get; }
        public ReactiveCommand<Unit, Unit> ExitCommand { get; }

        private string _IPAddress;
        public string IPAddress
        {
            get => _IPAddress;
            set => this.RaiseAndSetIfChanged(ref _IPAddress, value?.Trim() ?? string.Empty);
        }

        public ObservableCollection<string> IPAddressList { get; }

        /// <summary>
        /// Choosing an address in the IP list flyout closes the flyout and copies the address.
        /// </summary>
        public string? IPAddressList_SelectedItem
        {
            get => null;
            set
            {
                MainWindow.Instance?.CloseIPAddressListFlyout();
                if (value is null) return;
                IPAddress = value;
                this.RaisePropertyChanged();
            }
        }

        private Session.ConnectState _connectState = Session.ConnectState.Disconnected;

        public bool IsConnected => _connectState == Session.ConnectState.Connected;

        /// <summary>
        /// The address box is editable only while no connection is active or being made.
        /// </summary>
        public bool IsDisconnected => _connectState is Session.ConnectState.Disconnected or Session.ConnectState.Failed;

        public bool IsIOLocked { get; private set; }

        public string ControlID { get; private set; } = string.Empty;

        public string Title => IsDisconnected || string.IsNullOrEmpty(ControlID) ? "WinPanel" : $"WinPanel - {ControlID} ({_session?.IPAddress})";

        public bool CanRetrieveTunables => IsConnected;

        public bool CanSendTunables => IsConnected && IsIOLocked;

        public bool CanSetDatalogCfgBrowseTree => IsConnected && _session?.SidFileName is not null;

        private async Task Connect()
        {
            if (!IsDisconnected)
            {
                return;
            }
            string ipAddress = IPAddress;
            if (!IP.IsValidAddress(ipAddress))
            {
                ReportMessage($"'{ipAddress}' is not a valid IP address", Message.Category.Error, nameof(MainWindowViewModel), MainWindow.Instance);
                return;
            }

            Session.Credentials.NonExpiring? credentials = await LoginWindow.ShowAsync(ipAddress, Session.CredentialsCache.Get(ipAddress));
            if (credentials is null)
            {
                return;
            }

            string? message = null;
            Action<bool, bool> processFingerprint = null;
            string fingerprint = await Task.Run(() => Connection.CheckFingerprint(ipAddress, Program.Product, out message, out processFingerprint));
            if (message is not null)
            {
                switch (await PkiWindow.ShowAsync(message))
                {
                    case PkiWindow.Response.Cancel:
                        return;
                    case PkiWindow.Response.Reject:
                        processFingerprint(false, false);
                        return;
                    case PkiWindow.Response.Accept:
                        processFingerprint(true, false);
                        break;
                    case PkiWindow.Response.AcceptAndCache:
                        processFingerprint(true, true);
                        break;
                }
            }

            AddNewRecentFile(IPAddressList, ipAddress);
            _session.Connect(ipAddress, credentials, fingerprint);
        }

        private void Disconnect()
        {
            _session.Disconnect();
            // The session posts its new state; a connect that follows at once already sees it.
            _connectState = Session.ConnectState.Disconnected;
        }

        private async Task ResetControl()
        {
            if (!IsConnected) return;
            if (await ResetControlWindow.ShowAsync(_session.SaveValues) == ResetControlWindow.Response.Reset)
            {
                _session.ResetControl();
            }
        }

        private void LockIO()
        {
            if (!IsConnected) return;
            _session.LockIO();
        }

        private async Task SetControlID()
        {
            if (!IsConnected) return;
            string? controlID = await SetControlIDWindow.ShowAsync(_session.ControlID);
            if (controlID is not null)
            {
                _session.SetControlID(controlID);
            }
        }

        #endregion

        #region Session callbacks (non-UI threads)

        public void SuspensionUpdated()
        {
            Dispatcher.UIThread.Post(() =>
            {
                foreach (PanelViewModel panel in PanelViewModels)
                {
                    panel.SuspensionUpdated();
                }
            });
        }

        /// <summary>
        /// The namespace is gone: the tree shows only its root again.
        /// </summary>
        public void InitBrowseTree()
        {
            Dispatcher.UIThread.Post(() =>
            {
                BrowseTreeNode root = BrowseTreeNode.CreateRoot();
                root.SetConnectState(_connectState, _session.IPAddress);
                BrowseTree.Clear();
                BrowseTree.Add(root);
                SelectedBrowseTreeNode = root;
            });
        }

        /// <summary>
        /// The parameters of the old namespace are gone; each panel keeps only their names, to
        /// subscribe them again once a namespace is there.
        /// </summary>
        public void DispatchCacheSubscribedParameters()
        {
            Dispatcher.UIThread.Post(() =>
            {
                foreach (PanelViewModel panel in PanelViewModels)
                {
                    panel.UnsubscribeParameters(null);
                }
                SelectionChanged();
            });
        }

        private double _progressPhaseStart;
        private double _progressPhaseEnd;
        private long _progressPhaseTotal;

        public double PercentProgress { get; private set; }

        private void SetPercentProgress(double percent)
        {
            Dispatcher.UIThread.Post(() =>
            {
                PercentProgress = percent;
                this.RaisePropertyChanged(nameof(PercentProgress));
            });
        }

        public void ResetProgress()
        {
            _progressPhaseStart = _progressPhaseEnd = 0;
            _progressPhaseTotal = 0;
            SetPercentProgress(0);
        }

        public void StartProgressPhase(long totalProgress, double endPercent)
        {
            _progressPhaseStart = _progressPhaseEnd;
            _progressPhaseEnd = endPercent;
            _progressPhaseTotal = totalProgress;
            SetPercentProgress(_progressPhaseStart);
        }

        /// <summary>
        /// Progress within the current phase; zero resets the bar.
        /// </summary>
        public void SetProgress(long progress)
        {
            if (progress == 0 && _progressPhaseTotal == 0)
            {
                SetPercentProgress(0);
                return;
            }
            double fraction = _progressPhaseTotal > 0 ? Math.Min(1.0, (double)progress / _progressPhaseTotal) : 0;
            SetPercentProgress(_progressPhaseStart + (_progressPhaseEnd - _progressPhaseStart) * fraction);
        }

        public void UpdateConnectState(Session.ConnectState connectState, string ipAddress, string controlID)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _connectState = connectState;
                foreach (BrowseTreeNode root in BrowseTree)
                {
                    root.SetConnectState(connectState, ipAddress);
                }
                if (connectState != Session.ConnectState.Connected)
                {
                    IsIOLocked = false;
                }
                RaiseConnectionChanged();
            });
        }

        public void UpdateIPAddress(string ipAddress)
        {
            Dispatcher.UIThread.Post(() =>
            {
                foreach (PanelViewModel panel in PanelViewModels)
                {
                    panel.UpdateIPAddress(ipAddress);
                }
                this.RaisePropertyChanged(nameof(Title));
            });
        }

        public void UpdateControlID(string controlID)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ControlID = controlID;
                foreach (PanelViewModel panel in PanelViewModels)
                {
                    panel.UpdateControlID(controlID);
                }
                this.RaisePropertyChanged(nameof(ControlID));
                this.RaisePropertyChanged(nameof(Title));
            });
        }

        public void UpdateIOLock(bool locked)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (IsIOLocked == locked) return;
                IsIOLocked = locked;
                this.RaisePropertyChanged(nameof(IsIOLocked));
                this.RaisePropertyChanged(nameof(CanSendTunables));
                TunableWindowViewModel.Instance?.RaisePropertyChanged(nameof(TunableWindowViewModel.CanSendTunables));
            });
        }

        /// <summary>
        /// Builds the tree from each name's path segments: intermediate segments become shared
        /// branches, the last one a leaf carrying the escaped name.
        /// </summary>
        public void CreateBrowseTree(List<ParameterName> parameterNames)
        {
            List<ParameterName> names = new(parameterNames);
            Dispatcher.UIThread.Post(() =>
            {
                names.Sort((name1, name2) => PanelParameter.CompareNames(name1.DisplayName, name2.DisplayName));
                BrowseTreeNode root = BrowseTreeNode.CreateRoot();
                root.Name = _session.ApplicationName;
                root.SetConnectState(_connectState, _session.IPAddress);
                foreach (ParameterName name in names)
                {
                    string[] path = name.AsArray;
                    BrowseTreeNode node = root;
                    for (int i = 0; i < path.Length; i++)
                    {
                        BrowseTreeNode? child = node.FindChildNode(path[i]);
                        if (child != null && !child.IsLeaf) node = child;
                        else if (i < path.Length - 1) node = BrowseTreeNode.CreateBranch(node, path[i]);
                        else BrowseTreeNode.CreateLeaf(node, path[i], name.EscapedName);
                    }
                }
                root.IsExpanded = true;
                BrowseTree.Clear();
                BrowseTree.Add(root);
                SelectedBrowseTreeNode = root;
                this.RaisePropertyChanged(nameof(CanSetDatalogCfgBrowseTree));
            });
        }

        /// <summary>
        /// Connected: the panels subscribe their cached names (and a panel configuration loaded
        /// while disconnected is applied); polling restarts once resume is invoked.
        /// </summary>
        public void ResubscribeParameters(Action resume)
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    if (_pendingPanelCfg is not null)
                    {
                        var pending = _pendingPanelCfg;
                        _pendingPanelCfg = null;
                        ApplyPanelCfg(pending);
                    }
                    foreach (PanelViewModel panel in PanelViewModels)
                    {
                        panel.SubscribeParameters(_session);
                    }
                }
                finally
                {
                    resume();
                    SelectionChanged();
                }
            });
        }

        #endregion

        #region Messages

        public string MessageText { get; private set; } = string.Empty;
        public string? MessageExtendedText { get; private set; }
        public Message.Category MessageCategory { get; private set; } = Message.Category.None;
        public string MessageColor => MessageCategory switch
        {
            Message.Category.Error => "Red",
            Message.Category.Warning => "Orange",
            Message.Category.Check => "Green",
            _ => App.IsLightThemeSelected ? "Black" : "White",
        };

        /// <summary>
        /// Traces the message into the diagnostic log and shows it in the main window's message
        /// bar. Any thread may call this.
        /// </summary>
        public static void ReportMessage(string message, Message.Category messageCategory, string source)
        {
            ReportMessage(message, null, messageCategory, source);
        }

        public static void ReportMessage(string message, string? extendedMessage, Message.Category messageCategory, string source)
        {
            Trace.WriteLine($"{messageCategory}: {Message.Indent(message)}" + (extendedMessage is null ? string.Empty : $"\n   {Message.Indent(extendedMessage)}"), source);
            MainWindowViewModel? instance = Instance;
            if (instance is null) return;
            Dispatcher.UIThread.Post(() =>
            {
                instance.MessageText = message.Replace('\n', ' ');
                instance.MessageExtendedText = extendedMessage;
                instance.MessageCategory = messageCategory;
                instance.RaisePropertyChanged(nameof(MessageText));
                instance.RaisePropertyChanged(nameof(MessageExtendedText));
                instance.RaisePropertyChanged(nameof(MessageCategory));
                instance.RaisePropertyChanged(nameof(MessageColor));
            });
        }

        /// <summary>
        /// As above, and the message is also shown in a dialog over the given window.
        /// </summary>
        public static void ReportMessage(string message, Message.Category messageCategory, string source, Window owner)
        {
            ReportMessage(message, messageCategory, source);
            OkWindow.ShowDispatched(message, messageCategory, owner);
        }

        #endregion

        #region Browse tree

        public ObservableCollection<BrowseTreeNode> BrowseTree { get; } = new();

        private BrowseTreeNode? _selectedBrowseTreeNode;
        public BrowseTreeNode? SelectedBrowseTreeNode
        {
            get => _selectedBrowseTreeNode;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedBrowseTreeNode, value);
                this.RaisePropertyChanged(nameof(CanAddParameters));
            }
        }

        public bool CanAddNodeToPanel(BrowseTreeNode node) => IsConnected && node is not null && !node.IsRoot && SelectedPanelViewModel is not null;

        public bool CanAddParameters => SelectedBrowseTreeNode is not null && CanAddNodeToPanel(SelectedBrowseTreeNode);

        public ReactiveCommand<Unit, Unit> AddParametersCommand { get; }

        private void AddParameters()
        {
            BrowseTreeNode? node = SelectedBrowseTreeNode;
            if (node is null || !CanAddNodeToPanel(node)) return;
            SelectedPanelViewModel!.AddParameters(_session, node.KeyNames);
            SelectionChanged();
        }

        #endregion

        #region Panels

        public ObservableCollection<PanelViewModel> PanelViewModels { get; } = new();

        private PanelViewModel? _selectedPanelViewModel;
        public PanelViewModel? SelectedPanelViewModel
        {
            get => _selectedPanelViewModel;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedPanelViewModel, value);
                SelectionChanged();
            }
        }

        public bool HasParameter => PanelViewModels.Any(p => p.HasParameter);

        public bool CanClosePanel => PanelViewModels.Count > 1;

        public bool IsLastTab(PanelViewModel panel) => PanelViewModels.Count > 0 && PanelViewModels[^1] == panel;

        public ReactiveCommand<Unit, Unit> AddPanelCommand { get; }
        public ReactiveCommand<Unit, Unit> RenamePanelCommand { get; }
        public ReactiveCommand<Unit, Unit> ClosePanelCommand { get; }

        private PanelViewModel AddPanel(string? name = null)
        {
            PanelViewModel panel = new PanelViewModel(name);
            PanelViewModels.Add(panel);
            SelectedPanelViewModel = panel;
            RaisePanelsChanged();
            return panel;
        }

        private void AddPanel() => AddPanel(null);

        private async Task RenamePanel()
        {
            if (SelectedPanelViewModel is not null)
            {
                await SelectedPanelViewModel.Rename();
            }
        }

        /// <summary>
        /// A panel holding parameters is closed only after a confirmation; the last panel stays.
        /// </summary>
        public async Task ClosePanel(PanelViewModel panel)
        {
            if (!CanClosePanel) return;
            if (panel.HasParameter &&
                await YesNoWindow.ShowAsync($"Close panel '{panel.Name}'?", Message.Category.InfoQ) != YesNoWindow.Response.Yes)
            {
                return;
            }
            RemovePanel(panel);
        }

        private void RemovePanel(PanelViewModel panel)
        {
            int idx = PanelViewModels.IndexOf(panel);
            panel.UnsubscribeParameters(_session.IsConnected ? _session : null);
            PanelViewModels.Remove(panel);
            if (SelectedPanelViewModel == panel || SelectedPanelViewModel is null)
            {
                SelectedPanelViewModel = PanelViewModels.Count > 0 ? PanelViewModels[Math.Min(idx, PanelViewModels.Count - 1)] : null;
            }
            RaisePanelsChanged();
        }

        private void RaisePanelsChanged()
        {
            this.RaisePropertyChanged(nameof(CanClosePanel));
            this.RaisePropertyChanged(nameof(HasParameter));
            foreach (PanelViewModel panel in PanelViewModels)
            {
                panel.RaisePropertyChanged(nameof(PanelViewModel.CanClose));
                panel.RaisePropertyChanged(nameof(PanelViewModel.IsLastTab));
            }
        }

        #endregion

        #region Panel grid editing

        /// <summary>
        /// Null when no panel grid exists.
        /// </summary>
        public static IList? SelectedItems => PanelDataGrid.Instance?.SelectedItems;

        private readonly List<string> _clipCache = new();

        public bool IsParameterSelected => SelectedItems?.Count > 0;
        public bool CanTuneValue => SelectedPanelViewModel?.CanTuneValue ?? false;
        public bool CanDelete => IsParameterSelected;
        public bool CanPaste => IsConnected && _clipCache.Count > 0 && SelectedPanelViewModel is not null;
        public bool CanMoveUp => SelectedPanelViewModel?.CanMoveUp ?? false;
        public bool CanMoveDown => SelectedPanelViewModel?.CanMoveDown ?? false;
        public bool CanUnsort => PanelDataGrid.Instance?.IsSorted ?? false;
        public bool CanCaptureSort => CanUnsort;
        public bool HasPanelParameter => SelectedPanelViewModel?.ParameterViewModels.Count > 0;

        public ReactiveCommand<Unit, Unit> TuneValueCommand { get; }
        public ReactiveCommand<Unit, Unit> CutCommand { get; }
        public ReactiveCommand<Unit, Unit> CopyCommand { get; }
        public ReactiveCommand<Unit, Unit> PasteCommand { get; }
        public ReactiveCommand<Unit, Unit> DeleteCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveUpCommand { get; }
        public ReactiveCommand<Unit, Unit> MoveDownCommand { get; }
        public ReactiveCommand<Unit, Unit> UnsortCommand { get; }
        public ReactiveCommand<Unit, Unit> CaptureSortCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectFirstItemCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectLastItemCommand { get; }
        public ReactiveCommand<Unit, Unit> SelectAllCommand { get; }
        public ReactiveCommand<Unit, Unit> UnselectCommand { get; }
        public ReactiveCommand<Unit, Unit> ScrollToCurrentCommand { get; }

        private void Copy()
        {
            if (SelectedItems is null || SelectedItems.Count == 0) return;
            _clipCache.Clear();
            foreach (PanelParameterViewModel pvm in SelectedItems)
            {
                _clipCache.Add(pvm.Parameter.EscapedName);
            }
            SelectionChanged();
        }

        private void Cut()
        {
            Copy();
            Delete();
        }

        private void Paste()
        {
            if (!CanPaste) return;
            SelectedPanelViewModel!.Paste(_session, new List<string>(_clipCache));
            SelectionChanged();
        }

        private void Delete()
        {
            SelectedPanelViewModel?.DeleteSelected(_session);
            this.RaisePropertyChanged(nameof(HasParameter));
            SelectionChanged();
        }

        private void Unsort()
        {
            PanelDataGrid.Instance?.SetSorting(null);
            SortingChanged();
        }

        private void CaptureSort()
        {
            if (PanelDataGrid.Instance is not PanelDataGrid grid) return;
            SelectedPanelViewModel?.CaptureSort(grid.SortedDataGridItem);
            SortingChanged();
        }

        private void SelectItem(int idx)
        {
            if (PanelDataGrid.Instance?.SortedDataGridItem(idx) is PanelParameterViewModel pvm)
            {
                SelectedPanelViewModel?.SelectItem(pvm);
                SelectedPanelViewModel?.ScrollToCurrent();
            }
        }

        private void Unselect()
        {
            PanelDataGrid.Instance?.SelectedItems.Clear();
            SelectionChanged();
        }

        public void SelectionChanged()
        {
            this.RaisePropertyChanged(nameof(IsParameterSelected));
            this.RaisePropertyChanged(nameof(CanTuneValue));
            this.RaisePropertyChanged(nameof(CanDelete));
            this.RaisePropertyChanged(nameof(CanPaste));
            this.RaisePropertyChanged(nameof(CanMoveUp));
            this.RaisePropertyChanged(nameof(CanMoveDown));
            this.RaisePropertyChanged(nameof(HasPanelParameter));
            this.RaisePropertyChanged(nameof(CanAddParameters));
        }

        public void SortingChanged()
        {
            SelectionChanged();
            this.RaisePropertyChanged(nameof(CanUnsort));
            this.RaisePropertyChanged(nameof(CanCaptureSort));
        }

        #endregion

        #region Find

        public ReactiveCommand<Unit, Unit> FindCommand { get; }
        public ReactiveCommand<Unit, Unit> FindNextCommand { get; }
        public ReactiveCommand<Unit, Unit> FindPreviousCommand { get; }

        public bool FindText { get; set; }

        private string? _textToFind;
        public string? TextToFind
        {
            get => _textToFind;
            set
            {
                _textToFind = value;
                this.RaisePropertyChanged(nameof(CanFind));
            }
        }

        public bool CanFind => FindText && !string.IsNullOrEmpty(TextToFind);

        /// <summary>
        /// Full name is exclusive of the other three fields, as in the tunable window.
        /// </summary>
        private bool _findInFullName, _findInCategory, _findInBlock, _findInField;
        public bool FindInFullName
        {
            get => _findInFullName;
            set
            {
                _findInFullName = value;
                _findInCategory = _findInBlock = _findInField = !_findInFullName;
                this.RaisePropertyChanged(nameof(FindInCategory));
                this.RaisePropertyChanged(nameof(FindInBlock));
                this.RaisePropertyChanged(nameof(FindInField));
            }
        }
        public bool FindInCategory
        {
            get => _findInCategory;
            set { _findInCategory = value; UpdateFindInFullName(); }
        }
        public bool FindInBlock
        {
            get => _findInBlock;
            set { _findInBlock = value; UpdateFindInFullName(); }
        }
        public bool FindInField
        {
            get => _findInField;
            set { _findInField = value; UpdateFindInFullName(); }
        }
        private void UpdateFindInFullName()
        {
            _findInFullName = !_findInCategory && !_findInBlock && !_findInField;
            this.RaisePropertyChanged(nameof(FindInFullName));
        }

        public bool WrapAround { get; set; }

        private void Find()
        {
            if (SelectedPanelViewModel is null || MainWindow.Instance is null) return;
            FindWinPanelWindow.Show(this, MainWindow.Instance);
        }

        private void Find(bool previous)
        {
            if (SelectedPanelViewModel is null || PanelDataGrid.Instance is null || !CanFind) return;
            string text = TextToFind!;
            bool Contains(string? s) => s != null && s.Contains(text, StringComparison.InvariantCultureIgnoreCase);
            SelectedPanelViewModel.Find(
                p => (FindInFullName && Contains(p.FullName)) || (FindInCategory && Contains(p.Category)) ||
                     (FindInBlock && Contains(p.BlockName)) || (FindInField && Contains(p.FieldName)),
                WrapAround, previous, PanelDataGrid.Instance.SortedDataGridItem, SelectedPanelViewModel.ScrollToCurrent,
                $"Search string '{text}' not found");
        }

        #endregion

        #region Column visibility

        private readonly ObservableCollection<string> _columnVisibilityDescriptors = new();

        public ObservableCollection<string> ColumnVisibilityDescriptors
        {
            get
            {
                ColumnVisibilityConverter.Establish(_columnVisibilityDescriptors, PanelDataGrid.Instance?.Columns, COLUMN_VISIBLITIES, false);
                return _columnVisibilityDescriptors;
            }
        }

        public ReactiveCommand<string, Unit> ToggleColumnVisibilityCommand { get; }

        private void ToggleColumnVisibility(string descriptor)
        {
            ColumnVisibilityConverter.Toggle(descriptor, _columnVisibilityDescriptors, COLUMN_VISIBLITIES, false);
        }

        #endregion

        #region Tunables and datalog configuration

        public ReactiveCommand<Unit, Unit> ShowTunableWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowDatalogCfgWindowCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenTunableListCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentTunableFileCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenDatalogCfgCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentDatalogCfgFileCommand { get; }
        public ReactiveCommand<Unit, Unit> RetrieveTunablesCommand { get; }
        public ReactiveCommand<Unit, Unit> SendTunablesCommand { get; }
        public ReactiveCommand<Unit, Unit> SetDatalogCfgBrowseTreeCommand { get; }

        public ObservableCollection<string> RecentTunableFiles { get; }
        public ObservableCollection<string> RecentDatalogCfgFiles { get; }
        public ObservableCollection<string> RecentPanelCfgFiles { get; }

        private static void ShowTunableWindow() => Window_.ShowWindow(TunableWindow.GetOrCreate());

        private static void ShowDatalogCfgWindow() => Window_.ShowWindow(DatalogCfgWindow.GetOrCreate());

        private static async Task OpenTunableList()
        {
            ShowTunableWindow();
            await TunableWindowViewModel.Instance.OpenTunableListsOnly();
        }

        private static async Task OpenRecentTunableFile(string fileName)
        {
            ShowTunableWindow();
            await TunableWindowViewModel.Instance.Open(fileName);
        }

        private static async Task OpenDatalogCfg()
        {
            ShowDatalogCfgWindow();
            await DatalogCfgWindowViewModel.Instance.OpenCommand.Execute();
        }

        private static async Task OpenRecentDatalogCfgFile(string fileName)
        {
            ShowDatalogCfgWindow();
            await DatalogCfgWindowViewModel.Instance.Open(fileName);
        }

        private void RetrieveTunables()
        {
            if (!CanRetrieveTunables) return;
            new RetrieveTunables(_session, TunableRetrievalFinished, FinishTunableList);
        }

        /// <summary>
        /// Called on the parser's thread when retrieval ends; createList is null when nothing was
        /// retrieved.
        /// </summary>
        private void TunableRetrievalFinished(string controlID, string ipAddress, string report, bool partial, Action? createList)
        {
            ResetProgress();
            Dispatcher.UIThread.Post(async () => await RetrieveTunablesReportWindow.ShowAsync(controlID, ipAddress, report, createList));
        }

        private void FinishTunableList(TunableList list, string name)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ShowTunableWindow();
                TunableWindowViewModel.Instance.AddNewTunableList(list, name);
            });
        }

        private async Task SendTunables()
        {
            if (!CanSendTunables) return;
            ShowTunableWindow();
            TunableList? list = await SelectSendTunableListWindow.ShowAsync();
            if (list is null) return;
            new SendTunables(_session, list);
        }

        private async Task SetDatalogCfgBrowseTree()
        {
            if (!CanSetDatalogCfgBrowseTree || DatalogCfgWindowViewModel.Instance is null) return;
            await DatalogCfgWindowViewModel.Instance.OpenSidFile(_session.SidFileName);
        }

        /// <summary>
        /// Moves (or adds) the file to the top of the list, which keeps at most ten entries.
        /// </summary>
        public static void AddNewRecentFile(ObservableCollection<string> recentFiles, string fileName)
        {
            int idx = recentFiles.IndexOf(fileName);
            if (idx == 0) return;
            if (idx > 0) recentFiles.RemoveAt(idx);
            recentFiles.Insert(0, fileName);
            while (recentFiles.Count > MAX_RECENT_FILES)
            {
                recentFiles.RemoveAt(recentFiles.Count - 1);
            }
        }

        public void AddNewRecentTunableFile(string fileName) => Dispatcher.UIThread.Post(() => AddNewRecentFile(RecentTunableFiles, fileName));

        public void AddNewRecentDatalogCfgFile(string fileName) => Dispatcher.UIThread.Post(() => AddNewRecentFile(RecentDatalogCfgFiles, fileName));

        public void AddNewRecentPanelCfgFile(string fileName) => Dispatcher.UIThread.Post(() => AddNewRecentFile(RecentPanelCfgFiles, fileName));

        #endregion

        #region Panel configuration

        public const string PANEL_CFG_EXT = ".panelcfg";
        private const string PANEL_CFG_ROOT = "PanelConfiguration";
        private const string PANEL_CFG_SESSIONS = "Sessions";
        private const string PANEL_CFG_PANEL = "Panel";
        private const string PANEL_CFG_PANEL_NAME = "Name";
        private const string PANEL_CFG_PARAMETER = "Parameter";

        private static readonly FilePickerFileType PanelCfgFilter = new("Panel configuration") { Patterns = new[] { "*" + PANEL_CFG_EXT } };

        public static string PanelCfgDirectory => Path.Combine(Platform.WinPanelProgramDataDirectory, "panelConfigurations");

        public ReactiveCommand<Unit, Unit> LoadPanelCfgCommand { get; }
        public ReactiveCommand<string, Unit> OpenRecentPanelCfgFileCommand { get; }
        public ReactiveCommand<Unit, Unit> SavePanelCfgCommand { get; }
        public ReactiveCommand<Unit, Unit> EditPanelCfgIPCommand { get; }

        private List<(string Name, List<string> ParameterNames)>? _pendingPanelCfg;

        public static async Task<string?> QueryPanelConfigurationSaveFileName(string title, string? fileName)
        {
            string suggested = fileName ?? "panels" + PANEL_CFG_EXT;
            string directoryName = FilePath.Split(ref suggested, PanelCfgDirectory);
            Directory.CreateDirectory(directoryName);
            IStorageFolder? startLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(directoryName);
            IStorageFile? file = await MainWindow.Instance.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                FileTypeChoices = new[] { PanelCfgFilter },
                SuggestedStartLocation = startLocation,
                SuggestedFileName = suggested,
                DefaultExtension = PANEL_CFG_EXT,
                ShowOverwritePrompt = true,
            });
            return file is null ? null : FilePath.EnsureExtension(file.Path.LocalPath, PANEL_CFG_EXT);
        }

        private async Task SavePanelCfg()
        {
            string? fileName = await QueryPanelConfigurationSaveFileName("Save panel configuration", RecentPanelCfgFiles.FirstOrDefault());
            if (fileName is null) return;
            try
            {
                WritePanelCfg(fileName, IsDisconnected ? IPAddress : _session.IPAddress, PanelViewModels.Select(p => (p.Name, p.ParameterNames)));
                AddNewRecentFile(RecentPanelCfgFiles, fileName);
            }
            catch (Exception ex)
            {
                ReportMessage($"Could not save panel configuration '{fileName}':\n{ex.Message}", Message.Category.Error, nameof(MainWindowViewModel), MainWindow.Instance);
            }
        }

        /// <summary>
        /// The file holds the address in its Sessions element and one Panel element per panel
        /// with the escaped names of its parameters.
        /// </summary>
        public static void WritePanelCfg(string fileName, string ipAddress, IEnumerable<(string Name, List<string> ParameterNames)> panels)
        {
            using IndentedXmlWriter writer = new(fileName);
            writer.WriteStartDocument(true);
            writer.WriteStartElement(PANEL_CFG_ROOT);
            writer.WriteStartElement(PANEL_CFG_SESSIONS);
            writer.WriteInnerTextLine(ipAddress);
            writer.WriteEndElement();
            foreach (var panel in panels)
            {
                writer.WriteStartElement(PANEL_CFG_PANEL);
                writer.WriteAttributeString(PANEL_CFG_PANEL_NAME, panel.Name);
                panel.ParameterNames.ForEach(name => writer.WriteElementString(PANEL_CFG_PARAMETER, name));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public static (XmlElement Document, string IPAddress, List<(string Name, List<string> ParameterNames)> Panels) ReadPanelCfg(string fileName)
        {
            XmlDocument document = new();
            document.Load(fileName);
            XmlElement root = document.DocumentElement;
            if (root?.Name != PANEL_CFG_ROOT || root.SelectSingleNode(PANEL_CFG_SESSIONS) is not XmlNode sessions)
            {
                throw new Exception("Invalid panel configuration file");
            }
            List<(string, List<string>)> panels = new();
            foreach (XmlNode node in root.SelectNodes(PANEL_CFG_PANEL))
            {
                List<string> names = new();
                foreach (XmlNode parameter in node.SelectNodes(PANEL_CFG_PARAMETER))
                {
                    names.Add(parameter.InnerText.Trim());
                }
                panels.Add((node.Attributes?[PANEL_CFG_PANEL_NAME]?.Value, names));
            }
            return (root, sessions.InnerText.Trim(), panels);
        }

        private static async Task<string?> QueryPanelConfigurationOpenFileName(string title)
        {
            Directory.CreateDirectory(PanelCfgDirectory);
            IStorageFolder? startLocation = await MainWindow.Instance.StorageProvider.TryGetFolderFromPathAsync(PanelCfgDirectory);
            var files = await MainWindow.Instance.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = title,
                FileTypeFilter = new[] { PanelCfgFilter, FilePickerFileTypes.All },
                SuggestedStartLocation = startLocation,
                AllowMultiple = false,
            });
            return files is null || files.Count == 0 ? null : files[0].Path.LocalPath;
        }

        /// <summary>
        /// Opens a saved panel configuration to save it again with another IP address.
        /// </summary>
        private async Task EditPanelCfgIP()
        {
            string? fileName = await QueryPanelConfigurationOpenFileName("Edit panel configuration IP address");
            if (fileName is null) return;
            try
            {
                var cfg = ReadPanelCfg(fileName);
                await EditPanelCfgIPWindow.ShowAsync(fileName, cfg.Document, cfg.IPAddress, IPAddressList);
            }
            catch (Exception ex)
            {
                ReportMessage($"Could not load panel configuration '{fileName}':\n{ex.Message}", Message.Category.Error, nameof(MainWindowViewModel), MainWindow.Instance);
            }
        }

        private async Task LoadPanelCfg()
        {
            string? fileName = await QueryPanelConfigurationOpenFileName("Load panel configuration");
            if (fileName is null) return;
            await LoadPanelCfg(fileName);
        }

        private async Task LoadPanelCfg(string fileName)
        {
            (XmlElement Document, string IPAddress, List<(string Name, List<string> ParameterNames)> Panels) cfg;
            try
            {
                cfg = ReadPanelCfg(fileName);
            }
            catch (Exception ex)
            {
                ReportMessage($"Could not load panel configuration '{fileName}':\n{ex.Message}", Message.Category.Error, nameof(MainWindowViewModel), MainWindow.Instance);
                return;
            }
            AddNewRecentFile(RecentPanelCfgFiles, fileName);

            string currentIP = IsDisconnected ? IPAddress : _session.IPAddress;
            var (response, closeCurrentPanels) = await QueryLoadPanelCfgWindow.ShowAsync(currentIP, cfg.IPAddress, IsConnected);
            if (response == QueryLoadPanelCfgWindow.Response.Cancel) return;

            if (closeCurrentPanels)
            {
                foreach (PanelViewModel panel in PanelViewModels.ToList())
                {
                    RemovePanel(panel);
                }
            }

            switch (response)
            {
                case QueryLoadPanelCfgWindow.Response.KeepConnection:
                    ApplyPanelCfg(cfg.Panels);
                    break;
                case QueryLoadPanelCfgWindow.Response.ChangeConnection:
                    _pendingPanelCfg = cfg.Panels;
                    Disconnect();
                    IPAddress = cfg.IPAddress;
                    await Connect();
                    break;
                case QueryLoadPanelCfgWindow.Response.ConnectToCurrentIP:
                    _pendingPanelCfg = cfg.Panels;
                    await Connect();
                    break;
                case QueryLoadPanelCfgWindow.Response.ConnectToNewIP:
                    _pendingPanelCfg = cfg.Panels;
                    IPAddress = cfg.IPAddress;
                    await Connect();
                    break;
                case QueryLoadPanelCfgWindow.Response.StayDisconected_CurrentIP:
                    _pendingPanelCfg = cfg.Panels;
                    break;
                case QueryLoadPanelCfgWindow.Response.StayDisconected_NewIP:
                    _pendingPanelCfg = cfg.Panels;
                    IPAddress = cfg.IPAddress;
                    break;
            }
            if (PanelViewModels.Count == 0)
            {
                AddPanel();
            }
        }

        /// <summary>
        /// Needs a connected session: each configured panel is added with its parameters.
        /// </summary>
        private void ApplyPanelCfg(List<(string Name, List<string> ParameterNames)> panels)
        {
            PanelViewModel? initial = PanelViewModels.Count == 1 && PanelViewModels[0].IsInitial ? PanelViewModels[0] : null;
            foreach (var (name, parameterNames) in panels)
            {
                PanelViewModel panel = AddPanel(name);
                panel.AddParameters(_session, parameterNames);
            }
            if (initial is not null && panels.Count > 0)
            {
                RemovePanel(initial);
            }
            RaisePanelsChanged();
        }

        #endregion

        #region Closing

        /// <summary>
        /// Nothing to confirm here; the tunable and datalog windows ask about their own unsaved
        /// work.
        /// </summary>
        public Task OnClosing(WindowClosingEventArgs e) => Task.CompletedTask;

        public void OnClosed()
        {
            _session.Disconnect();
            RECENT_TUNABLE_FILES.Value = RecentTunableFiles.ToList();
            RECENT_DATALOG_CFG_FILES.Value = RecentDatalogCfgFiles.ToList();
            RECENT_PANEL_CFG_FILES.Value = RecentPanelCfgFiles.ToList();
            IP_ADDRESSES.Value = IPAddressList.ToList();
            IP_ADDRESS.Value = IPAddress;
            ColumnVisibilityConverter.StoreVisibilitySelections(_columnVisibilityDescriptors, COLUMN_VISIBLITIES);
            TunableWindowViewModel.Instance?.UpdateApplicationProperties();
            DatalogCfgWindowViewModel.Instance?.UpdateApplicationProperties();
            ApplicationProperties.Save();
            FilePath.DeleteTempFiles();
        }

        private void RaiseConnectionChanged()
        {
            this.RaisePropertyChanged(nameof(IsConnected));
            this.RaisePropertyChanged(nameof(IsDisconnected));
            this.RaisePropertyChanged(nameof(IsIOLocked));
            this.RaisePropertyChanged(nameof(CanRetrieveTunables));
            this.RaisePropertyChanged(nameof(CanSendTunables));
            this.RaisePropertyChanged(nameof(CanSetDatalogCfgBrowseTree));
            this.RaisePropertyChanged(nameof(Title));
            TunableWindowViewModel.Instance?.RaisePropertyChanged(nameof(TunableWindowViewModel.CanRetrieveTunables));
            TunableWindowViewModel.Instance?.RaisePropertyChanged(nameof(TunableWindowViewModel.CanSendTunables));
            DatalogCfgWindowViewModel.Instance?.RaisePropertyChanged(nameof(DatalogCfgWindowViewModel.CanOpenCurrentControlSidFile));
            SelectionChanged();
        }

        #endregion
    }
}
