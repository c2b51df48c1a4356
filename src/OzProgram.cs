/*
 * Parses the command line into static settings, then either hands the process to the Windows
 * service control manager or runs it in the console. Start logs the header, calls
 * ParseCommandLineParameters and then Launch, which chooses the path by Mode. On the console path,
 * a management flag installs, uninstalls, starts or stops the service through OzServiceManager and
 * returns; otherwise OzMain runs until Enter is pressed. OzLogger reads Mode, DebugMode and
 * ConsoleOpen, so these decide which log lines appear and where.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ozeki
{
    public static class OzProgram
    {
        /// <summary>
        /// The service is registered and run under this name. StartService's own name is
        /// overwritten with it in startAsService.
        /// </summary>
        private const string ServiceName = "VelveFen";
        private const string LogSource = "Program";

        [DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
        private static extern IntPtr GetStdHandle(uint nStdHandle);

        [DllImport("kernel32.dll", EntryPoint = "SetStdHandle")]
        private static extern void SetStdHandle(uint nStdHandle, IntPtr handle);

        [DllImport("kernel32")]
        private static extern bool AllocConsole();

        /// <summary>
        /// Read by OzLogger to decide whether to echo lines to the console and whether to keep
        /// Debug lines.
        /// </summary>
        public static OzRunMode Mode;
        public static bool DebugMode;

        private static StartService _serviceHost;
        private static OzServiceManagementMode ServiceManagementMode;
        private static OzWindowsService _windowsService;
        /// <summary>
        /// Set only when the console path starts, so log lines written before that go to the file
        /// alone.
        /// </summary>
        public static bool ConsoleOpen;

        // command line arguments
        private static bool dontDisplayHeader;
        private static bool displayHelpMessage;

        /// <summary>
        /// Win32 identifier for standard output, the unsigned form of -11, as GetStdHandle and
        /// SetStdHandle expect it.
        /// </summary>
        private const uint StdOutputHandle = 0xFFFFFFF5;

        //program version

        private static string _ver = null;

        public static void Start(string[] args)
        {
            // Runs before the arguments are parsed, so the header and start lines are logged with
            // Mode, DebugMode and ConsoleOpen still at their defaults; with ConsoleOpen false they
            // reach only the log file. Newlines are stripped so the header fits on one log line.
            OzLogger.Log(
                LogSource,
                LogLevel.Information,
                displayHeader().Replace(Environment.NewLine, ""));
            OzLogger.Log(LogSource, LogLevel.Information, "Starting. " + string.Join(" ", args));

            ParseCommandLineParameters(args);

            Launch();
        }

        public static void Stop()
        {
            //do nothing
        }

        private static void startAsService()
        {
            try
            {
                _serviceHost = new StartService();
                _serviceHost.ServiceName = OzProgram.ServiceName;
                _serviceHost.CanStop = true;
                _serviceHost.CanShutdown = true;

                // Blocks while the service control manager drives the service through
                // StartService. An exception here is logged and the method returns.
                ServiceBase.Run(_serviceHost);
            }
            catch (Exception ex)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "An unexpected error occured during service starting!" + ex.Message + " " + ex.StackTrace);
            }

        }

        private static void ManageService()
        {
            try
            {
                // Each action builds the same service description through AsWindowsService. The
                // outcome is only logged, and an exception from any action is caught and logged
                // with a hint to run with administrative rights.
                switch (ServiceManagementMode)
                {
                    case OzServiceManagementMode.Install:
                        OzLogger.Log(LogSource, LogLevel.Information, "Installing service: VelveFen");
                        if (OzServiceManager.Instance.TryInstall(OzProgram.AsWindowsService()))
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service installation completed.");
                        }
                        else
                        {
                            OzLogger.Log(LogSource, LogLevel.Error, "Service installation failed.");
                        }
                        break;
                    case OzServiceManagementMode.Uninstall:
                        OzLogger.Log(LogSource, LogLevel.Information, "Uninstalling service: VelveFen");

                        if (OzServiceManager.Instance.TryUninstall(OzProgram.AsWindowsService()))
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service uninstallation completed.");
                        }
                        else
                        {
                            OzLogger.Log(LogSource, LogLevel.Error, "Service uninstallation failed.");
                        }
                        break;
                    case OzServiceManagementMode.Start:
                        OzLogger.Log(LogSource, LogLevel.Information, "Starting service: VelveFen");
                        if (OzServiceManager.Instance.TryStart(OzProgram.AsWindowsService()))
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service started.");
                        }
                        else
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service startup failed.");
                        }
                        break;
                    case OzServiceManagementMode.Stop:
                        OzLogger.Log(LogSource, LogLevel.Information, "Stopping service: VelveFen");

                        if (OzServiceManager.Instance.TryStop(OzProgram.AsWindowsService()))
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service stopped.");
                        }
                        else
                        {
                            OzLogger.Log(LogSource, LogLevel.Information, "Service stop failed.");
                        }
                        break;

                }
            }
            catch (Exception ex)
            { OzLogger.Log(LogSource, LogLevel.Error, "Cannot manage service. Try to execute command with administrative privileges. Reason of failure: " + ex.Message); }
        }

        private static OzWindowsService AsWindowsService()
        {
            // The description is cached after the first success. A failure returns null without
            // caching, so the next call tries again.
            if (_windowsService != null) return _windowsService;
            try
            {
                _windowsService = new OzWindowsService();
                _windowsService.ServiceName = OzProgram.ServiceName;
                // BinaryPath is this assembly's file, so the installed service runs the same
                // executable. DisplayName is left null.
                _windowsService.StartMode = ServiceStartMode.Automatic;

                _windowsService.BinaryPath = Assembly.GetExecutingAssembly().Location;

                return _windowsService;

            }
            catch (Exception ex)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Cannot define service!" + ex.Message + " " + ex.StackTrace);
                return null;
            }

        }

        private static void startAsConsoleApplication()
        {
            // Set first so every log line from here on is echoed to the console as well as written
            // to the file.
            ConsoleOpen = true;
            if (!dontDisplayHeader) Console.WriteLine(displayHeader());

            if (displayHelpMessage) Console.WriteLine(displayHelp());

            // A management flag makes this a one-shot run: perform the action and exit without
            // starting OzMain. For example, /help alone leaves the mode at None, so after the help
            // text the main job still runs.
            if (ServiceManagementMode != OzServiceManagementMode.None)
            {
                ManageService();
                return;
            }

            // With /linux, OzMain.Start runs on this thread and the Enter prompt comes only after
            // it returns. Otherwise it runs as a background job and the prompt waits at once.
            if (OzProgram.Mode == OzRunMode.ServiceLinux)
                OzMain.Start();
            else
                OzBackground.RunJobAsync("startAsConsoleApplication/OnStart", OzMain.Start);

            if (!dontDisplayHeader) Console.WriteLine("Press enter to exit...");
            // Blocks until a line is read, then stops OzMain the same way the service does on
            // stop.
            Console.ReadLine();
            OzMain.Stop();
        }

        /// <summary>
        /// Gives a process without a console its own. It then points standard output back at handle
        /// 7 when the current handle differs, and rebuilds Console.Out and Console.In over the new
        /// handles, with Out auto-flushing so lines show immediately.
        /// </summary>
        public static void CreateConsole()
        {
            AllocConsole();

            // stdout's handle seems to always be equal to 7
            IntPtr defaultStdout = new IntPtr(7);
            IntPtr currentStdout = GetStdHandle(StdOutputHandle);

            if(currentStdout != defaultStdout) // reset stdout
                SetStdHandle(StdOutputHandle, defaultStdout);

            // reopen stdout
            TextWriter writer = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            Console.SetOut(writer);

            // reopen stdin
            TextReader reader = new StreamReader(Console.OpenStandardInput());
            Console.SetIn(reader);
        }

        public static void Launch()
        {
            switch (OzProgram.Mode)
            {
                case OzRunMode.Console:
                case OzRunMode.ServiceLinux:
                    OzProgram.startAsConsoleApplication();
                    break;
                case OzRunMode.Service:
                    OzProgram.startAsService();
                    break;
            }
        }

        public static void ParseCommandLineParameters(string[] args)
        {

            // The defaults apply before any argument, so a run without arguments takes the service
            // path. Arguments are read left to right and later ones win: /install /run ends in
            // console mode with no action, and /debug alone stays in service mode.
            ServiceManagementMode = OzServiceManagementMode.None;
            Mode = OzRunMode.Service;

            foreach (string arg in args)
            {
                processArg(arg);
            }
        }

        private static void processArg(string arg)
        {
            // command line arguments
            switch (arg)
            {
                // Matching is exact and case-sensitive. Unknown arguments are ignored without a
                // message.
                case ("/debug"):
                    DebugMode = true;
                    break;
                case ("/linux"):
                    OzProgram.Mode = OzRunMode.ServiceLinux;
                    break;
                case ("/service"):
                    OzProgram.Mode = OzRunMode.Service;
                    break;
                case ("/install"):
                    OzProgram.Mode = OzRunMode.Console;
                    ServiceManagementMode = OzServiceManagementMode.Install;
                    break;
                case ("/uninstall"):
                    OzProgram.Mode = OzRunMode.Console;
                    ServiceManagementMode = OzServiceManagementMode.Uninstall;
                    break;
                case ("/start"):
                    OzProgram.Mode = OzRunMode.Console;
                    ServiceManagementMode = OzServiceManagementMode.Start;
                    break;
                case ("/stop"):
                    OzProgram.Mode = OzRunMode.Console;
                    ServiceManagementMode = OzServiceManagementMode.Stop;
                    break;
                case ("/run"):
                    OzProgram.Mode = OzRunMode.Console;
                    ServiceManagementMode = OzServiceManagementMode.None;
                    break;
                case ("/help"):
                    displayHelpMessage = true;
                    OzProgram.Mode = OzRunMode.Console;
                    break;
                // Only hides the header and the Enter prompt. Log lines are still echoed once the
                // console is open.
                case ("/quiet"):
                    dontDisplayHeader = true;
                    break;
            }
        }

        public static string displayHelp()
        {
            var builder = new StringBuilder();

            builder.AppendLine("Command line options:");
            builder.AppendLine("/help      - Display this help string.");
            builder.AppendLine("/debug     - Display debug logs.");
            builder.AppendLine("/start     - Start the ozeki watchdog windows service.");
            builder.AppendLine("/stop      - Stop the ozeki watchdog windows service.");
            builder.AppendLine("/install   - Install the ozeki watchdog windows service.");
            builder.AppendLine("/uninstall - Uninstall the ozeki watchdog windows service.");
            builder.AppendLine("/quiet     - Don't write any information to console.");

            return builder.ToString();
        }

        public static string displayHeader()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("---------------------");

            builder.AppendLine("Ozeki watchdog" + " v" + GetVersion());

            builder.AppendLine("---------------------");

            return builder.ToString();
        }

        private static string GetVersion()
        {
            // A successful lookup is cached, but the fallback string is not, so each later call
            // tries again. A missing FileVersion makes the Version constructor throw, which lands
            // in the fallback.
            if (_ver != null) return _ver;
            try
            {
                var v = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(OzProgram)).Location).FileVersion);
                _ver = v.ToString();
                return _ver;
            }
            catch
            {
                return "1.0.0.";
            }
        }

    }
}
