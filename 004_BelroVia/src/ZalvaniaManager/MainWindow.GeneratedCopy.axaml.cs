using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

using ScottPlot;

using System.Net.Sockets;
using System.Runtime.Versioning;

namespace ZalvaniaManager
{
    public partial class MainWindow : Window
    {
        #region InitializeComponent

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.9.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true, bool attachDevTools = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            var nameScope = this.FindNameScope();
            MainPanel = nameScope?.Find<global::Avalonia.Controls.DockPanel>("MainPanel");
            MainMenu = nameScope?.Find<global::Avalonia.Controls.Menu>("MainMenu");
            OpenConfigurationMenuItemAugment = nameScope?.Find<global::Avalonia.Controls.MenuItem>("OpenConfigurationMenuItemAugment");
            OpenConfigurationMenuItemReplace = nameScope?.Find<global::Avalonia.Controls.MenuItem>("OpenConfigurationMenuItemReplace");
            SaveConfigurationMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveConfigurationMenuItem");
            ScanNetworkMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ScanNetworkMenuItem");
            NetworkScanMCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("NetworkScanMCheckMark");
            ExitMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ExitMenuItem");
            ControlMenu = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ControlMenu");
            ControlInfoMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ControlInfoMenuItem");
            ExploreFilesMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ExploreFilesMenuItem");
            DeleteApplicationsMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DeleteApplicationsMenuItem");
            SendFilesMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SendFilesMenuItem");
            RetrieveSystemLogsMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RetrieveSystemLogsMenuItem");
            ArchiveRestoreMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ArchiveRestoreMenuItem");
            BackupSystemMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("BackupSystemMenuItem");
            RestoreSystemMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RestoreSystemMenuItem");
            CreateSystemArchiveMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("CreateSystemArchiveMenuItem");
            InstallServicePackMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("InstallServicePackMenuItem");
            ManageModulesMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ManageModulesMenuItem");
            RetrieveSatCertificatesMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RetrieveSatCertificatesMenuItem");
            CertificateManagerMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("CertificateManagerMenuItem");
            ManageNetworkSettingsMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ManageNetworkSettingsMenuItem");
            ToggleBeaconMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ToggleBeaconMenuItem");
            StopMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StopMenuItem");
            StartMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StartMenuItem");
            RestartMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RestartMenuItem");
            ClearAutostartMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ClearAutostartMenuItem");
            RebootMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RebootMenuItem");
            DisconnectMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectMenuItem");
            RtnMenu = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RtnMenu");
            ToggleRtnConnectionMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ToggleRtnConnectionMenuItem");
            RtnSeparator = nameScope?.Find<global::Avalonia.Controls.Separator>("RtnSeparator");
            AccountsMenu = nameScope?.Find<global::Avalonia.Controls.MenuItem>("AccountsMenu");
            AdministerAccountsMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("AdministerAccountsMenuItem");
            ChangePasswordMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ChangePasswordMenuItem");
            LoginWithDifferentCredentialsMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("LoginWithDifferentCredentialsMenuItem");
            ReLoginMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ReLoginMenuItem");
            LogoutMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("LogoutMenuItem");
            LightThemeMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("LightThemeMenuItem");
            LightThemeChecked = nameScope?.Find<global::Avalonia.Controls.Image>("LightThemeChecked");
            DarkThemeMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DarkThemeMenuItem");
            DarkThemeChecked = nameScope?.Find<global::Avalonia.Controls.Image>("DarkThemeChecked");
            RefreshMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RefreshMenuItem");
            FileCollectorMenu = nameScope?.Find<global::Avalonia.Controls.MenuItem>("FileCollectorMenu");
            StartFileCollectorMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StartFileCollectorMenuItem");
            StopFileCollectorMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StopFileCollectorMenuItem");
            EditFileCollectionConfigurationMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("EditFileCollectionConfigurationMenuItem");
            LocalizeTimestampsChecked = nameScope?.Find<global::Avalonia.Controls.Image>("LocalizeTimestampsChecked");
            VerboseMessagesChecked = nameScope?.Find<global::Avalonia.Controls.Image>("VerboseMessagesChecked");
            CacheLoginCredentialsChecked = nameScope?.Find<global::Avalonia.Controls.Image>("CacheLoginCredentialsChecked");
            ApplistRefreshSecondsTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("ApplistRefreshSecondsTextBox");
            RegisterProgFileSecondsTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("RegisterProgFileSecondsTextBox");
            DefaultSessionTimeoutMinutesTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("DefaultSessionTimeoutMinutesTextBox");
            AdministratorSessionTimeoutMinutesTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("AdministratorSessionTimeoutMinutesTextBox");
            ConcurrentModuleUpdatesChecked = nameScope?.Find<global::Avalonia.Controls.Image>("ConcurrentModuleUpdatesChecked");
            ConcurrentRtnUpdatesMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ConcurrentRtnUpdatesMenuItem");
            ConcurrentRtnUpdatesChecked = nameScope?.Find<global::Avalonia.Controls.Image>("ConcurrentRtnUpdatesChecked");
            HelpViewerMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HelpViewerMenuItem");
            PdfHelpStringLaunchSuffix = nameScope?.Find<global::Avalonia.Controls.TextBox>("PdfHelpStringLaunchSuffix");
            ExternalBorder = nameScope?.Find<global::Avalonia.Controls.Border>("ExternalBorder");
            Tabs = nameScope?.Find<global::Avalonia.Controls.TabControl>("Tabs");
            ControlsTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("ControlsTab");
            ControlsTabBorder = nameScope?.Find<global::Avalonia.Controls.Border>("ControlsTabBorder");
            IPAddressTitle = nameScope?.Find<global::Avalonia.Controls.TextBlock>("IPAddressTitle");
            IPAddressTextBox = nameScope?.Find<global::Avalonia.Controls.TextBox>("IPAddressTextBox");
            IPAddressListButton = nameScope?.Find<global::Avalonia.Controls.Button>("IPAddressListButton");
            IPAddressListBox = nameScope?.Find<global::Avalonia.Controls.ListBox>("IPAddressListBox");
            ToggleConnectButton = nameScope?.Find<global::Avalonia.Controls.Button>("ToggleConnectButton");
            ConnectingLabel = nameScope?.Find<global::Avalonia.Controls.Label>("ConnectingLabel");
            ControlsGridTitle = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ControlsGridTitle");
            ControlsGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("ControlsGrid");
            SaveColumn = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SaveColumn");
            ConnectControlMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ConnectControlMenuItem");
            ConnectControlGroupMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ConnectControlGroupMenuItem");
            DisconnectCMenuItem1 = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectCMenuItem1");
            SaveConfigurationCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SaveConfigurationCMenuItem");
            ScanNetworkCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ScanNetworkCMenuItem");
            NetworkScanCMCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("NetworkScanCMCheckMark");
            HideGroupColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideGroupColumn");
            HideGroupCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideGroupCheckMark");
            HideNicknameColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideNicknameColumn");
            HideNicknameCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideNicknameCheckMark");
            HideProtocolColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideProtocolColumn");
            HideProtocolCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideProtocolCheckMark");
            MoveRowUp = nameScope?.Find<global::Avalonia.Controls.MenuItem>("MoveRowUp");
            MoveRowDown = nameScope?.Find<global::Avalonia.Controls.MenuItem>("MoveRowDown");
            ControlTabMessages = nameScope?.Find<global::Avalonia.Controls.TextBox>("ControlTabMessages");
            ApplicationsTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("ApplicationsTab");
            ApplicationsTabBorder = nameScope?.Find<global::Avalonia.Controls.Border>("ApplicationsTabBorder");
            AppDisconnectButton = nameScope?.Find<global::Avalonia.Controls.Button>("AppDisconnectButton");
            AppConnectingLabel = nameScope?.Find<global::Avalonia.Controls.Label>("AppConnectingLabel");
            AppTransferProgressText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("AppTransferProgressText");
            AppTransferProgressBar = nameScope?.Find<global::Avalonia.Controls.ProgressBar>("AppTransferProgressBar");
            AbortAppFileXferButton = nameScope?.Find<global::Avalonia.Controls.Button>("AbortAppFileXferButton");
            SessionTimeoutLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SessionTimeoutLabel");
            SessionTimeoutSeconds = nameScope?.Find<global::Avalonia.Controls.TextBlock>("SessionTimeoutSeconds");
            ApplicationsTitle = nameScope?.Find<global::Avalonia.Controls.TextBlock>("ApplicationsTitle");
            ControlWarningLabel = nameScope?.Find<global::Avalonia.Controls.Label>("ControlWarningLabel");
            ModuleExplorerButton = nameScope?.Find<global::Avalonia.Controls.Button>("ModuleExplorerButton");
            StartButton = nameScope?.Find<global::Avalonia.Controls.Button>("StartButton");
            StopButton = nameScope?.Find<global::Avalonia.Controls.Button>("StopButton");
            SendFilesButton = nameScope?.Find<global::Avalonia.Controls.Button>("SendFilesButton");
            ExploreFilesButton = nameScope?.Find<global::Avalonia.Controls.Button>("ExploreFilesButton");
            InfoButton = nameScope?.Find<global::Avalonia.Controls.Button>("InfoButton");
            RefreshButton = nameScope?.Find<global::Avalonia.Controls.Button>("RefreshButton");
            ApplicationsGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("ApplicationsGrid");
            StopApplicationContextMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StopApplicationContextMenuItem");
            StartApplicationContextMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("StartApplicationContextMenuItem");
            RestartApplicationContextMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("RestartApplicationContextMenuItem");
            SendFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("SendFilesCMenuItem");
            ExploreFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("ExploreFilesCMenuItem");
            DeleteFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DeleteFilesCMenuItem");
            HideSizeColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideSizeColumn");
            HideSizeCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideSizeCheckMark");
            HideDateColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideDateColumn");
            HideDateCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideDateCheckMark");
            DisconnectCMenuItem2 = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectCMenuItem2");
            MessagesTitle = nameScope?.Find<global::Avalonia.Controls.TextBlock>("MessagesTitle");
            ApplicationMessages = nameScope?.Find<global::Avalonia.Controls.TextBox>("ApplicationMessages");
            TaskStatus = nameScope?.Find<global::Avalonia.Controls.TextBox>("TaskStatus");
            ApplicationTabMessages = nameScope?.Find<global::Avalonia.Controls.TextBox>("ApplicationTabMessages");
            DisconnectCMenuItem3 = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectCMenuItem3");
            GuiApplicationsTab = nameScope?.Find<global::Avalonia.Controls.TabItem>("GuiApplicationsTab");
            GuiApplicationsTabBorder = nameScope?.Find<global::Avalonia.Controls.Border>("GuiApplicationsTabBorder");
            GuiDisconnectButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiDisconnectButton");
            GuiConnectingLabel = nameScope?.Find<global::Avalonia.Controls.Label>("GuiConnectingLabel");
            GuiTransferProgressText = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GuiTransferProgressText");
            GuiTransferProgressBar = nameScope?.Find<global::Avalonia.Controls.ProgressBar>("GuiTransferProgressBar");
            AbortGuiAppFileXferButton = nameScope?.Find<global::Avalonia.Controls.Button>("AbortGuiAppFileXferButton");
            GuiSessionTimeoutLabel = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GuiSessionTimeoutLabel");
            GuiSessionTimeoutSeconds = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GuiSessionTimeoutSeconds");
            GuiApplicationsTitle = nameScope?.Find<global::Avalonia.Controls.TextBlock>("GuiApplicationsTitle");
            GuiStartButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiStartButton");
            GuiStopButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiStopButton");
            GuiSendFilesButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiSendFilesButton");
            GuiExploreFilesButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiExploreFilesButton");
            GuiInfoButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiInfoButton");
            GuiRefreshButton = nameScope?.Find<global::Avalonia.Controls.Button>("GuiRefreshButton");
            GuiApplicationsGrid = nameScope?.Find<global::Avalonia.Controls.DataGrid>("GuiApplicationsGrid");
            GuiStopApplicationContextMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("GuiStopApplicationContextMenuItem");
            GuiStartApplicationContextMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("GuiStartApplicationContextMenuItem");
            GuiSendFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("GuiSendFilesCMenuItem");
            GuiExploreFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("GuiExploreFilesCMenuItem");
            GuiDeleteFilesCMenuItem = nameScope?.Find<global::Avalonia.Controls.MenuItem>("GuiDeleteFilesCMenuItem");
            HideGuiSizeColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideGuiSizeColumn");
            HideGuiSizeCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideGuiSizeCheckMark");
            HideGuiDateColumn = nameScope?.Find<global::Avalonia.Controls.MenuItem>("HideGuiDateColumn");
            HideGuiDateCheckMark = nameScope?.Find<global::Avalonia.Controls.Image>("HideGuiDateCheckMark");
            GuiApplicationTabMessages = nameScope?.Find<global::Avalonia.Controls.TextBox>("GuiApplicationTabMessages");
            DisconnectCMenuItem4 = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectCMenuItem4");
            DisconnectCMenuItem5 = nameScope?.Find<global::Avalonia.Controls.MenuItem>("DisconnectCMenuItem5");
        }
        #endregion
    }
}
