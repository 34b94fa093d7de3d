/*
 * Starts, stops and queries a background file collection service on Windows and Linux, and gives
 * the paths of its configuration and history files. Public start and stop calls go through one
 * dispatcher that picks the Windows or Linux path at run time. On Windows, IsRunning creates the
 * shared service controller; the command path then reads that controller's status and calls Start
 * or Stop on it, so IsRunning must run first. Without administrator rights, Windows uses an
 * elevated "net" command instead. Linux runs systemctl and relies on its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;

namespace SecureShell
{
    ///////////////////////////////////////////////////////////////////////////
    // FileCollectionService
    //
    /// <summary>
    /// This class is a consolidation of process control function
    /// for use on both Linux and Windows with the Obtanix File
    /// Collection Service (i.e. PelteVik/PelteVik(.exe).
    /// </summary>
    public static class FileCollectionService
	{
        /// <summary>
        /// On Linux, systemctl "enable --now" also starts the unit and "disable --now" also stops
        /// it; on Windows these strings become the "net start" or "net stop" verb.
        /// </summary>
        private static string StartCommand => OperatingSystem.IsLinux() ? "enable --now" : "start";
        private static string StopCommand => OperatingSystem.IsLinux() ? "disable --now" : "stop";

        /// <summary>
        /// Replaced on each Windows call to IsRunning; the Windows command path then uses this same
        /// instance for the status in its error text and for Start or Stop.
        /// </summary>
        private static ServiceController _serviceController;

        // Linux commands
        const string SystemControl = "systemctl";
        /// <summary>
        /// systemctl verb whose printed state IsRunning reads from standard output.
        /// </summary>
        const string IsActive = "is-active";

        public const string ServiceName = "PelteVik";
        /// <summary>
        /// systemd unit name, e.g. "PelteVik.service"; the Windows side uses
        /// FriendlyServiceName instead.
        /// </summary>
        public const string SystemServiceName = ServiceName + ".service";
        /// <summary>
        /// Resolves to the service name followed by "Configuration.xml", kept under
        /// ConfigurationFolder.
        /// </summary>
        public const string ConfigurationFile = ServiceName + "Configuration.xml";
        /// <summary>
        /// Windows looks the service up by this display name, and it is quoted in the elevated
        /// "net" command and in error messages.
        /// </summary>
        public const string FriendlyServiceName = "Obtanix File Collection Service";
        /// <summary>
        /// ChilkatFileTransfer.FileWithMatchingNameAndDateExists treats any destination path ending
        /// in this name, compared without case, as already present even when its timestamps differ.
        /// </summary>
        public const string EVENTLOG_FILENAME = "LogCollectionHistory.txt";


        /////////////////////////////////////////////////////////////////////////////////////
        // ConfigurationFolder
        //
        /// <summary>
        /// full pathname to the file collection service configuration folder
        /// </summary>
        /// <returns></returns>
        public static string ConfigurationFolder => Utility.CombinePath(Utility.ObtanixProgramDataFolder,ServiceName,"");

        /////////////////////////////////////////////////////////////////////////////////////
        // ConfigurationFilepath
        //
        /// <summary>
        /// full pathname to the file collection service configuration file
        /// </summary>
        /// <returns></returns>
        public static string ConfigurationFilepath => Utility.CombinePath(ConfigurationFolder,ConfigurationFile,"");

        public static string LogfilePath => Utility.CombinePath(ConfigurationFolder,EVENTLOG_FILENAME,"");


        /////////////////////////////////////////////////////////////////////////////////////
        // FileCollectionServiceFileExists
        //
        /// <summary>
        /// Test for existence of file collection service configuration file.
        /// As a side-effect, copy path to that file to unmanaged memory
        /// at pRequiredPath.
        /// </summary>
        /// <param name="pRequiredPath"></param>
        /// <returns></returns>
        public static bool FileCollectionServiceFileExists(
            IntPtr  pRequiredPath)
        {
            // The path is written to the caller's unmanaged buffer before the existence test, so
            // the caller gets it even when the result is false.
            Utility.CopyStringToUnmanagedAscii(pRequiredPath,ConfigurationFilepath);
            return File.Exists(ConfigurationFilepath);
        }

        /// <summary>
        /// Fallback for callers without administrator rights; e.g. "start" and the display name
        /// give: net start "&lt;display name&gt;".
        /// </summary>
        private static bool WindowsNetService(string processAction, string processName)
        {
            // UseShellExecute with the "runas" verb asks Windows to run the command elevated,
            // which may show a consent prompt; output is not redirected here.
            Process process=new Process()
            {
                StartInfo = new ProcessStartInfo("net")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle=ProcessWindowStyle.Normal,
                    FileName = "net",
                    Arguments = processAction + " \"" + processName + "\""
                }
            };
            process.Start();
            // Blocks the caller until the net command exits; an exit code of 0 counts as success.
            process.WaitForExit();
            return process.ExitCode == 0;
        }


        //////////////////////////////////////////////////////////////////////////
        // IsRunning
        //
        /// <summary>
        ///  Checks both Windows and Linux services for File Collection Service
        /// </summary>
        /// <returns>true if file collection service is running</returns>
        /// <exception cref="Exception"></exception>
        public static bool IsRunning()
        {
            if (OperatingSystem.IsWindows())
            {
                _serviceController = new ServiceController(FriendlyServiceName);
                // Pending start and continue states count as running; pending stop or pause and
                // paused count as not running. Reading Status for a service that is not installed
                // throws, and in the command path that exception lands in its catch block.
                switch (_serviceController?.Status)
                {
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.Running:
                    case ServiceControllerStatus.ContinuePending:
                        {
                            return true;
                        }
                    case ServiceControllerStatus.Stopped:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        {
                            return false;
                        }
                }
            }
            else
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo()
                {
                    FileName = SystemControl,
                    Arguments = $"{IsActive} {SystemServiceName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };

                Process process = new Process { StartInfo = processStartInfo };
                process.Start();
                // Standard output is read to the end before WaitForExit, so the process finishes
                // writing before its exit is awaited.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Prefix test, since the output ends with a newline. "active" matches, while
                // "inactive", "activating" and "failed" do not.
                return output.StartsWith("active", StringComparison.OrdinalIgnoreCase);
            }
            // Reached on Windows only when the status matches none of the listed cases.
            return false;
        }


        public static bool IsAdministrator()
        {
            if (OperatingSystem.IsWindows())
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            else
            {
                // Non-Windows systems always report false; the Linux service path does not call
                // this method.
                return false;
            }
        }

        enum ServiceCommand
        {
            Stop,
            Start
        }

        //////////////////////////////////////////////////////////////////////////
        // CommandFileCollectionServiceLinux function
        //
        /// <summary>
        ///  Use 'enable --now' or 'disable --now' systemctl command to control File Collection Service
        ///  on Linux systems
        /// </summary>
        private static bool CommandFileCollectionServiceLinux(ServiceCommand command, ref string errorMessage)
        {
            errorMessage = "";
            try
            { 
                // Builds e.g. "enable --now PelteVik.service"; without root this
                // normally fails, and failure is reported through the exit code.
                string arguments = command == ServiceCommand.Start ? StartCommand : StopCommand;
                arguments += $" {ServiceName}.service";
                ProcessStartInfo processStartInfo = new ()
                {
                    FileName = SystemControl,
                    Arguments = arguments,
                };

                Process process = new Process { StartInfo = processStartInfo };
                process.Start();
                process.WaitForExit();
                // A non-zero exit leaves errorMessage empty and only adds a window message when
                // verbose messages are on, so the caller may get false with no text.
                if (!process.ExitCode.Equals(0) && ZalvaniaManager.MainWindow.VerboseMessages)
                {
                    ZalvaniaManager.MainWindow.AddTabWindowMessage(
                        $"Failed to {(command == ServiceCommand.Start ? "start" : "stop")} {ServiceName} service.{Environment.NewLine}",
                        ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                        ZalvaniaManager.MainWindow.TargetWindow.Both,
                        ZalvaniaManager.MainWindow.TextColorType.Default, true);
                }

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                var commandText = command == ServiceCommand.Start ? "starting" : "stopping";
                // Set only when an exception occurs, for example when systemctl cannot be
                // launched.
                errorMessage = $"Error {commandText} \"{FriendlyServiceName}\":{Environment.NewLine}{ex.Message}";
                return false;
            }
        }


        //////////////////////////////////////////////////////////////////////////
        // CommandFileCollectionServiceWindows function
        //
        /// <summary>
        ///  Use Windows APIs to control File Collection Service
        /// </summary>
        private static bool CommandFileCollectionServiceWindows(ServiceCommand command, ref string errorMessage)
        {
            errorMessage = "";
            try
            {
                // Must run before _serviceController is used below, because it creates that
                // instance.
                bool isRunning=IsRunning();
                bool operationSucceeded = false;

                // Refuses redundant commands: Start while running (including StartPending) or Stop
                // while not running (including Paused) returns false with the current status in
                // errorMessage.
                if (isRunning == (command == ServiceCommand.Start))
                {
                    errorMessage = $"The {FriendlyServiceName} is in the wrong state ({_serviceController?.Status}) for a {command} command.{Environment.NewLine}";
                    return false;
                }

                if (command == ServiceCommand.Start)
                {
                    if (IsAdministrator())
                    {
                        // With administrator rights the request goes straight to the controller,
                        // and success is reported once it is issued, without waiting for the
                        // service to reach Running.
                        _serviceController?.Start();
                        operationSucceeded = true;
                    }
                    else
                    {
                        // Without administrator rights an elevated "net start" runs, and its exit
                        // code decides the result.
                        operationSucceeded = WindowsNetService(StartCommand, FriendlyServiceName);
                        if (!operationSucceeded && ZalvaniaManager.MainWindow.VerboseMessages)
                        {
                            ZalvaniaManager.MainWindow.AddTabWindowMessage(
                                $"Failed to start {ServiceName} service.{Environment.NewLine}",
                                ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                                ZalvaniaManager.MainWindow.TargetWindow.Both,
                                ZalvaniaManager.MainWindow.TextColorType.Default, true);
                        }
                    }

                    return operationSucceeded;
                }

                if (IsAdministrator())
                {
                    // Same as the Start branch: success is set as soon as Stop is requested,
                    // without waiting for Stopped.
                    _serviceController?.Stop();
                    operationSucceeded = true;
                }
                else
                {
                    // Non-administrator stop goes through an elevated "net stop" and its exit
                    // code.
                    operationSucceeded = WindowsNetService(StopCommand, FriendlyServiceName);
                    if (!operationSucceeded && ZalvaniaManager.MainWindow.VerboseMessages)
                    {
                        ZalvaniaManager.MainWindow.AddTabWindowMessage(
                            $"Failed to stop {ServiceName} service.{Environment.NewLine}",
                            ZalvaniaManager.MainWindow.DisplayMessageType.Append,
                            ZalvaniaManager.MainWindow.TargetWindow.Both,
                            ZalvaniaManager.MainWindow.TextColorType.Default, true);
                    }
                }

             return operationSucceeded;
            }
            catch (Exception ex)
            {
                var commandText = command == ServiceCommand.Start ? "starting" : "stopping";
                // Catches failures from IsRunning, the controller calls and launching "net",
                // including a declined elevation prompt, and turns them into errorMessage.
                errorMessage = $"Error {commandText} \"{FriendlyServiceName}\":{Environment.NewLine}{ex.Message}";
                return false;
            }
}




    //////////////////////////////////////////////////////////////////////////////
        // CommandFileCollectionService
        //
        /// <summary>
        /// Starts or stops the File Collection Service
        /// </summary>
        /// <param name="command">start or stop</param>
        /// <param name="errorMessage">function sets this to text description of error</param>
        /// <returns>true if successful</returns>
        private static bool CommandFileCollectionService(ServiceCommand command, ref string errorMessage) => OperatingSystem.IsWindows()
            ? CommandFileCollectionServiceWindows(command, ref errorMessage)
            : CommandFileCollectionServiceLinux(command, ref errorMessage);


        //////////////////////////////////////////////////////////////////////////////
        // StartFileCollectionService
        //
        /// <summary>
        /// Starts the File Collection Service
        /// </summary>
        /// <param name="failureMessage">function sets this to text description of error</param>
        /// <returns>true if successful</returns>
        public static bool StartFileCollectionService(ref string failureMessage)
        {
            // The dispatcher picks the Windows or Linux path at run time; on failure
            // failureMessage may still be empty, as the Linux path can return false without text.
            bool returnValue = CommandFileCollectionService(ServiceCommand.Start, ref failureMessage);
            return returnValue;
        }


        //////////////////////////////////////////////////////////////////////////////
        // StopFileCollectionService
        //
        /// <summary>
        /// Stops the File Collection Service
        /// </summary>
        /// <param name="failureMessage">function sets this to text description of error</param>
        /// <returns>true if successful</returns>
        public static bool StopFileCollectionService(ref string failureMessage)
        {
            // Same dispatch as starting; on Windows it is refused when the service is already
            // stopped or paused.
            bool returnValue = CommandFileCollectionService(ServiceCommand.Stop, ref failureMessage);
            return returnValue;
        }


        const int SUCCESS = 0;
    }
}
