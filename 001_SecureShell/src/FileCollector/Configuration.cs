/*
 * Loads the service's settings from an already parsed XML document into static state, and manages
 * disk space for collected datalog files. LoadConfiguration finds the FileCollectionConfiguration
 * element and copies attribute values into DefaultConfiguration. It also builds one Courier per
 * Control element into the shared Couriers list. ManageDatalogDiskspace runs after each collection
 * pass: it checks free space on the drive holding the collector's data folder and asks couriers to
 * purge old datalog files, widening the batch on each check that still finds too little space. All
 * of this state is static, so the configuration must be loaded before purging has any couriers to
 * work with.
 */
using System.Xml;

namespace FileCollector
{
    internal class Configuration
    {
        #region Data members
        /// <summary>
        /// Filled by LoadConfiguration in document order; nothing in this class clears it, so a
        /// second load appends further couriers to those already present.
        /// </summary>
        public static List<Courier> Couriers = new();
        /// <summary>
        /// Set at the start of each load, before any parsing, so it holds the caller even when the
        /// load then fails.
        /// </summary>
        public static FileCollectorService? ParentApplication = null;
        #endregion

        /// <summary>
        /// Returns true only when a configuration element is found and every child is either a
        /// known element or an XML comment. Settings are applied as they are read, so a false
        /// result can still leave earlier elements' values in DefaultConfiguration and earlier
        /// couriers in Couriers.
        /// </summary>
        public static bool LoadConfiguration(XmlDocument xmlDocument, FileCollectorService parentApplication)
        {
            try
            {
                ParentApplication = parentApplication;

                // Look for the configuration element
                XmlNode? configurationNode = null;
                // Only top-level children are searched; if several carry this name, the last one
                // is used.
                foreach (XmlNode node in xmlDocument.ChildNodes)
                {
                    if (node.Name == "FileCollectionConfiguration")
                    {
                        configurationNode = node;
                    }
                }

                if (configurationNode == null)
                {
                    FileCollectorService.LogEvent("Could not find a valid configuration");
                    return false;
                }

                // Parse it for configuration elements
                foreach (XmlNode collectionNode in configurationNode.ChildNodes)
                {
                    string nodeName = collectionNode.Name;
                    switch (nodeName)
                    {
                        // Each attribute is optional: a missing one leaves the earlier
                        // DefaultConfiguration value untouched, and the same pattern holds in
                        // every case below.
                        case "DefaultCollectors":
                            if (collectionNode.HasAttribute("CollectDatalogFiles"))
                            {
                                DefaultConfiguration.CollectDatalogFiles = collectionNode.BooleanAttributeValue("CollectDatalogFiles");
                            }
                            if (collectionNode.HasAttribute("CollectApplicationFiles"))
                            {
                                DefaultConfiguration.CollectApplicationFiles = collectionNode.BooleanAttributeValue("CollectApplicationFiles");
                            }
                            if (collectionNode.HasAttribute("CollectSystemLogFiles"))
                            {
                                DefaultConfiguration.CollectSystemLogFiles = collectionNode.BooleanAttributeValue("CollectSystemLogFiles");
                            }
                            if (collectionNode.HasAttribute("CollectSettingsFiles"))
                            {
                                DefaultConfiguration.CollectSettingsFiles = collectionNode.BooleanAttributeValue("CollectSettingsFiles");
                            }
                            break;
                        case "DefaultCredentials":
                            if (collectionNode.HasAttribute("AccountName"))
                            {
                                // A null attribute value is stored as an empty string, so these
                                // string assignments never store null.
                                DefaultConfiguration.AccountName = collectionNode.AttributeValue("AccountName") ?? "";
                            }
                            if (collectionNode.HasAttribute("AccountPasswordEncrypted"))
                            {
                                DefaultConfiguration.AccountPasswordEncrypted = collectionNode.AttributeValue("AccountPasswordEncrypted") ?? "";
                            }
                            break;
                        case "DefaultSourceFolders":
                            if (collectionNode.HasAttribute("ApplicationFolder"))
                            {
                                DefaultConfiguration.ApplicationFolder = collectionNode.AttributeValue("ApplicationFolder") ?? "";
                            }
                            if (collectionNode.HasAttribute("ApplicationDataFolder"))
                            {
                                DefaultConfiguration.ApplicationDataFolder = collectionNode.AttributeValue("ApplicationDataFolder") ?? "";
                            }
                            if (collectionNode.HasAttribute("NvDatalogFolder"))
                            {
                                DefaultConfiguration.NvDatalogFolder = collectionNode.AttributeValue("NvDatalogFolder") ?? "";
                            }
                            if (collectionNode.HasAttribute("RamDatalogFolder"))
                            {
                                DefaultConfiguration.RamDatalogFolder = collectionNode.AttributeValue("RamDatalogFolder") ?? "";
                            }
                            if (collectionNode.HasAttribute("SystemLogsFolder"))
                            {
                                DefaultConfiguration.SystemLogsFolder = collectionNode.AttributeValue("SystemLogsFolder") ?? "";
                            }
                            break;
                        case "DefaultOptions":
                            if (collectionNode.HasAttribute("UpdateIntervalSeconds"))
                            {
                                DefaultConfiguration.UpdateIntervalSeconds = collectionNode.IntegerAttributeValue("UpdateIntervalSeconds");
                            }
                            if (collectionNode.HasAttribute("MinSystemInfoCreationMinutes"))
                            {
                                DefaultConfiguration.MinSystemInfoCreationMinutes = collectionNode.IntegerAttributeValue("MinSystemInfoCreationMinutes");
                            }
                            if (collectionNode.HasAttribute("DatalogDeleteFiles"))
                            {
                                DefaultConfiguration.DatalogDeleteFiles = collectionNode.BooleanAttributeValue("DatalogDeleteFiles");
                            }
                            if (collectionNode.HasAttribute("DatalogGroupInDestPath"))
                            {
                                DefaultConfiguration.DatalogGroupInDestPath = collectionNode.BooleanAttributeValue("DatalogGroupInDestPath");
                            }
                            if (collectionNode.HasAttribute("DatalogDateInDestPath"))
                            {
                                DefaultConfiguration.DatalogDateInDestPath = collectionNode.BooleanAttributeValue("DatalogDateInDestPath");
                            }
                            if (collectionNode.HasAttribute("ControlTimeIsUTC"))
                            {
                                DefaultConfiguration.ControlTimeIsUTC = collectionNode.BooleanAttributeValue("ControlTimeIsUTC");
                            }
                            if (collectionNode.HasAttribute("LogFilenamesNotLocalized"))
                            {
                                DefaultConfiguration.LogFilenamesNotLocalized = collectionNode.BooleanAttributeValue("LogFilenamesNotLocalized");
                            }
                            if (collectionNode.HasAttribute("NotifyControlUponCollection"))
                            {
                                DefaultConfiguration.NotifyControlUponCollection = collectionNode.BooleanAttributeValue("NotifyControlUponCollection");
                            }
                            break;
                        case "DatalogPurgeOptions":
                            if (collectionNode.HasAttribute("PurgeFilePattern"))
                            {
                                DefaultConfiguration.PurgeFilePattern = collectionNode.AttributeValue("PurgeFilePattern") ?? "";
                            }
                            if (collectionNode.HasAttribute("MinGBFreeForAutoPurging"))
                            {
                                DefaultConfiguration.MinGBFreeForAutoPurging = collectionNode.IntegerAttributeValue("MinGBFreeForAutoPurging");
                            }
                            if (collectionNode.HasAttribute("PurgeFileMinDays"))
                            {
                                DefaultConfiguration.PurgeFileMinDays = collectionNode.IntegerAttributeValue("PurgeFileMinDays");
                            }
                            if (collectionNode.HasAttribute("PurgeMaxBatchSize"))
                            {
                                DefaultConfiguration.PurgeMaxBatchSize = collectionNode.IntegerAttributeValue("PurgeMaxBatchSize");
                            }
                            break;
                        case "SettingsCollectionTime":
                            try
                            {
                                // The element's text is parsed as a time of day: "02:30" gives 2.5
                                // hours and is kept, while "1.00:00" (one day) or a negative span
                                // fails the range test and the previous value stays.
                                TimeSpan time = TimeSpan.Parse(collectionNode.InnerText);
                                if (time.TotalSeconds >= 0 && time < TimeSpan.FromHours(24))
                                {
                                    DefaultConfiguration.SettingsCollectionTime = time;
                                }
                            }
                            catch
                            {
                                // Ignore this element if it contains an invalid value
                            }
                            break;
                        // Child nodes other than Control elements, including comments, are passed
                        // over without error here.
                        case "Controls":
                            foreach (XmlNode controlNode in collectionNode.ChildNodes)
                            {
                                if (controlNode.Name == "Control")
                                {
                                    AddNewControl(controlNode);
                                }
                            }
                            break;
                        default:
                            // XML comments are allowed between sections; any other unknown node
                            // ends the load with false at once, leaving later sections unread.
                            bool bSomethingOtherThanAcomment = (collectionNode.NodeType != XmlNodeType.Comment);
                            if (bSomethingOtherThanAcomment)
                            {
                                FileCollectorService.LogEvent($"Unexpected element in configuration: " + collectionNode.Name);
                                return false;
                            }
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception while reading values or constructing a Courier lands here; it goes
                // to the log file and, when a service instance is registered, to the system event
                // log.
                FileCollectorService.LogSystemEvent($"Error loading configuration: " + ex.Message,
                                                                         FileCollectorService.MyEventLogEntryType.Error,
                                                                         FileCollectorService.MyEventLogCategory.Exception);
                return false;
            }

            return true;  // No configuration problems found
        }


        #region Private Members

        /// <summary>
        /// Wraps the Control element in a new Courier and appends it, keeping the document's order
        /// of controls.
        /// </summary>
        private static void AddNewControl(XmlNode controlNode)
        {
            if (controlNode != null)
            {
                Couriers.Add(new Courier(controlNode));
            }
        }
        #region Datalog disk space purging

        /// <summary>
        /// Returns true when free space on the collector's drive is under MinGBFreeForAutoPurging;
        /// a setting of 0 or less turns the check off. displayDiskSpaceEvent becomes true only when
        /// space is also under 2 GB and differs from the last reading that raised the flag, so the
        /// same reading is not reported twice in a row.
        /// </summary>
        private static bool PurgeRequired(ref bool displayDiskSpaceEvent)
        {
            if (DefaultConfiguration.MinGBFreeForAutoPurging > 0)
            {
                // Only cleared when the check is enabled; with purging off, the caller's value is
                // left as passed in.
                displayDiskSpaceEvent = false;

                // Convert minimum free value from GB to bytes
                ulong MIN_FREE_SPACE = (ulong)DefaultConfiguration.MinGBFreeForAutoPurging *  (ulong)(1024 * 1024 * 1024);

                // Get the free space remaining on the drive holding the collected files
                UInt64 freeSpaceBytes = 0;
                // Any ready drive whose root starts the collection folder's path is matched. The
                // last match (the innermost mount) wins, and if none match, free space stays 0,
                // which always counts as below the minimum.
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if (drive.IsReady && FileCollectorService.PROGRAMDATA_FILECOLLECTOR.StartsWith(drive.Name, StringComparison.Ordinal))
                    {
                        freeSpaceBytes = (UInt64)drive.TotalFreeSpace;
                    }
                }

                // Purging is required while the space left is below the allowed minimum amount
                if (freeSpaceBytes < MIN_FREE_SPACE)
                {
                    const ulong TWO_GB = (ulong)2 * (ulong)1024 * (ulong)1024 * (ulong)1024;
                    // _previousFreeSpace starts at 1, so the first reading under 2 GB raises the
                    // flag unless it is exactly 1 byte; after that the flag rises again only when
                    // the byte count changes.
                    if ((freeSpaceBytes < TWO_GB) && (freeSpaceBytes != _previousFreeSpace))
                    {
                        displayDiskSpaceEvent = true;
                        _previousFreeSpace = freeSpaceBytes;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false when no purge was needed and true when a purge round ran. Each round
        /// purges up to _numToPurge files per call, then re-checks. While space is still short the
        /// batch grows by one per call up to PurgeMaxBatchSize: with a maximum of 3, successive
        /// short checks purge 1, 2, 3, 3 files. A check that finds enough space resets the batch to
        /// 1.
        /// </summary>
        public static bool ManageDatalogDiskspace()
        {
            bool displayDiskSpaceEvent = false;
            if (PurgeRequired(ref displayDiskSpaceEvent) == false)
            {
                return false;  // No purging required
            }

            // Purge older datalog file(s) a few files at a time from each control until the min space is free
            Couriers.ForEach(c =>
            {
                // The static purge is called once for each entry in Couriers.
                Courier.PurgeDatalogFiles(count: _numToPurge,
                                          DefaultConfiguration.PurgeFilePattern,
                                          DefaultConfiguration.PurgeFileMinDays);
            });

            // If needed, increase the number to purge for the next check
            bool displayDiskSpaceEventAfterPurge = false;
            // This second check runs after purging, so the batch size reflects whether this round
            // freed enough space.
            if (PurgeRequired(ref displayDiskSpaceEventAfterPurge))
            {
                _numToPurge = Math.Min(_numToPurge + 1, DefaultConfiguration.PurgeMaxBatchSize);

                if (displayDiskSpaceEvent || displayDiskSpaceEventAfterPurge) // Path is so  short, event will not be written to a separate log file so don't need multiple writes
                {
                    FileCollectorService.LogSystemEvent($"Low disk space for datalog files!",
                                                        FileCollectorService.MyEventLogEntryType.Warning,
                                                        FileCollectorService.MyEventLogCategory.Warning);
                }
            }
            else
            {
                _numToPurge = 1;  // Reset for next check
            }
            return true;
        }

        /// <summary>
        /// Last free-space reading that raised the low-space flag.
        /// </summary>
        private static ulong _previousFreeSpace = 1;
        /// <summary>
        /// Files to purge per call in the next round; starts at 1 and grows only up to
        /// PurgeMaxBatchSize.
        /// </summary>
        private static int _numToPurge = 1;
        #endregion Datalog disk space purging
        #endregion private members
    }

}
