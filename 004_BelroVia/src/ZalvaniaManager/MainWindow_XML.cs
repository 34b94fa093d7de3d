/*
 * Saves and restores the window's settings as one XML configuration file, and handles
 * disconnecting and closing. The saved file holds a ControlList of controls, an optional CachedIPs
 * list and an Options section with flags, timeouts, hidden grid columns and window size. Loading
 * checks the file against an XSD schema that sits next to the program and shows schema warnings
 * and errors in the message windows. It then either rebuilds ControlList or merges into it by IP
 * address, and refills _cachedIPs from the loaded controls. The remaining methods end a control
 * connection by resetting tabs, grids and interfaces, stop everything when the window closes, and
 * show a session-timeout countdown through static wrappers around DoInvoke.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SecureShell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ReactiveUI;
using System.Reactive;
using DynamicData.Binding;
using BelroVia.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Collections;
using BelroVia.Views;
using System.Xml;
using static ZalvaniaManager.MainWindow;

namespace ZalvaniaManager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the whole configuration as XML and writes it over any existing file at filePath,
        /// since FileMode.Create truncates it. Boolean options are stored in two ways. Some are
        /// empty presence-only elements written only when they differ from their default:
        /// DontCacheLoginCredentials when caching is off, and LocalizeTimestamps, ScanNetwork and
        /// VerboseMessages when they are on. The other two are written as explicit "True"/"False"
        /// text. LoadConfiguration reads both forms back.
        /// </summary>
        private void WriteConfigurationToFile(string filePath)
        {
            try
            {
                using Stream? stream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                XmlTextWriter textWriter = new XmlTextWriter(stream, Encoding.UTF8);
                textWriter.Formatting = Formatting.Indented;
                textWriter.Namespaces = false;
                // Passing true writes standalone="yes" into the XML declaration.
                textWriter.WriteStartDocument(true);
                // The comment sits before the root element, so it does not affect loading:
                // LoadConfiguration looks only for the top-level node named Configuration and
                // skips the declaration and comment nodes.
                textWriter.WriteComment($"{Environment.NewLine}AppManager will attempt to make the following controls available.{Environment.NewLine}" +
                    $"The only protocol currently supported is \"SSH/SFTP\".{Environment.NewLine}");
                textWriter.WriteStartElement("Configuration");
                textWriter.WriteStartElement("ControlList");
                foreach (ControlRow row in ControlList)
                {
                    // Only rows flagged SerializeControlRow are written. Other rows in ControlList
                    // will not come back after a reload from this file.
                    if (row.SerializeControlRow)
                    {
                        // save ControlList
                        textWriter.WriteStartElement("Control");
                        // Each field becomes an attribute of the Control element. On load, any
                        // attribute that is absent is read back as an empty string.
                        textWriter.WriteAttributeString("Group", row.Group);
                        textWriter.WriteAttributeString("GroupPosition", row.GroupPosition);
                        if (String.IsNullOrEmpty(row.Name))
                        {
                        }
                        textWriter.WriteAttributeString("Name", row.Name);
                        textWriter.WriteAttributeString("Nickname", row.Nickname);
                        // IPAddress is the key that matters on load. Rows with an empty IPAddress
                        // are skipped, and in augment mode this value picks which existing row
                        // gets replaced.
                        textWriter.WriteAttributeString("IPAddress", row.IPAddress);
                        textWriter.WriteAttributeString("Protocol", row.Protocol);
                        textWriter.WriteEndElement();
                    }
                }
                textWriter.WriteEndElement();

                // save cachedIPs
                if (_cachedIPs?.Count > 0)
                {
                    ManageCachedIPs();  // ensure _cachedIPs count doesn't exceed _maximumCachedIPs
                    textWriter.WriteStartElement($"CachedIPs");
                    // Each entry becomes an IP element, in list order. On load, the first one can
                    // prefill an empty IP address text box.
                    _cachedIPs.ForEach(ip => textWriter.WriteElementString($"IP", ip));
                    textWriter.WriteEndElement();
                }
                
                // save options
                textWriter.WriteStartElement("Options");
                // The theme is always written. On load, any text other than exactly "Dark" gives
                // the light theme.
                textWriter.WriteElementString("ColorTheme", Dark ? "Dark" : "Light");
                if (!String.IsNullOrEmpty(HelpFileViewerPath))
                    textWriter.WriteElementString("HelpFileViewer", HelpFileViewerPath);
                // The endpoint is written only when it differs from AdapterSelector.INADDR_ANY. On
                // load, the literal text "INADDR_ANY" is also mapped back to that constant.
                if (MulticastEndpointString != AdapterSelector.INADDR_ANY)
                    textWriter.WriteElementString("MulticastEndpointString", MulticastEndpointString);
                // The value comes straight from the text box, so whatever is currently typed there
                // is what gets saved.
                if (!String.IsNullOrEmpty(PdfHelpStringLaunchSuffix.Text))
                    textWriter.WriteElementString("PdfHelpStringLaunchSuffix", PdfHelpStringLaunchSuffix.Text);
                // save SPTempFolder
                if (!String.IsNullOrEmpty(SPTempFolder))
                    textWriter.WriteElementString("SPTempDir", SPTempFolder);

                // save recent LastAppFileFolder and LastSPFileFolder
                if (!String.IsNullOrEmpty(LastAppFileFolder))
                    textWriter.WriteElementString("LastAppFileFolder", LastAppFileFolder);
                if (!String.IsNullOrEmpty(LastSPFileFolder))
                    textWriter.WriteElementString("LastSPFileFolder", LastSPFileFolder);

                // These numbers are always written with ToString(). On load each is read with
                // Int32.TryParse and checked against its own range, so an unparsable or
                // out-of-range value leaves the current setting unchanged.
                textWriter.WriteElementString("ApplicationListRefreshSeconds", ApplistRefreshSeconds.ToString());
                textWriter.WriteElementString("MaximumCachedIPs", _maximumCachedIPs.ToString());
                textWriter.WriteElementString("RegisterProgFileSeconds", RegisterProgFileSeconds.ToString());
                textWriter.WriteElementString("DefaultSessionTimeoutMinutes", DefaultSessionTimeoutMinutes.ToString());
                textWriter.WriteElementString("AdministratorSessionTimeoutMinutes", AdministratorSessionTimeoutMinutes.ToString());
                // This flag is inverted: the element exists only when credential caching is off.
                if (!CacheLoginCredentials)
                    textWriter.WriteElementString("DontCacheLoginCredentials", "");
                if (LocalizeTimestamps)
                    textWriter.WriteElementString("LocalizeTimestamps", "");
                if (ScanningNetwork)
                    textWriter.WriteElementString("ScanNetwork", "");
                if (VerboseMessages)
                    textWriter.WriteElementString("VerboseMessages", "");
                // Unlike the presence flags, these two are always written as text. On load, text
                // that fails to parse sets them back to true.
                textWriter.WriteElementString("ConcurrentModuleUpdates", ConcurrentModuleUpdates ? "True" : "False");
                textWriter.WriteElementString("ConcurrentRtnUpdates", ConcurrentRtnUpdates ? "True" : "False");
                // The visibility of each check mark stands for the hidden state of its column.
                // Each visible mark writes one Column element with Grid and Name attributes, and
                // ReadHideColumn turns that entry back into a Hide call.
                textWriter.WriteStartElement("HideGridColumns");
                if (HideGroupCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "Controls", "Group");
                if (HideNicknameCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "Controls", "Nickname");
                if (HideProtocolCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "Controls", "Protocol");
                if (HideSizeCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "Applications", "Size");
                if (HideDateCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "Applications", "Date");
                if (HideGuiSizeCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "GUI", "Size");
                if (HideGuiDateCheckMark.IsVisible)
                    WriteHideColumnEntry(textWriter, "GUI", "Date");
                // File-collector columns are written only when the user's set differs from the
                // default. An empty custom list is written as the single "<SHOW ALL COLUMNS>"
                // entry. On load that entry still clears the default flag and the list but adds no
                // name, so all columns are shown.
                if (!BelroVia.Views.ConfigureFileCollection.DefaultFileCollectorHiddenColumns)
                {
                    if (BelroVia.Views.ConfigureFileCollection.FileCollectorHiddenColumns.Count > 0)
                        BelroVia.Views.ConfigureFileCollection.FileCollectorHiddenColumns.ForEach(columnHeader => WriteHideColumnEntry(textWriter, "FILE_COLLECTOR", columnHeader));
                    else
                        WriteHideColumnEntry(textWriter, "FILE_COLLECTOR", "<SHOW ALL COLUMNS>");
                }
                textWriter.WriteEndElement();   // HideGridColumns

                // The size is written with ToString() and read back with Double.Parse. A value
                // that fails to parse is ignored, so the window keeps its current size.
                textWriter.WriteStartElement("WindowSize");
                textWriter.WriteAttributeString("Width", Width.ToString());
                textWriter.WriteAttributeString("Height", Height.ToString());
                textWriter.WriteEndElement();   // WindowSize

                textWriter.WriteEndElement();   // Options
                textWriter.WriteEndElement();   // Configuration
                // Closing flushes the writer. The stream is also disposed when the try block ends,
                // because of its using declaration.
                textWriter.Close();
            }
            catch (Exception ex)
            {
                // On any exception the error goes to both message windows. Then, if filePath +
                // ".bak" exists, the file just written is deleted and replaced by a copy of that
                // backup. By this point the using-declared stream has already been disposed, so
                // the file can be deleted.
                AddTabWindowMessage($"Error saving configuration file: {ex.Message}{Environment.NewLine}", DisplayMessageType.Append,
                    TargetWindow.Both, TextColorType.Default);
                if (File.Exists(filePath + ".bak"))
                {
                    File.Delete(filePath);
                    File.Copy(filePath + ".bak", filePath);
                }
            }
        }

        /// <summary>
        /// Writes one Column element with Grid and Name attributes. It is static and keeps no
        /// state, and every hidden-column entry in WriteConfigurationToFile goes through it.
        /// </summary>
        private static void WriteHideColumnEntry(XmlWriter writer, string gridName, string columnName)
        {
            writer.WriteStartElement("Column");
            writer.WriteAttributeString("Grid", gridName);
            writer.WriteAttributeString("Name", columnName);
            writer.WriteEndElement();
        }

        /// <summary>
        /// The validating reader calls this during document.Load for each schema warning or error.
        /// When a handler is attached, schema errors are reported here instead of thrown, so an
        /// invalid file still loads. Each call overwrites _schemaViolationMessage, so only the
        /// latest issue is kept.
        /// </summary>
        private void SchemaValidationEventHandler(object? sender, System.Xml.Schema.ValidationEventArgs e)
        {
            // The text is the WARNING or ERROR constant, then ": ", the validator's message and a
            // newline.
            _schemaViolationMessage = (e.Severity == System.Xml.Schema.XmlSeverityType.Warning ? WARNING : ERROR) + ": " + e.Message + Environment.NewLine;
            string mssg = "Configuration file schema ";
            if (e.Severity == System.Xml.Schema.XmlSeverityType.Warning)
            {
                //Write the warning to a text box.
                AddTabWindowMessage(mssg + _schemaViolationMessage, DisplayMessageType.Replace, TargetWindow.All, TextColorType.Default);
            }
            else
            {
                AddTabWindowMessage(mssg + _schemaViolationMessage, DisplayMessageType.Replace, TargetWindow.All, TextColorType.Error);
            }
        }
        /// <summary>
        /// The menu header shows the viewer's file name only when HelpFileViewerPath names an
        /// existing file. Otherwise it shows "(system)", which covers SYSTEM_PDF_VIEWER, any path
        /// that is not an existing file, and null or empty, since File.Exists returns false for
        /// those.
        /// </summary>
        private void UpdateHelpViewerMenuItem()
        {
            if (File.Exists(HelpFileViewerPath))
                HelpViewerMenuItem.Header = $@"Help Viewer (""{Path.GetFileName(HelpFileViewerPath)}"")";
            else
                HelpViewerMenuItem.Header = $@"Help Viewer (system)";
        }

        /// <summary>
        /// Returns false when the file does not exist or when loading throws, and true otherwise.
        /// Without augment, ControlList is rebuilt from the file. With augment, file rows are
        /// merged into the existing rows by IPAddress. If the document has no Configuration root,
        /// nothing is read, but ControlList has still been cleared unless augmenting.
        /// </summary>
        private bool LoadConfiguration(string filePath, bool augment=false)
        {
            if (!File.Exists(filePath))
                return false;
            // This value goes unchanged into every AddControlToList call made by this load.
            string entryIPAddress = "<not established>";
            // The whole load runs inside a LoadingConfigurationScope. The scope is disposed when
            // the block exits, including when an exception is caught and false is returned.
            using (new LoadingConfigurationScope())
            {
                try
                {
                    // The schema is looked for in the application's base directory, with a fixed
                    // fallback path. If neither file exists, XmlReader.Create throws and the outer
                    // catch reports the failure.
                    string xsdFileName = "AppManagerConfiguration.xsd";
                    string schemaFileName = Utility.CombinePath(AppDomain.CurrentDomain.BaseDirectory, xsdFileName);
                    if (!File.Exists(schemaFileName))
                    {
                        // temporary - during development
                        schemaFileName = @"C:\Zalvania\CommonInstallation\" + xsdFileName;
                    }

                    XmlDocument document = new XmlDocument();

                    // Set up validation
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // A null target namespace makes the schema set use the schema's own
                    // targetNamespace. ReportValidationWarnings sends warnings to the handler as
                    // well as errors.
                    settings.Schemas.Add(null, XmlReader.Create(schemaFileName));
                    settings.ValidationType = ValidationType.Schema;
                    settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings;
                    settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(SchemaValidationEventHandler);

                    // Cleared so that a message from an earlier load does not remain.
                    _schemaViolationMessage = "";
                    // GetFullPath turns a relative filePath into an absolute path based on the
                    // current directory.
                    using (XmlReader reader = XmlReader.Create(Path.GetFullPath(filePath), settings))
                    {
                        // XML that is not well formed throws here and ends in the outer catch.
                        // Schema violations only reach SchemaValidationEventHandler.
                        document.Load(reader);
                    }

                    int addedEntriesCount = 0;
                    int updatedEntriesCount = 0;
                    // Emptying the list happens before any parsing. So in non-augment mode, a file
                    // whose ControlList turns out empty or unreadable leaves no controls.
                    if (!augment)
                        ControlList.Clear();
                    XmlNode configurationNode = null;
                    // Finds the top-level Configuration element by name, skipping the XML
                    // declaration and comment nodes.
                    foreach (XmlNode configNode in document.ChildNodes)
                    {
                        if (configNode.Name == "Configuration")
                        {
                            configurationNode = configNode;
                            break;
                        }
                    }
                    if (configurationNode != null)
                    {
                        // Sections are matched by name and unknown names are ignored. Each row, IP
                        // and option is handled in its own try block, so one bad entry is logged
                        // and the rest still load.
                        foreach (XmlNode configSection in configurationNode.ChildNodes)
                        {
                            if (configSection.Name == "ControlList")
                            {
                                foreach (XmlNode node in configSection.ChildNodes)
                                {
                                    try
                                    {
                                        // Every attribute falls back to an empty string when
                                        // absent. Only rows with a non-empty IPAddress go on to
                                        // AddControlToList.
                                        if (node is not null && node.Attributes is not null)
                                        {
                                            string Group = node.Attributes["Group"]?.Value ?? "";
                                            string GroupPosition = node.Attributes["GroupPosition"]?.Value ?? "";
                                            string Name = node.Attributes["Name"]?.Value ?? "";
                                            string Nickname = node.Attributes["Nickname"]?.Value ?? "";
                                            string ipAddress = node.Attributes["IPAddress"]?.Value ?? "";
                                            bool replacement = false;
                                            if (!String.IsNullOrEmpty(ipAddress))
                                            {
                                                if (augment)
                                                {
                                                    if (ControlList.Any(row => row.IPAddress == ipAddress))
                                                    {
                                                        ControlRow row = ControlList.First(row => row.IPAddress == ipAddress);
                                                        ControlList.Remove(row);
                                                        replacement = true;
                                                    }
                                                }
                                                bool deserialize = true;
                                                AddControlToList(true, Group, GroupPosition, Name, Nickname,
                                                    ipAddress, entryIPAddress, ref deserialize, false);
                                                if (replacement)
                                                    updatedEntriesCount++;
                                                else
                                                    addedEntriesCount++;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.AddToApplicationLog($"Error loading Controls from configuration file: {ex.Message}.{Environment.NewLine}");
                                    }
                                }
                            }
                            else if (configSection.Name == "CachedIPs")
                            {
                                // The CachedIPs section replaces the list as a whole, even in
                                // augment mode. Only IP child elements are taken, and their text
                                // is stored as-is without checking that it is an address.
                                _cachedIPs.Clear();
                                foreach (XmlNode node in configSection.ChildNodes)
                                {
                                    try
                                    {
                                        if (node.Name == "IP")
                                        {
                                            _cachedIPs.Add(node.InnerText);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.AddToApplicationLog($"Error loading cached IP addresses from configuration file: {ex.Message}.{Environment.NewLine}");
                                    }
                                }
                            }
                            else if (configSection.Name == "Options")
                            {
                                // Options are independent of each other. Any unrecognised element
                                // name falls through every branch and is ignored.
                                foreach (XmlNode node in configSection.ChildNodes)
                                {
                                    try
                                    {
                                        // Width and Height are parsed separately, each in its own
                                        // try block. If one fails to parse, the other is still
                                        // applied. The size is assigned only when it differs from
                                        // the current value.
                                        if (node.Name == "WindowSize")
                                        {
                                            string? sWidth = node.Attributes?["Width"]?.Value;
                                            string? sHeight = node.Attributes?["Height"]?.Value;
                                            if (!String.IsNullOrEmpty(sWidth))
                                            {
                                                try
                                                {
                                                    double width = Double.Parse(sWidth);
                                                    if (width != Width)
                                                        Width = width;
                                                }
                                                catch { }
                                            }
                                            if (!String.IsNullOrEmpty(sHeight))
                                            {
                                                try
                                                {
                                                    double height = Double.Parse(sHeight);
                                                    if (height != Height)
                                                        Height = height;
                                                }
                                                catch { }
                                            }
                                        }
                                        else if (node.Name == "ColorTheme")
                                        {
                                            // The theme is applied at once, so the window restyles
                                            // while loading.
                                            Dark = node.InnerText == "Dark";
                                            EstablishTheme();
                                        }
                                        else if (node.Name == "SPTempDir")
                                        {
                                            SPTempFolder = node.InnerText;
                                        }
                                        else if (node.Name == "LastAppFileFolder")
                                        {
                                            LastAppFileFolder = node.InnerText;
                                        }
                                        else if (node.Name == "LastSPFileFolder")
                                        {
                                            LastSPFileFolder = node.InnerText;
                                        }
                                        else if (node.Name == "ApplicationListRefreshSeconds")
                                        {
                                            // The value is accepted only if
                                            // ValidAppListRefreshSeconds approves it. Otherwise
                                            // the current refresh interval stays.
                                            if (Int32.TryParse(node.InnerText, out int appListRefreshSeconds))
                                            {
                                                if (ValidAppListRefreshSeconds(appListRefreshSeconds))
                                                    ApplistRefreshSeconds = appListRefreshSeconds;
                                            }
                                        }
                                        else if (node.Name == "RegisterProgFileSeconds")
                                        {
                                            if (Int32.TryParse(node.InnerText, out int progFileSeconds))
                                            {
                                                // Accepted only from 1 to
                                                // MAX_REGISTER_PROGFILE_SECONDS inclusive. For
                                                // example, 0 or a negative value keeps the current
                                                // setting.
                                                if (progFileSeconds >=1 && progFileSeconds <= MAX_REGISTER_PROGFILE_SECONDS)
                                                    RegisterProgFileSeconds = progFileSeconds;
                                            }
                                        }
                                        else if (node.Name == "DefaultSessionTimeoutMinutes")
                                        {
                                            // Timeouts are never rejected;
                                            // ClampSessionTimeoutMinutes limits them to its own
                                            // range instead.
                                            if (Int32.TryParse(node.InnerText, out int timeout))
                                                DefaultSessionTimeoutMinutes = ClampSessionTimeoutMinutes(timeout);
                                        }
                                        else if (node.Name == "AdministratorSessionTimeoutMinutes")
                                        {
                                            if (Int32.TryParse(node.InnerText, out int timeout))
                                                AdministratorSessionTimeoutMinutes = ClampSessionTimeoutMinutes(timeout);
                                        }
                                        else if (node.Name == "MaximumCachedIPs")
                                        {
                                            if (Int32.TryParse(node.InnerText, out int maxCachedIPs))
                                            {
                                                // Accepted only from 1 to 100. For example, 0 or 150
                                                // leaves _maximumCachedIPs unchanged. The writer
                                                // puts CachedIPs before Options, so IPs loaded from
                                                // the file are not trimmed to this new maximum here.
                                                // The later fill loop does use it, and
                                                // ManageCachedIPs trims the list on the next save.
                                                if (maxCachedIPs > 0 && maxCachedIPs <= 100)
                                                    _maximumCachedIPs = maxCachedIPs;
                                            }
                                        }
                                        else if (node.Name == "LocalizeTimestamps")
                                        {
                                            // Presence flags can only switch a setting on, through
                                            // the same toggle handler with a null sender. If the
                                            // element is absent, the current setting is left as it
                                            // is.
                                            if (!LocalizeTimestamps)
                                                ToggleLocalizeTimestamps(null, new RoutedEventArgs());  // turns on
                                        }
                                        else if (node.Name == "VerboseMessages")
                                        {
                                            if (!VerboseMessages)
                                                ToggleVerboseMessages(null, new RoutedEventArgs());  // turns on
                                        }
                                        else if (node.Name == "DontCacheLoginCredentials")
                                        {
                                            // This flag is inverted: its presence switches
                                            // credential caching off when it is currently on.
                                            if (CacheLoginCredentials)  // default is true
                                                ToggleCacheLoginCredentials(null, new RoutedEventArgs());  // turns off
                                        }
                                        // ConcurrentModuleUpdates is on by default
                                        else if (node.Name == "ConcurrentModuleUpdates")  // default ConcurrentUpdates is true
                                        {
                                            bool value;
                                            // Boolean.TryParse accepts "True"/"False" in any
                                            // letter case. Any other text turns the option back
                                            // on.
                                            if (Boolean.TryParse(node.InnerText, out value)){
                                                ConcurrentModuleUpdates = value;
                                            }
                                            else
                                            {
                                                ConcurrentModuleUpdates = true;
                                            }
                                        }
                                        else if (node.Name == "ConcurrentRtnUpdates")  // default ConcurrentRtnUpdates is true
                                        {
                                            bool value;
                                            if (Boolean.TryParse(node.InnerText, out value))
                                            {
                                                ConcurrentRtnUpdates = value;
                                            }
                                            else
                                            {
                                                ConcurrentRtnUpdates = true;
                                            }
                                        }
                                        else if (node.Name == "ScanNetwork")
                                        {
                                            if (!ScanningNetwork)
                                                ToggleNetworkScanning(null, new RoutedEventArgs()); // turns on
                                        }
                                        else if (node.Name == "MulticastEndpointString")
                                        {
                                            // Any text other than the literal "INADDR_ANY" is
                                            // stored as the endpoint exactly as written, with no
                                            // parsing.
                                            if (node.InnerText == "INADDR_ANY")
                                                MulticastEndpointString = AdapterSelector.INADDR_ANY;
                                            else
                                                MulticastEndpointString = node.InnerText;
                                        }
                                        else if (node.Name == "PdfHelpStringLaunchSuffix")
                                        {
                                            // Loaded straight into the text box, which is also
                                            // where WriteConfigurationToFile reads it from.
                                            PdfHelpStringLaunchSuffix.Text = node.InnerText;
                                        }
                                        else if (node.Name == "HelpFileViewer")
                                        {
                                            if (!String.IsNullOrEmpty(node.InnerText))
                                            {
                                                // The viewer is accepted if it equals
                                                // SYSTEM_PDF_VIEWER or the file exists at load time.
                                                // Otherwise a message is shown and the previous
                                                // HelpFileViewerPath stays.
                                                if (node.InnerText.Equals(SYSTEM_PDF_VIEWER) || File.Exists(node.InnerText))
                                                    HelpFileViewerPath = node.InnerText;
                                                else
                                                    AddTabWindowMessage($"Unable to find HelpFileViewer \"{node.InnerText}\"." +
                                                        $"{Environment.NewLine}",
                                                        DisplayMessageType.Append, TargetWindow.ControlTabOnly, TextColorType.Default);
                                            }
                                        }
                                        else if (node.Name == "HideGridColumns")
                                        {
                                            // check/hide options
                                            foreach (XmlNode hideColumnNode in node.ChildNodes)
                                                ReadHideColumn(hideColumnNode);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Utility.AddToApplicationLog($"Error loading Options from configuration file: {ex.Message}.{Environment.NewLine}");
                                    }
                                }
                            }
                        }
                        // After all sections, IP addresses of the loaded controls top up
                        // _cachedIPs until _maximumCachedIPs is reached, skipping duplicates.
                        // Example: with a maximum of 5 and 3 cached entries, four new control IPs
                        // add only the first two in list order. ToList iterates over a snapshot of
                        // ControlList.
                        foreach (ControlRow row in ControlList.ToList<ControlRow>())
                        {
                            if (_cachedIPs.Count < _maximumCachedIPs
                                && !_cachedIPs.Contains(row.IPAddress))
                            {
                                _cachedIPs.Add(row.IPAddress);
                            }
                        }
                        if (_cachedIPs.Count > 0)
                        {
                            // ItemsSource receives a new array copy, so later changes to
                            // _cachedIPs do not show in the list box until it is set again.
                            IPAddressListBox.ItemsSource = null;
                            IPAddressListBox.ItemsSource = _cachedIPs.ToArray();
                            // The first cached IP fills the text box only when it is empty, so
                            // text the user has typed is kept.
                            if (String.IsNullOrEmpty(IPAddressTextBox.Text))
                                IPAddressTextBox.Text = _cachedIPs[0].ToString();
                        }

                        // Example: 3 added and 2 updated gives "Loaded 3 control entries from
                        // name.xml; Updated 2 entries.". With no updates the message ends right
                        // after the file name with ".".
                        string exitMessage = $"Loaded {addedEntriesCount} control entries from {Path.GetFileName(filePath)}" +
                            $"{(updatedEntriesCount > 0 ? $"; Updated {updatedEntriesCount} entries.{Environment.NewLine}" : $".{Environment.NewLine}")}";
                        AddTabWindowMessage(exitMessage, DisplayMessageType.Replace, TargetWindow.ControlTabOnly, TextColorType.Default);
                        UpdateHelpViewerMenuItem();
                        RefreshControlsGrid();
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the schema file is absent, the XML is not well formed, or any
                    // step outside the per-entry try blocks throws. Settings applied before the
                    // exception stay in effect.
                    AddTabWindowMessage($"Failed to load \"{filePath}\": {ex.Message}{Environment.NewLine}", DisplayMessageType.Replace, TargetWindow.ControlTabOnly, TextColorType.Error);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Turns one Column element into a hide action. A missing Grid or Name attribute becomes an
        /// empty string, and an empty or unknown grid is only logged. For Controls, Applications
        /// and GUI the column is hidden; nothing here shows a column.
        /// </summary>
        private void ReadHideColumn(XmlNode xmlColumn)
        {
            string? grid = xmlColumn.Attributes?["Grid"]?.Value as string;
            string? column = xmlColumn.Attributes?["Name"]?.Value as string;
            if (String.IsNullOrEmpty(grid))
                grid = "";
            if (String.IsNullOrEmpty(column))
                column = "";
            switch (grid)
            {
                case "Controls":
                    ChangeColumnVisibility(column, TAB.Controls, Visibility.Hide);
                    break;
                case "Applications":
                    ChangeColumnVisibility(column, TAB.Applications, Visibility.Hide);
                    break;
                case "GUI":
                    ChangeColumnVisibility(column, TAB.GUI, Visibility.Hide);
                    break;
                case "FILE_COLLECTOR":
                    // The first FILE_COLLECTOR entry switches from the default set to an explicit
                    // list and empties that list. After that, entries are only appended, skipping
                    // duplicates and the "<SHOW ALL COLUMNS>" entry.
                    if (BelroVia.Views.ConfigureFileCollection.DefaultFileCollectorHiddenColumns)
                    {
                        BelroVia.Views.ConfigureFileCollection.DefaultFileCollectorHiddenColumns = false;
                        BelroVia.Views.ConfigureFileCollection.FileCollectorHiddenColumns.Clear();
                    }
                    if (!column.Equals("<SHOW ALL COLUMNS>") &&
                        !BelroVia.Views.ConfigureFileCollection.FileCollectorHiddenColumns.Contains(column))
                    {
                        BelroVia.Views.ConfigureFileCollection.FileCollectorHiddenColumns.Add(column);
                    }
                    break;
                default:
                    Utility.AddToApplicationLog($"Unexpected grid name in configuration hide columns: \"{grid}\".{Environment.NewLine}");
                    break;
            }
        }
        /// <summary>
        /// Closing the window goes through OnClosing, which saves the configuration and releases
        /// connections.
        /// </summary>
        public void ExitCommand(object? sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Stops the multicast listener first, then saves to DefaultConfigurationFile before any
        /// interface is disconnected. Next, both interface lists are disconnected with false and
        /// cleared, info windows are closed and timers are disposed, before the base handler runs.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            _multicastListener?.Stop();
            SaveConfigurationFile(DefaultConfigurationFile);
            RtnControlInterfaces.ForEach(ci => ci.Disconnect(false));
            RtnControlInterfaces.Clear();
            LocalControlInterfaces.ForEach(ci => ci.Disconnect(false));
            LocalControlInterfaces.Clear();
            ControlInfoWindow.CloseInstances();
            _updateControlList?.Dispose();
            _dragDropIndicationTimeout?.Dispose();
            _checkUpdateTransferredFiles.Dispose();
            _moduleExplorerButtonFlashTimer?.Dispose();
            base.OnClosing(e);
        }
        /// <summary>
        /// Example: item "control" with controlName "Alpha" gives "Disconnected from control
        /// Alpha.". With an empty or null controlName it gives "Disconnected from control.".
        /// </summary>
        private static string DisconnectedControlMessage(string item, string controlName)
        {
            return $"Disconnected from {item}{(String.IsNullOrEmpty(controlName) ?
                "" : " " + controlName)}.{Environment.NewLine}";
        }
        /// <summary>
        /// Resets the window after a control connection ends. With interactive set, the message
        /// goes to the control tab, in error colour unless reboot is also set. Otherwise it goes
        /// only to the application log. Connection state, archive steps, application lists, grids,
        /// tabs and local interfaces are all cleared.
        /// </summary>
        public void Disconnect(bool interactive = true, bool reboot = false)
        {
            TextColorType color = interactive && !reboot ? TextColorType.Error : TextColorType.Default;
            if (interactive)
                AddTabWindowMessage(DisconnectedControlMessage("control", ApplicationsTabNameDisplay(": ")), DisplayMessageType.Append, TargetWindow.ControlTabOnly, color);
            else
                Utility.AddToApplicationLog(DisconnectedControlMessage("control", ApplicationsTabNameDisplay(": ")));
            HideFileTransferComponents();
            HideSessionTimeoutSeconds();
            // Rtn interfaces are disconnected only when this is not a reboot and _rtnConnected is
            // set.
            if (!reboot && _rtnConnected)
                DisconnectRtnControlInterfaces();
            _connectedToControl = false;
            _currentArchiveType = ArchiveType.None;
            _currentArchiveStep = ArchiveFileSteps.None;
            ApplicationList.Clear();
            ApplicationsGrid.ItemsSource = null;
            SessionTimeoutLabel.IsVisible = false;
            SessionTimeoutSeconds.IsVisible = false;
            GuiApplicationList.Clear();
            GuiApplicationsGrid.ItemsSource = null;
            GuiApplicationsGrid.IsVisible = false;
            GuiSessionTimeoutLabel.IsVisible = false;
            GuiSessionTimeoutSeconds.IsVisible = false;
            ApplicationsTab.IsEnabled = false;
            ApplicationsTab.Header = "";
            // The tab is disabled, and its grey shade depends on whether the dark theme is active.
            ApplicationsTab.Foreground = Dark ? Brushes.Gray : Brushes.DarkGray;
            ApplicationMessages.Clear();
            GuiApplicationTabMessages.Clear();
            GuiApplicationsTab.Header = "";
            GuiApplicationsTab.Foreground = Dark ? Brushes.Gray : Brushes.DarkGray;
            // Each local interface is disconnected with interactive && !reboot before the list is
            // cleared. So interfaces only get true for a disconnect that is interactive and not a
            // reboot.
            LocalControlInterfaces.ForEach(ci => ci.Disconnect(interactive && !reboot));
            LocalControlInterfaces.Clear();
            _controlGroupRows.Clear();
            _cachedControlMessages.Clear();
            ClearApplicationWarning();
            UpdateConnectButtons();
            UpdateConnectedVisibilityAndEnablement(false);
            ModuleExplorerButton.IsVisible = false;
            // Selects the first tab, since the applications tab has just been disabled.
            Tabs.SelectedIndex = 0;
        }

        /// <summary>
        /// Only the first local control interface causes a full window disconnect, and the work is
        /// handed to DoInvoke. Returns true in that case. Returns false for any other interface or
        /// when Instance is null.
        /// </summary>
        public static bool DoDisconnect(ControlInterface ci, bool interactive, bool reboot = false)
        {
            if (Instance != null && ci == Instance.FirstLocalControlInterface)
            {
                DoInvoke(() => Instance.Disconnect(interactive, reboot));
                return true;
            }
            return false;
        }
        /// <summary>
        /// A static entry point that does nothing when Instance is null.
        /// </summary>
        public static void DisconnectAnyRtns()
        {
            DoInvoke(() =>
            {
                Instance?.DisconnectRtnControlInterfaces();
            });
        }

        /// <summary>
        /// Hides the label and value pairs on both the applications tab and the GUI tab.
        /// </summary>
        private void HideSessionTimeoutSeconds()
        {
            SessionTimeoutLabel.IsVisible = false;
            SessionTimeoutSeconds.IsVisible = false;
            GuiSessionTimeoutLabel.IsVisible = false;
            GuiSessionTimeoutSeconds.IsVisible = false;
        }

        /// <summary>
        /// The countdown is shown only while remainingSeconds is at most
        /// MAX_REGISTER_PROGFILE_SECONDS; above that, it is hidden. The "00" format pads to two
        /// digits, for example 7 becomes "07", and longer values such as 120 print in full. At 10
        /// seconds or fewer the colours switch to white on red; above that, the theme brushes are
        /// used.
        /// </summary>
        private void DoDisplaySessionTimeoutSeconds(int remainingSeconds)
        {
            if (remainingSeconds <= MAX_REGISTER_PROGFILE_SECONDS)
            {
                SessionTimeoutLabel.IsVisible = true;
                SessionTimeoutSeconds.IsVisible = true;
                SessionTimeoutSeconds.Text = remainingSeconds.ToString("00");
                GuiSessionTimeoutLabel.IsVisible = true;
                GuiSessionTimeoutSeconds.IsVisible = true;
                GuiSessionTimeoutSeconds.Text = remainingSeconds.ToString("00");

                if (remainingSeconds <= 10)
                {
                    SessionTimeoutSeconds.FontWeight = FontWeight.Bold;
                    SessionTimeoutLabel.Foreground = Brushes.White;
                    SessionTimeoutSeconds.Foreground = Brushes.White;
                    SessionTimeoutLabel.Background = Brushes.Black;
                    SessionTimeoutSeconds.Background = Brushes.Red;

                    GuiSessionTimeoutSeconds.FontWeight = FontWeight.Bold;
                    GuiSessionTimeoutLabel.Foreground = Brushes.White;
                    GuiSessionTimeoutSeconds.Foreground = Brushes.White;
                    GuiSessionTimeoutLabel.Background = Brushes.Black;
                    GuiSessionTimeoutSeconds.Background = Brushes.Red;
                }
                else
                {
                    SessionTimeoutLabel.Foreground = ForegroundBrush;
                    SessionTimeoutSeconds.Foreground = ForegroundBrush;
                    SessionTimeoutLabel.Background = BackgroundBrush;
                    SessionTimeoutSeconds.Background = BackgroundBrush;

                    GuiSessionTimeoutLabel.Foreground = ForegroundBrush;
                    GuiSessionTimeoutSeconds.Foreground = ForegroundBrush;
                    GuiSessionTimeoutLabel.Background = BackgroundBrush;
                    GuiSessionTimeoutSeconds.Background = BackgroundBrush;
                }
            }
            else
            {
                HideSessionTimeoutSeconds();
            }
        }
        /// <summary>
        /// A static wrapper that hands the update to DoInvoke. It does nothing when Instance is
        /// null.
        /// </summary>
        public static void DisplaySessionTimeoutSeconds(int seconds)
        {
            DoInvoke (() =>
            {
                Instance?.DoDisplaySessionTimeoutSeconds(seconds);
            });
        }
        private static string GUI_APPLICATIONS_HDR { get { return GUI_APPLICATIONS; } }
    }
}
