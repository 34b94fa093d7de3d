/*
 * Keeps static settings for a file-collection configuration window: headers of columns hidden by
 * default, a dialog result, an XML file filter, and a helper that hides one column by its header.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

using ZalvaniaManager;
using BelroVia.Models;


namespace BelroVia.Views;

public partial class ConfigureFileCollection : Window
{
    private static ConfigureFileCollection                              Instance                            = null;
    private static readonly List<string>                                _FileCollectorHiddenColumns         = new() {"Control\ntime is\nUTC", "Datalog\nfilenames\nnot localized", "Minimum\nsystem info.\ncreation minutes" };
    private static bool                                                 _DefaultFileCollectorHiddenColumns  = true;
    /// <summary>
    /// Static and initialised to Cancel, so it reads Cancel until other code assigns a different
    /// result.
    /// </summary>
    private static MessageBox.MessageBoxResult                          _result                             = MessageBox.MessageBoxResult.Cancel;

    static public FilePickerFileType ConfigurationFiles { get; } = new("PelteVik configuration files")
    {
        Patterns    = [ "*.xml"  ]
    };

    /// <summary>
    /// Delegates to ChangeColumnVisibility with the Hide setting, passing the header text through
    /// unchanged.
    /// </summary>
    void HideColumn(string  header) => ChangeColumnVisibility(header, MainWindow.Visibility.Hide);
}
