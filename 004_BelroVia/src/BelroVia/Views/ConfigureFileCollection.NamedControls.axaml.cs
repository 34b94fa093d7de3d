using Avalonia.Controls;

namespace BelroVia.Views;

public partial class ConfigureFileCollection
{
    internal MenuItem SaveFileMenuItem = null!;
    internal Border DialogBorder = null!;
    internal Label IPAddressLabel = null!;
    internal TextBox IPAddressTextBox = null!;
    internal ListBox IPAddressListBox = null!;
    internal Button IPAddressListButton = null!;
    internal Button AddOnlineButton = null!;
    internal Label ConnectionStatus = null!;
    internal Button RemoveSelected = null!;
    internal DataGrid ConfigurationGrid = null!;
    internal Label SettingsDownloadLabel = null!;
    internal TimePicker SettingsDownloadTime = null!;
    internal Label PurgeOptionsHeading = null!;
    internal Label PurgeFilePatternLabel = null!;
    internal TextBox PurgeFilePattern = null!;
    internal Label MinGBFreeForAutoPurgingLabel = null!;
    internal TextBox MinGBFreeForAutoPurging = null!;
    internal Label PurgeFileMinDaysLabel = null!;
    internal TextBox PurgeFileMinDays = null!;
    internal Label PurgeMaxBatchSizeLabel = null!;
    internal TextBox PurgeMaxBatchSize = null!;
    internal Button SaveFileButton = null!;
    internal MenuItem HideBackupIPColumn = null!;
    internal Image HideBackupIPCheckMark = null!;
    internal MenuItem HideIncludeGroupInPathColumn = null!;
    internal Image HideIncludeGroupInPathCheckMark = null!;
    internal MenuItem HideIncludeDateInPathColumn = null!;
    internal Image HideIncludeDateInPathCheckMark = null!;
    internal MenuItem HideDeleteDatalogsColumn = null!;
    internal Image HideDeleteDatalogsCheckMark = null!;
    internal MenuItem HideNotifyControlUponCollectionColumn = null!;
    internal Image HideNotifyControlUponCollectionCheckMark = null!;
    internal MenuItem HideControlTimeIsUtcColumn = null!;
    internal Image HideControlTimeIsUtcCheckMark = null!;
    internal MenuItem HideDataogFilenamesNotLocalizedColumn = null!;
    internal Image HideDatalogFilenamesNotLocalizedCheckMark = null!;
    internal MenuItem HideMinimumSystemInfoCreationMinutesColumn = null!;
    internal Image HideMinimumSystemInfoCreationMinutesCheckMark = null!;
    internal MenuItem HideProtocolColumn = null!;
    internal Image HideProtocolCheckMark = null!;
    internal MenuItem HideAccountNameColumn = null!;
    internal Image HideAccountNameCheckMark = null!;
    internal MenuItem HideAccountPasswordColumn = null!;
    internal Image HideAccountPasswordCheckMark = null!;
    internal MenuItem HideControlGroupColumn = null!;
    internal Image HideControlGroupCheckMark = null!;
    internal MenuItem HideApplicationFolderColumn = null!;
    internal Image HideApplicationFolderCheckMark = null!;
    internal MenuItem HideApplicationDataFolderColumn = null!;
    internal Image HideApplicationDataFolderCheckMark = null!;
    internal MenuItem HideNVDatalogFolderColumn = null!;
    internal Image HideNVDatalogFolderCheckMark = null!;
    internal MenuItem HideRamDatalogFolderColumn = null!;
    internal Image HideRamDatalogFolderCheckMark = null!;
    internal MenuItem HideSystemLogsFolderColumn = null!;
    internal Image HideSystemLogsFolderCheckMark = null!;

    /// <summary>
    /// Builds the code layout (BuildLayout) and binds the named controls to their fields, as
    /// the XAML generator would for a window with a .axaml file.
    /// </summary>
    private void InitializeComponent(bool loadXaml, bool attachDevTools)
    {
        if (loadXaml) BuildLayout();
        var scope = NameScope.GetNameScope(this)!;
        SaveFileMenuItem = scope.Find<MenuItem>("SaveFileMenuItem")!;
        DialogBorder = scope.Find<Border>("DialogBorder")!;
        IPAddressLabel = scope.Find<Label>("IPAddressLabel")!;
        IPAddressTextBox = scope.Find<TextBox>("IPAddressTextBox")!;
        IPAddressListBox = scope.Find<ListBox>("IPAddressListBox")!;
        IPAddressListButton = scope.Find<Button>("IPAddressListButton")!;
        AddOnlineButton = scope.Find<Button>("AddOnlineButton")!;
        ConnectionStatus = scope.Find<Label>("ConnectionStatus")!;
        RemoveSelected = scope.Find<Button>("RemoveSelected")!;
        ConfigurationGrid = scope.Find<DataGrid>("ConfigurationGrid")!;
        SettingsDownloadLabel = scope.Find<Label>("SettingsDownloadLabel")!;
        SettingsDownloadTime = scope.Find<TimePicker>("SettingsDownloadTime")!;
        PurgeOptionsHeading = scope.Find<Label>("PurgeOptionsHeading")!;
        PurgeFilePatternLabel = scope.Find<Label>("PurgeFilePatternLabel")!;
        PurgeFilePattern = scope.Find<TextBox>("PurgeFilePattern")!;
        MinGBFreeForAutoPurgingLabel = scope.Find<Label>("MinGBFreeForAutoPurgingLabel")!;
        MinGBFreeForAutoPurging = scope.Find<TextBox>("MinGBFreeForAutoPurging")!;
        PurgeFileMinDaysLabel = scope.Find<Label>("PurgeFileMinDaysLabel")!;
        PurgeFileMinDays = scope.Find<TextBox>("PurgeFileMinDays")!;
        PurgeMaxBatchSizeLabel = scope.Find<Label>("PurgeMaxBatchSizeLabel")!;
        PurgeMaxBatchSize = scope.Find<TextBox>("PurgeMaxBatchSize")!;
        SaveFileButton = scope.Find<Button>("SaveFileButton")!;
        HideBackupIPColumn = scope.Find<MenuItem>("HideBackupIPColumn")!;
        HideBackupIPCheckMark = scope.Find<Image>("HideBackupIPCheckMark")!;
        HideIncludeGroupInPathColumn = scope.Find<MenuItem>("HideIncludeGroupInPathColumn")!;
        HideIncludeGroupInPathCheckMark = scope.Find<Image>("HideIncludeGroupInPathCheckMark")!;
        HideIncludeDateInPathColumn = scope.Find<MenuItem>("HideIncludeDateInPathColumn")!;
        HideIncludeDateInPathCheckMark = scope.Find<Image>("HideIncludeDateInPathCheckMark")!;
        HideDeleteDatalogsColumn = scope.Find<MenuItem>("HideDeleteDatalogsColumn")!;
        HideDeleteDatalogsCheckMark = scope.Find<Image>("HideDeleteDatalogsCheckMark")!;
        HideNotifyControlUponCollectionColumn = scope.Find<MenuItem>("HideNotifyControlUponCollectionColumn")!;
        HideNotifyControlUponCollectionCheckMark = scope.Find<Image>("HideNotifyControlUponCollectionCheckMark")!;
        HideControlTimeIsUtcColumn = scope.Find<MenuItem>("HideControlTimeIsUtcColumn")!;
        HideControlTimeIsUtcCheckMark = scope.Find<Image>("HideControlTimeIsUtcCheckMark")!;
        HideDataogFilenamesNotLocalizedColumn = scope.Find<MenuItem>("HideDataogFilenamesNotLocalizedColumn")!;
        HideDatalogFilenamesNotLocalizedCheckMark = scope.Find<Image>("HideDatalogFilenamesNotLocalizedCheckMark")!;
        HideMinimumSystemInfoCreationMinutesColumn = scope.Find<MenuItem>("HideMinimumSystemInfoCreationMinutesColumn")!;
        HideMinimumSystemInfoCreationMinutesCheckMark = scope.Find<Image>("HideMinimumSystemInfoCreationMinutesCheckMark")!;
        HideProtocolColumn = scope.Find<MenuItem>("HideProtocolColumn")!;
        HideProtocolCheckMark = scope.Find<Image>("HideProtocolCheckMark")!;
        HideAccountNameColumn = scope.Find<MenuItem>("HideAccountNameColumn")!;
        HideAccountNameCheckMark = scope.Find<Image>("HideAccountNameCheckMark")!;
        HideAccountPasswordColumn = scope.Find<MenuItem>("HideAccountPasswordColumn")!;
        HideAccountPasswordCheckMark = scope.Find<Image>("HideAccountPasswordCheckMark")!;
        HideControlGroupColumn = scope.Find<MenuItem>("HideControlGroupColumn")!;
        HideControlGroupCheckMark = scope.Find<Image>("HideControlGroupCheckMark")!;
        HideApplicationFolderColumn = scope.Find<MenuItem>("HideApplicationFolderColumn")!;
        HideApplicationFolderCheckMark = scope.Find<Image>("HideApplicationFolderCheckMark")!;
        HideApplicationDataFolderColumn = scope.Find<MenuItem>("HideApplicationDataFolderColumn")!;
        HideApplicationDataFolderCheckMark = scope.Find<Image>("HideApplicationDataFolderCheckMark")!;
        HideNVDatalogFolderColumn = scope.Find<MenuItem>("HideNVDatalogFolderColumn")!;
        HideNVDatalogFolderCheckMark = scope.Find<Image>("HideNVDatalogFolderCheckMark")!;
        HideRamDatalogFolderColumn = scope.Find<MenuItem>("HideRamDatalogFolderColumn")!;
        HideRamDatalogFolderCheckMark = scope.Find<Image>("HideRamDatalogFolderCheckMark")!;
        HideSystemLogsFolderColumn = scope.Find<MenuItem>("HideSystemLogsFolderColumn")!;
        HideSystemLogsFolderCheckMark = scope.Find<Image>("HideSystemLogsFolderCheckMark")!;
    }

    // Cells of the configuration grid's template columns (BuildLayout), made by the icon builders
    // and check-mark templates of this window.
    private static Control BuildFavoriteCell() => BuildDefaultStarIcon();
    private static Control BuildFingerprintCell() => BuildUncachedWarningIcon();
    private static Control BuildCollectDatalogCell() => BuildCollectDatalogIcon();
    private static Control BuildCollectSystemLogsCell() => BuildCollectSystemlogIcon();
    private static Control BuildCollectAppFilesCell() => BuildCollectApplicationIcon();
    private static Control BuildCollectSettingsCell() => BuildCollectSettingsIcon();
    private static Control BuildPathIncludesGroupCell() => BuildIncludeGroupIcon();
    private static Control BuildPathIncludesDateCell() => IncludeDateInPathTemplate.Build(null)!;
    private static Control BuildDeleteDatalogsCell() => DatalogDeleteFilesTemplate.Build(null)!;
    private static Control BuildNotifyControlCell() => NotifyControlUponCollectionTemplate.Build(null)!;
    private static Control BuildControlTimeIsUtcCell() => ControlTimeIsUTCTemplate.Build(null)!;
    private static Control BuildDatalogFilenamesNotLocalizedCell() => DatalogFilenamesNotLocalizedTemplate.Build(null)!;
}
