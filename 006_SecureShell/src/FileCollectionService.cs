/*
 * Builds an XML configuration for a Windows file collection service, installs it under the common
 * application data folder, and starts or stops that service. Building is a three-step sequence
 * held in static state: StartConfigurationFile opens a writer on a temporary file and writes the
 * defaults, AddControl appends one Control element per call, and FinishConfigurationFile closes
 * the document and copies it into place. The default folders kept by the first step let AddControl
 * leave out folder attributes that match them. Results go back to native callers as int or bool
 * flags, with text passed through IntPtr buffers.
 */
using System;
using System.Net.Sockets;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Chilkat;
using System.Diagnostics;
using System.Xml;
using System.Net.NetworkInformation;
using System.Management;
using System.ServiceProcess;

namespace SecureShell
{
    public static class FileCollectionService
    {
        /// <summary>
        /// Temporary file being written between StartConfigurationFile and FinishConfigurationFile;
        /// an empty value means no build is in progress.
        /// </summary>
        static string CurrentXmlFile = "";
        /// <summary>
        /// Writer left open by StartConfigurationFile with the root and Controls elements still
        /// unclosed, so AddControl can append to it; null means no build is in progress.
        /// </summary>
        static XmlTextWriter CurrentXmlWriter = null;
        /// <summary>
        /// The four default folders are recorded by StartConfigurationFile and compared by
        /// AddControl, so they only hold meaningful values during a build.
        /// </summary>
        static string DefaultApplicationFolder = "";
        static string DefaultNvDatalogFolder = "";
        static string DefaultContinuousDatalogFolder = "";
        static string DefaultSystemLogsFolder = "";
        /// <summary>
        /// Text collected during a build; it is cleared at its start and reported by
        /// FinishConfigurationFile.
        /// </summary>
        static string Messages = "";

        /// <summary>
        /// Int flags used as return values for the exported build methods, in place of bool.
        /// </summary>
        const int TRUE = 1;
        const int FALSE = 0;

        /// <summary>
        /// Maps any nonzero value to "true", not just TRUE; for example, 2 gives "true" and 0 gives
        /// "false".
        /// </summary>
        static string BooleanString(int val)
        {
            return (val!= FALSE)? "true" : "false";
        }

        /// <summary>
        /// Wraps the value in double quotes, so null becomes two quote characters with nothing
        /// between them.
        /// </summary>
        static string Q(this string value)
        {
            return "\"" + (value ?? string.Empty) + "\"";
        }

        /// <summary>
        /// Under CommonApplicationData, usually C:\ProgramData, so the file is
        /// C:\ProgramData\Obtanix\FileCollectionService\FileCollectorConfiguration.xml for every
        /// user.
        /// </summary>
        static string ConfigurationFolder { get { return System.IO.Path.Combine( System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Obtanix\FileCollectionService" ); } }
        /// <summary>
        /// Fixed file name inside ConfigurationFolder; FinishConfigurationFile writes here and
        /// keeps the previous copy beside it with a ".bak" suffix.
        /// </summary>
        static string ConfigurationFilepath { get { return System.IO.Path.Combine(ConfigurationFolder, "FileCollectorConfiguration.xml"); } }

        /// <summary>
        /// Name that every ServiceController and net command here uses to find the service.
        /// </summary>
        static string ServiceName { get { return "Obtanix File Collection Service"; } }

        /// <summary>
        /// Passes the configuration path to Utility.CopyStringToUnmanagedAscii with the caller's
        /// pointer before checking the file, so the path is handed over even when the file is
        /// absent.
        /// </summary>
        public static bool FileCollectionServiceFileExists( IntPtr pRequiredPath )
        {
            Utility.CopyStringToUnmanagedAscii(pRequiredPath, ConfigurationFilepath );
            return System.IO.File.Exists(ConfigurationFilepath);
        }


        /// <summary>
        /// Counts StartPending as running as well as Running, so a service that is still starting
        /// reports true.
        /// </summary>
        public static bool FileCollectionServiceRunning()
        {
            // Reading Status throws when the service cannot be queried, for example when it is not
            // installed; that case is traced and reported as not running.
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    return (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EstablishServiceStartRequested exception: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs the Windows "net" command with the "runas" verb, which asks for elevation, and
        /// blocks until the command exits; the name is quoted because it contains spaces.
        /// </summary>
        private static void NetService(string verb, string name)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "net",
                Arguments = verb + " \"" + name + "\"",
                Verb = "runas"
            };
            var process = new Process
            {
                StartInfo = psi
            };
            process.Start();
            process.WaitForExit();
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role;
        /// without elevation under UAC this is false, and callers then fall back to NetService.
        /// </summary>
        public static bool IsAdministrator
        {
            get
            {
                return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }


        /// <summary>
        /// Chooses an action from the current service state and the command. Start applies from
        /// Stopped, StopPending, PausePending or Paused, and Stop applies from StartPending,
        /// Running or ContinuePending. Administrators call ServiceController directly, and other
        /// users go through an elevated net command; both return true once issued, without waiting
        /// for the new state.
        /// </summary>
        private static bool CommandFileCollectionService( ServiceCommand command, ref string errorMessage)
        {
            // Cleared first so that success and the unknown-state case both leave an empty
            // message.
            errorMessage = "";

            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {

                    if ((sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.StopPending || sc.Status == ServiceControllerStatus.PausePending || sc.Status == ServiceControllerStatus.Paused) && (command == ServiceCommand.Start))
                    {
                        if (IsAdministrator)
                        {
                            sc.Start();
                        }
                        else
                        {
                            NetService("start", ServiceName);
                        }
                        return true;
                    }
                    else if ((sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.ContinuePending) && (command == ServiceCommand.Stop))
                    {
                        if (IsAdministrator)
                        {
                            sc.Stop();
                        }
                        else
                        {
                            NetService("stop", ServiceName);
                        }
                        return true;
                    }
                    else if (sc.Status == ServiceControllerStatus.ContinuePending || sc.Status == ServiceControllerStatus.PausePending || sc.Status == ServiceControllerStatus.StartPending || sc.Status == ServiceControllerStatus.StopPending)
                    {
                    }
                    else if (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
                    {
                    }
                    else
                    {
                        // Any status outside the listed values returns false with an empty
                        // message.
                        return false;
                    }

                    errorMessage = string.Format("The {0} is in the wrong state ({1}) for a {2} command.", ServiceName, sc.Status, command);
                    return false;
                }

            }
            catch (Exception ex)
            {
                string commandName = (command == ServiceCommand.Start) ? "starting" : "stopping";
                errorMessage = "Error " + commandName + " \"" + ServiceName + "\": " + ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns whether the start command was issued; the failure text, empty on success, is
        /// passed to Utility.CopyStringToUnmanagedAscii with pFailureMessage either way.
        /// </summary>
        public static bool StartFileCollectionService(IntPtr pFailureMessage)
        {
            string strFailureMessage = "";
            bool bSuccess = CommandFileCollectionService(ServiceCommand.Start, ref strFailureMessage);
            Utility.CopyStringToUnmanagedAscii(pFailureMessage, strFailureMessage);
            return bSuccess;
        }


        /// <summary>
        /// Mirror of StartFileCollectionService for the stop command.
        /// </summary>
        public static bool StopFileCollectionService(IntPtr pFailureMessage)
        {
            string strFailureMessage = "";
            bool bSuccess = CommandFileCollectionService(ServiceCommand.Stop, ref strFailureMessage);
            Utility.CopyStringToUnmanagedAscii(pFailureMessage, strFailureMessage);
            return bSuccess;
        }


        /// <summary>
        /// Begins a build and must come before AddControl and FinishConfigurationFile. Int flags
        /// are written as "true" or "false" through BooleanString, and numeric options are written
        /// as decimal text. On success it returns TRUE with the root and Controls elements left
        /// open, and pMessage is untouched.
        /// </summary>
        public static int StartConfigurationFile(
            int collectDatalogFiles,
            int collectSystemLogFiles,
            int collectApplicationFiles,
            int datalogDeleteFiles, // Any successfully collected datalog files will be deleted
            int datalogGroupInDestPath, // "Group Files In Destination Path" determines whether each datalog control is assigned its own destination path or they are all pooled
            int datalogDateInDestPath, // "Date In Destination Path" determines whether a collect creates a date folder in the date directory and puts the files from that collect in it.
            int vxWorksControlTimeIsUTC,
            int datalogFilenamesNotLocalized,
            int notifyControlUponCollection,
            int datalogUpdateInterval, //Interval (in seconds)
            int minSystemInfoCreationMinutes,
            int datalogMinGBFreeForAutoPurging,
            int datalogPurgeFileMinDays,
            int datalogPurgeMaxBatchSize,
            string defaultAccountName,
            string defaultAccountPasswordEncrypted,
            string defaultApplicationFolder,
            string defaultNvDatalogFolder,
            string defaultContinuousDatalogFolder,
            string defaultSystemLogsFolder,
            string datalogPurgeFilePattern, // mask pattern
            IntPtr pMessage
         ) {

            Messages = "";
            // GetTempFileName creates an empty file with a unique name; the FileMode.Create stream
            // below truncates and reuses it.
            CurrentXmlFile = System.IO.Path.GetTempFileName();

            try
            {
                // Stored before any XML is written so that later AddControl calls compare against
                // the same defaults written to DefaultSourceFolders.
                DefaultApplicationFolder = defaultApplicationFolder;
                DefaultNvDatalogFolder = defaultNvDatalogFolder;
                DefaultContinuousDatalogFolder = defaultContinuousDatalogFolder;
                DefaultSystemLogsFolder = defaultSystemLogsFolder;

                var stream = new System.IO.FileStream(CurrentXmlFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                CurrentXmlWriter = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.UTF8)
                {
                    Formatting = System.Xml.Formatting.Indented,
                    Namespaces = false
                };

                // Passing true writes standalone="yes" in the XML declaration.
                CurrentXmlWriter.WriteStartDocument(true);
                CurrentXmlWriter.WriteStartElement("FileCollectionConfiguration");
                // The comment is embedded in the output file for anyone editing it by hand.
                CurrentXmlWriter.WriteComment("\r\nNOTE:\r\nAny of the default values except for DatalogPurgeOptions may be overridden for an individual control by adding an attribute of that type to the control element.\r\n");

                CurrentXmlWriter.WriteStartElement("DefaultCollectors");
                    CurrentXmlWriter.WriteAttributeString("CollectDatalogFiles", BooleanString(collectDatalogFiles));
                    CurrentXmlWriter.WriteAttributeString("CollectSystemLogFiles", BooleanString(collectSystemLogFiles));
                    CurrentXmlWriter.WriteAttributeString("CollectApplicationFiles", BooleanString(collectApplicationFiles));
                CurrentXmlWriter.WriteEndElement();

                CurrentXmlWriter.WriteStartElement("DefaultCredentials");
                    CurrentXmlWriter.WriteAttributeString("AccountName", defaultAccountName);
                    CurrentXmlWriter.WriteAttributeString("AccountPasswordEncrypted", defaultAccountPasswordEncrypted);
                CurrentXmlWriter.WriteEndElement();

                CurrentXmlWriter.WriteStartElement("DefaultSourceFolders");
                    CurrentXmlWriter.WriteAttributeString("ApplicationFolder", defaultApplicationFolder);
                    CurrentXmlWriter.WriteAttributeString("NvDatalogFolder", defaultNvDatalogFolder);
                    // The continuous datalog folder is stored under the attribute name
                    // RamDatalogFolder; AddControl uses the same name for its override.
                    CurrentXmlWriter.WriteAttributeString("RamDatalogFolder", defaultContinuousDatalogFolder);
                    CurrentXmlWriter.WriteAttributeString("SystemLogsFolder", defaultSystemLogsFolder);
                CurrentXmlWriter.WriteEndElement();

                CurrentXmlWriter.WriteStartElement("DefaultOptions");

                    CurrentXmlWriter.WriteAttributeString("UpdateIntervalSeconds", datalogUpdateInterval.ToString());
                    CurrentXmlWriter.WriteAttributeString("MinSystemInfoCreationMinutes", minSystemInfoCreationMinutes.ToString());
                    
                    CurrentXmlWriter.WriteAttributeString("DatalogDeleteFiles", BooleanString( datalogDeleteFiles ) );
                    CurrentXmlWriter.WriteAttributeString("DatalogGroupInDestPath", BooleanString(datalogGroupInDestPath));
                    CurrentXmlWriter.WriteAttributeString("DatalogDateInDestPath", BooleanString(datalogDateInDestPath));
                    CurrentXmlWriter.WriteAttributeString("ControlTimeIsUTC", BooleanString(vxWorksControlTimeIsUTC));
                    CurrentXmlWriter.WriteAttributeString("LogFilenamesNotLocalized", BooleanString(datalogFilenamesNotLocalized));
                    CurrentXmlWriter.WriteAttributeString("NotifyControlUponCollection", BooleanString(notifyControlUponCollection));
                CurrentXmlWriter.WriteEndElement();

                CurrentXmlWriter.WriteStartElement("DatalogPurgeOptions");
                    CurrentXmlWriter.WriteAttributeString("PurgeFilePattern", datalogPurgeFilePattern);
                    CurrentXmlWriter.WriteAttributeString("MinGBFreeForAutoPurging", datalogMinGBFreeForAutoPurging.ToString());
                    CurrentXmlWriter.WriteAttributeString("PurgeFileMinDays", datalogPurgeFileMinDays.ToString());
                    CurrentXmlWriter.WriteAttributeString("PurgeMaxBatchSize", datalogPurgeMaxBatchSize.ToString());
                CurrentXmlWriter.WriteEndElement();

                // Left open on purpose: Control elements from AddControl go inside it, and
                // FinishConfigurationFile closes it.
                CurrentXmlWriter.WriteStartElement("Controls");

                return TRUE;
            }
            catch (Exception e)
            {
                // Clearing the file name and writer makes AddControl and FinishConfigurationFile
                // refuse to run until a new build starts.
                Messages += "Exception creating xml file: " + e.Message + "\r\n";
                Utility.CopyStringToUnmanagedAscii(pMessage, Messages);
                CurrentXmlFile = "";
                CurrentXmlWriter = null;

                return FALSE;
            }
        }

        /// <summary>
        /// Completes the build begun by StartConfigurationFile. If no build is in progress, it
        /// returns FALSE without writing to pMessage.
        /// </summary>
        public static int FinishConfigurationFile(IntPtr pMessage)
        {
            try
            {
                int iRet = TRUE;

                if (CurrentXmlWriter == null || string.IsNullOrEmpty(CurrentXmlFile))
                {
                    iRet = FALSE;
                }
                else
                {
                    // The two closes must match the elements StartConfigurationFile left open;
                    // Close then flushes and releases the temporary file so it can be copied.
                    CurrentXmlWriter.WriteEndElement();    //for "Controls"
                    CurrentXmlWriter.WriteEndElement();    //for "FileCollectionConfiguration"

                    CurrentXmlWriter.WriteEndDocument();

                    CurrentXmlWriter.Close();


                    if (!System.IO.Directory.Exists(ConfigurationFolder))
                    {
                        System.IO.Directory.CreateDirectory(ConfigurationFolder);
                    }

                    string filepath = ConfigurationFilepath;
                    // Any existing configuration is copied to the ".bak" path, replacing an older
                    // backup, before it is overwritten.
                    if (System.IO.File.Exists(filepath))
                    {
                        System.IO.File.Copy(filepath, filepath + ".bak", true);
                    }

                    // The finished temporary file overwrites the configuration path; the temporary
                    // file itself is left where it is.
                    System.IO.File.Copy(CurrentXmlFile, filepath, true);


                    if (Messages != "") { Messages += "\r\n\r\n"; }
                    Messages += "Finished creating file collection configuration file:\t" + "\r\n" + ConfigurationFilepath + ".\n\n" +
                                "The service may be started from a command in the Automated file collection menu.";
                    Utility.CopyStringToUnmanagedAscii(pMessage, Messages);
                }

                // State is reset only on the success and no-build paths, ending the build so that
                // a new StartConfigurationFile is required.
                CurrentXmlFile = "";
                CurrentXmlWriter = null;

                return iRet;

            }
            catch(Exception e)
            {
                // Reports only the exception text; Messages is not included here.
                Utility.CopyStringToUnmanagedAscii(pMessage, "Failed to create " + ConfigurationFilepath + ": " + e.Message );
                return FALSE;
            }
        }

        /// <summary>
        /// Adds one Control element to the open Controls element; name, IP, protocol, backup IP and
        /// group are always written. Each folder is written as an override only when it is
        /// non-empty and differs, ignoring case, from the default saved by StartConfigurationFile.
        /// </summary>
        public static int AddControl(string strProtocol, string strControl, string strIP, string strBackupIP, string strGroupName, string applicationFolder, string nvDatalogFolder, string continuousDatalogFolder, string systemLogsFolder, IntPtr pMessage )
        {
            // Without an open build there is nowhere to write, so the state is cleared and an
            // error is returned.
            if (CurrentXmlWriter == null || string.IsNullOrEmpty(CurrentXmlFile))
            {
                CurrentXmlFile = "";
                CurrentXmlWriter = null;
                Utility.CopyStringToUnmanagedAscii(pMessage, "Error:  No configuration file has been started");
                return FALSE;
            }

            try
            {
                CurrentXmlWriter.WriteStartElement("Control");

                    CurrentXmlWriter.WriteAttributeString("Name",strControl);
                    CurrentXmlWriter.WriteAttributeString("IP", strIP);
                    CurrentXmlWriter.WriteAttributeString("Protocol", strProtocol);
                    CurrentXmlWriter.WriteAttributeString("BackupIP", strBackupIP);
                    CurrentXmlWriter.WriteAttributeString("GroupName", strGroupName);

                    // The application folder also counts as the default when it equals the default
                    // plus a trailing "/". For example, with default "/app", both "/APP" and
                    // "/app/" are omitted, while "/app/x" is written.
                    if (!string.IsNullOrEmpty(applicationFolder) && !string.Equals(applicationFolder, DefaultApplicationFolder, StringComparison.OrdinalIgnoreCase) && !string.Equals(applicationFolder, DefaultApplicationFolder + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentXmlWriter.WriteAttributeString("ApplicationFolder", applicationFolder);
                    }
                    if (!string.IsNullOrEmpty(nvDatalogFolder) && !string.Equals(nvDatalogFolder, DefaultNvDatalogFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentXmlWriter.WriteAttributeString("NvDatalogFolder", nvDatalogFolder);
                    }
                    if (!string.IsNullOrEmpty(continuousDatalogFolder) && !string.Equals(continuousDatalogFolder, DefaultContinuousDatalogFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentXmlWriter.WriteAttributeString("RamDatalogFolder", continuousDatalogFolder);
                    }
                    if (!string.IsNullOrEmpty(systemLogsFolder) && !string.Equals(systemLogsFolder, DefaultSystemLogsFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        CurrentXmlWriter.WriteAttributeString("SystemLogsFolder", systemLogsFolder);
                    }
                CurrentXmlWriter.WriteEndElement();

                return TRUE;
            }
            catch(Exception e)
            {
                Utility.CopyStringToUnmanagedAscii(pMessage, "Error adding control to configuration file: " + e.Message);
                return FALSE;
            }
        }


        /// <summary>
        /// Command passed to CommandFileCollectionService; only Start and Stop exist, and any other
        /// value is treated as stopping in its error text.
        /// </summary>
        private enum ServiceCommand
        {
            Stop,
            Start
        }
    }
}
