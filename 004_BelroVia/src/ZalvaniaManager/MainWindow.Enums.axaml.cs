/*
 * Declares the enums and page-number constants nested in the partial MainWindow class: archive
 * stages and kinds, tab positions, move directions, text colour kinds, progress and visibility
 * modes, message targets, module update states and help pages. Members without explicit values
 * count from zero in declaration order.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Principal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PkiCache.Core;
using ScottPlot;
using ScottPlot.Plottables;
using Color = Avalonia.Media.Color;
using Colors = Avalonia.Media.Colors;
using Control = Avalonia.Controls.Control;

namespace ZalvaniaManager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Values run from None at 0 to Finished at 14 in listed order, so a default value is None and
    /// comparing two steps by value follows this list.
    /// </summary>
    private enum ArchiveFileSteps
    {
        None,
        StartArchive,
        CreateInformationFiles,
        CreateNetworkConfigurationFile,
        CreateAccountsConfigurationFile,
        CollectApplicationProgramFiles,
        CollectApplicationDataFiles,
        CollectGuiApplicationFiles,
        CollectMasterImageFiles,
        CollectOwnerCertificateFiles,
        CollectOwnerPublicKeys,
        CollectOwnerPrivateKeys,
        CollectSystemLogFiles,
        BuildIntoArchive,
        Finished,
    };
    
    private enum ArchiveType
    {
        None,
        TroubleshootingArchive,
        SystemBackup
    }
    
    /// <summary>
    /// Being plain int constants, several topics can share a page: OVERVIEW and CONTENTS are both
    /// 1, and FINDING_NEW_CONTROLS through LOGGING_IN are all 6.
    /// </summary>
    public static class HelpPages
    {
        public const int OVERVIEW = 1;
        public const int CONTENTS = 1;
        public const int WHATS_NEW = 3;
        public const int CONTROLS_WINDOW = 5;
        public const int CONTROLS_CONFIGURATION_FILE = 5;
        public const int FINDING_NEW_CONTROLS = 6;
        public const int MANUAL_IP_ADDRESS_ENTRY = 6;
        public const int MULTICAST_BEACON = 6;
        public const int LOGGING_IN = 6;
        public const int PKI_FINGERPRINT_CHECKING = 7;
        public const int CONTROL_GROUPS = 8;
        public const int APPLICATIONS_WINDOW = 9;
        public const int GUI_APPLICATIONS_WINDOW = 10;
        public const int TOOLBAR_BUTTONS = 11;
        public const int HOTKEYS = 11;
        public const int MENUS = 12;
        public const int MODULE_EXPLORER = 25;
        public const int NETWORK_CONFIGURATION = 26;
        public const int EXPLORING_FILES = 28;
        public const int FILE_COLLECTION = 30;
        public const int BACKUP_RESTORE = 36;
        public const int ACCOUNT_MANAGEMENT = 38;
        public const int CERTIFICATE_MANAGEMENT = 41;
        public const int OPEN_SOURCE_DISCLOSURE = 42;
    }

    /// <summary>
    /// The explicit values fix each tab's number, so casting Applications to int gives 1.
    /// </summary>
    private enum TAB
    {
        Controls = 0,
        Applications = 1,
        GUI = 2
    }

    private enum Move
    {
        /// <summary>
        /// As ints these are signed steps: adding (int)UP to an index of 3 gives 2, and adding
        /// (int)DOWN gives 4.
        /// </summary>
        UP = -1,
        DOWN = 1
    }

    public enum TextColorType
    {
        Default,
        Error,
        Attention
    }

    public enum PROGRESSBAR_OPERATION
    {
        None,
        Transfer,
        Retrieve,
    }

    /// <summary>
    /// Hide and Show sit at -1 and +1 around Toggle at 0, so the sign of the int value tells the
    /// three modes apart.
    /// </summary>
    public enum Visibility : int
    {
        Hide = -1,
        Toggle = 0,
        Show = 1
    }

    public enum TargetWindow
    {
        ApplicationsTabOnly,
        ControlTabOnly,
        Both,
        LogFileOnly,
        All
    }

    public enum DisplayMessageType
    {
        Append,
        Replace,
    }

    /// <summary>
    /// Per-slot values of the module update reply, in the order of ControlInterface.UpdateStatus.
    /// </summary>
    public enum ModuleUpdateStatus
    {
        /// <summary>
        /// Unknown is 0, so a default-initialised ModuleUpdateStatus reads as Unknown.
        /// </summary>
        Unknown = 0,
        UpToDate = 1,
        NeedToBeUpdated = 2,
        UpdateRequired = 3,
        IrrelevantModule = 4,
    }

    /// <summary>
    /// Help topics of the other windows; each value is the topic's page in the help document.
    /// </summary>
    public enum HelpType
    {
        /// <summary>
        /// Each member takes the page of its HelpPages constant, so (int)FileCollection is 30; no
        /// member is 0, so default(HelpType) names no topic.
        /// </summary>
        AccountManager = HelpPages.ACCOUNT_MANAGEMENT,
        ModuleExplorer = HelpPages.MODULE_EXPLORER,
        NetworkConfiguration = HelpPages.NETWORK_CONFIGURATION,
        FileCollection = HelpPages.FILE_COLLECTION,
        CertificateManagement = HelpPages.CERTIFICATE_MANAGEMENT,
    }
}
