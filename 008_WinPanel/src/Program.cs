/*
 * Console entry point for retrieving tunables from a control. It allows only one running instance,
 * refuses to run an expired beta, parses and validates the switches, installs the log-file trace
 * listener, and then hands the parsed values to MainWindowViewModel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using WinPanel.ViewModels;

namespace WinPanel
{
    internal class Program
    {
        private static string[] _args;
        private static bool _verbose;
        private const string _guid = "DA01C23D-EE80-4405-AA5C-B750105284E9";
        private static Mutex? _instanceMutex;

        /// <summary>
        /// Holds the date text exactly as stored in the attribute; it is shown in messages and
        /// parsed for HasExpired.
        /// </summary>
        public static string ExpirationDate;

        public static bool HasExpired;

        public static bool Verbose => _verbose;

        static Program()
        {
            _verbose = false;

            // Without the attribute, the fallback is DateTime.MinValue formatted as 0001/01/01, so
            // any beta build counts as expired.
            ExpirationDate = Assembly.GetExecutingAssembly()?.GetCustomAttribute<ExpirationDateAttribute>()?.ExpirationDate ?? DateTime.MinValue.ToString("yyyy/MM/dd");

            // Only builds whose version text contains "beta" can expire. The date is parsed with
            // DateTime.Parse, so a malformed attribute value throws here, inside the static
            // constructor.
            HasExpired = IsBeta && DateTime.Now > DateTime.Parse(ExpirationDate);
        }

        private static void Main(string[] args)
        {
            // The mutex is created already owned. mutexCreated is false when another process holds
            // the same name. The static field keeps the mutex referenced for as long as Main runs.
            _instanceMutex = new Mutex(true, _guid, out var mutexCreated);

            if (!mutexCreated)
            {
                Console.WriteLine($"Failure: an instance of {Executable} is already/still running. Aborting...");

                return;
            }

            if (HasExpired)
            {
                Console.WriteLine($"Failure: This is a beta program which expired on {ExpirationDate}. Aborting...");
                return;
            }
            

            _args = args;

            if (args.Length == 0 || args[0] == "-?")
            {
                ShowUsage();
                return;
            }

            // Seven arguments cover the shortest valid form, the command switch plus ip, user and
            // password pairs; the optional output pair and verbose flag raise the count to at most
            // ten.
            if (args.Length is < 7 or > 10)
            {
                ShowUsage("Incorrect number of command-line arguments specified.");
                return;
            }

            var s = args[0].ToLower();
            switch (s)
            {
                case "-retrievetunables":
                case "-rt":
                    // Clearing s makes the loop below treat the next argument as a switch name.
                    s = null;
                    break;

                default:
                    ShowUsage($"Unrecognized first command-line switch '{s}'.");
                    return;
            }

            var ipAddress = string.Empty;
            var username = string.Empty;
            var password = string.Empty;
            string? output = null;

            // A non-empty s names a switch whose value is expected next. Verbose takes no value,
            // so it clears s at once. An unrecognized switch name stays in s and is reported only
            // when the argument after it reaches the default branch. For example, in "-rt -v -ip
            // A", "-v" sets verbose, "-ip" is held in s and "A" becomes the IP address.
            foreach (var arg in args[1..])
            {
                if (string.IsNullOrEmpty(s))
                {
                    switch (s = arg.ToLower())
                    {
                        case "-verbose":
                        case "-v":
                            _verbose = true;
                            s = null;
                            break;
                    }
                }
                else
                {
                    switch (s)
                    {
                        case "-ipaddress":
                        case "-ip":
                            ipAddress = arg;
                            s = null;
                            break;

                        case "-username":
                        case "-u":
                            username = arg;
                            s = null;
                            break;

                        case "-password":
                        case "-p":
                            password = arg;
                            s = null;
                            break;

                        case "-output":
                        case "-o":
                            output = arg;
                            s = null;
                            break;

                        default:
                            ShowUsage($"Unrecognized command-line switch '{s}'.");
                            return;
                    }
                }
            }

            if (string.IsNullOrEmpty(ipAddress))
            {
                ShowUsage("No IP Address specified.");
                return;
            }

            if (!IP.IsValidAddress(ipAddress))
            {
                ShowUsage($"Invalid IP Address specified ('{ipAddress}').");
                return;
            }

            if (string.IsNullOrEmpty(username))
            {
                ShowUsage("No user name specified.");
                return;
            }

            if (string.IsNullOrEmpty(ipAddress))
            {
                ShowUsage("No IP Address specified.");
                return;
            }

            Console.WriteLine(Version);

            // A failure to open the log file is reported on the console, and the program continues
            // without file logging.
            try
            {
                Trace.Listeners.Add(new TraceLogWriter());
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception occurred installing log file tracing:\n" + ex.Message);
            }

            // In verbose mode a console listener is added as well, so trace lines appear both in
            // the log file and on screen.
            if (_verbose)
            {
                Console.WriteLine(CopyRight);
                Console.WriteLine();
                ShowArguments();
                Trace.Listeners.Add(new ConsoleTraceListener());
            }

            // The view model is constructed with the parsed values, and no reference to it is kept
            // here.
            new MainWindowViewModel(ipAddress, username, password, output);
        }

        private static string Executable
        {
            get
            {
                var product = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                // For example, a product name P gives "./P" on Linux and "P.exe" elsewhere.
                return Platform.IsLinux ? "./" + product : product + ".exe";
            }
        }

        public static string Version => Executable + ' ' + Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        public static string CopyRight => Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        /// <summary>
        /// The version text is lower-cased before the check, so "Beta" and "BETA" also count.
        /// </summary>
        public static bool IsBeta => Version?.ToLower().Contains("beta") ?? true;

        /// <summary>
        /// A switch and the value that follows it are printed on one line, and each further switch
        /// starts a new line. For example, "-rt -ip A -p B" prints "-rt", then "-ip A", then "-p
        /// ********", because the value after -password or -p is always masked.
        /// </summary>
        private static void ShowArguments()
        {
            if (_args == null || _args.Length == 0)
            {
                Console.WriteLine("<no arguments specified>");
                Console.WriteLine();
                return;
            }

            Console.WriteLine("Specified arguments:");

            Console.Write(_args[0]);
            for (var i = 1; i < _args.Length; i++)
            {
                if (_args[i - 1].StartsWith("-") && !_args[i].StartsWith("-"))
                {
                    var isPassword = _args[i - 1].ToLower() is "-password" or "-p";
                    Console.Write(" " + (isPassword ? "********" : _args[i]));
                }
                else
                {
                    Console.WriteLine();
                    Console.Write(_args[i]);
                }
            }

            Console.WriteLine();
        }

        /// <summary>
        /// The error line, when given, comes before the echoed arguments and the usage text, so the
        /// user sees both the problem and what was typed.
        /// </summary>
        private static void ShowUsage(string? errorMessage = null)
        {
            Console.WriteLine(Version);
            Console.WriteLine(CopyRight);
            Console.WriteLine();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Console.WriteLine($"Error: {errorMessage}");
                Console.WriteLine();
            }

            ShowArguments();

            Console.WriteLine("Usage:");
            Console.WriteLine($"{Executable} -?");
            Console.WriteLine($"{Executable} -retrievetunables -ipaddress 10.45.140.200 -username ServiceUser -password ENCRYPTED_PASSWORD_PLACEHOLDER -output C:\\tunableFiles\\tunables.tc");
            Console.WriteLine($"{Executable} -rt -ip 10.45.140.200 -u ServiceUser -p ENCRYPTED_PASSWORD_PLACEHOLDER -o C:\\tunableFiles\\tunables.tc");
            Console.WriteLine($"{Executable} -rt -v -ip 10.45.140.200 -u ServiceUser -p ENCRYPTED_PASSWORD_PLACEHOLDER");

            Console.WriteLine();

            Console.WriteLine("Where:");
            Console.WriteLine($"-retrievetunables, -rt : specifies retrieving tunables from control [has to be first argument]");
            Console.WriteLine($"-ipaddress, -ip        : <IP address of control>");
            Console.WriteLine($"-username, -u          : <user name for control account to log on to>");
            Console.WriteLine($"-password, -p          : <password for control account (encrypted for command line)>");
            Console.WriteLine($"-output, -o            : <output file name [optional]>");
            Console.WriteLine($"-verbose, -v           : specifies verbose logging to console [optional]");
            Console.WriteLine($"-?, <no arguments>     : shows usage [has to be first argument; any remaining arguments will be ignored]");
        }

    }
}
