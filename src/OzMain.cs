/*
 * Keeps the services listed under a Data directory beside the executable installed and running.
 * Start records the startup time, starts a 15-second timer, subscribes to service state changes
 * and queues a one-off pass that runs each service's health check and StopOnce command, then
 * blocks on StopEvent until Stop sets it. Each service is a Data subdirectory whose marker files
 * drive its handling: RunOnce asks for an install or path update and is then replaced by Running,
 * which asks for a start whenever the service is found stopped, while .lock suspends both. The
 * sync object created in Start guards the timer field, so Start must run before the timer callback
 * or Stop uses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace Ozeki
{
    public static class OzMain
    {
        /// <summary>
        /// Set to true once the boot delay has ended or been skipped, so later calls to
        /// isBootInProgress return false without touching the file system or the clock.
        /// </summary>
        private static bool _isBootCompleted = false;

        /// <summary>
        /// Binary paths for which startServiceNow has already tried to write a RunOnce file after a
        /// failed start; nothing removes entries, so each path gets at most one such attempt while
        /// the process lives.
        /// </summary>
        private static List<string> _runOnceCreated = new List<string>();

        /*
         * Exclude from health checks for a while so that Ozeki services will not 
         * try to start those to early in boot process.
         */
        private static bool isBootInProgress()
        {
            // The skip-file check runs only while the delay is still undecided, and skipBootDelay
            // deletes the file it finds, so one SkipBootDelay file ends the delay for this process
            // only.
            if (_isBootCompleted)
                return false;

            // for tests and builds skip boot process check
            if (skipBootDelay())
            {
                _isBootCompleted = true;
                return false;
            }

            // turn off delay after 5 minutes
            if (DateTime.Now - StartupTime < TimeSpan.FromMinutes(5))
                return true;

            // Example: with startup at 10:00, a tick at 10:04 returns true and the timer callback
            // skips the check; the first tick at or after 10:05 reaches this line and sets the
            // flag for good.
            _isBootCompleted = true;
            return false;
        }

        /// <summary>
        /// Treats a SkipBootDelay file in the data directory as a one-shot switch: the file is
        /// deleted when found, and a missing data directory or any file-system error counts as no
        /// skip.
        /// </summary>
        private static bool skipBootDelay()
        {
            string dataDir = getDataDir();
            if (String.IsNullOrEmpty(dataDir))
                return false;

            string pathBootCheckDisabled = Path.Combine(dataDir, "SkipBootDelay");
            try
            {
                if (!File.Exists(pathBootCheckDisabled))
                    return false;
                
                File.Delete(pathBootCheckDisabled);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /*
         * we need to ensure that services are running
         */
        private static bool running(string dataDir, string service, out string binaryPath)
        {
            // binaryPath is reset first so callers see null when the Running marker is absent or
            // the service is locked; true is returned only for a non-blank marker naming an
            // existing file after trimming and placeholder expansion.
            binaryPath = null;
            string filename = Path.Combine(dataDir, service, "Running");
            if (!File.Exists(filename))
                return false;

            // do not start services which are being installed
            if (File.Exists(Path.Combine(dataDir, service, ".lock")))
                return false;

            binaryPath = File.ReadAllText(filename);
            // A blank Running marker cannot name a binary, so it is deleted, which also drops its
            // attempt counter, and the service is no longer treated as one to keep running.
            if (String.IsNullOrEmpty(binaryPath) || String.IsNullOrEmpty(binaryPath.Trim()))
            {
                removeFile(filename);
                return false;
            }

            char s = Path.DirectorySeparatorChar;
            // Expands the percent-delimited placeholder to the executable directory with every
            // WatchDog path segment cut out. Example: if ExeDir returns C:\App\WatchDog\, the root
            // is C:\App, so a marker holding the placeholder followed by \Svc\svc.exe becomes
            // C:\App\Svc\svc.exe.
            string globalPath = OzFileManager.ExeDir().Replace(s + "WatchDog" + s, "");
            binaryPath = binaryPath.Trim().Replace("%OZEKI%", globalPath);

            // A missing exe is only logged; the marker is kept, so the same check and log repeat
            // on every pass until the file appears.
            if (!File.Exists(binaryPath))
            {
                OzLogger.Log(LogSource, LogLevel.Information, "Service keepalive failed. Required service exe not found for '" + service + "', missing '" + binaryPath + "'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recreates the list if the field is null; the same instance also serves as the lock
        /// object in startServiceNow.
        /// </summary>
        private static List<string> RunOnceCreated
        {
            get
            {
                return _runOnceCreated ?? (_runOnceCreated = new List<string>());
            }
        }

        /*
         *  create missing services
         */
        private static bool runOnce(string dataDir, string service, out string binaryPath)
        {
            // Every exit returns false, including a successful registration, so shouldServiceRun
            // always goes on to the Running check, which after success finds the Running file
            // written below.
            binaryPath = null;
            string filename = Path.Combine(dataDir, service, "RunOnce");

            if (!File.Exists(filename))
                return false;

            // do not start services which are being installed
            if (File.Exists(Path.Combine(dataDir, service, ".lock")))
                return false;

            binaryPath = File.ReadAllText(filename);
            // An empty RunOnce file is removed only once its creation time is over two minutes
            // old; example: created 10:00, it is kept at a 10:01 check and deleted at a 10:03
            // check.
            if (String.IsNullOrEmpty(binaryPath) || String.IsNullOrEmpty(binaryPath.Trim()))
            {
                DateTime time = DateTime.Now.AddMinutes(-2);
                DateTime created = File.GetCreationTime(filename);
                if (created < time)
                {
                    OzLogger.Log(LogSource, LogLevel.Warning, "Removing runonce command file because it is empty. '" + filename + "', created '" + created.ToString() + "', checked '" + DateTime.Now.ToString() + "'");
                    removeFile(filename);
                }

                return false;
            }

            // A RunOnce file that tooManyAttempts rejects stays on disk but is skipped on this and
            // later passes.
            if (tooManyAttempts(filename))
                return false;

            char s = Path.DirectorySeparatorChar;
            string globalPath = OzFileManager.ExeDir().Replace(s + "WatchDog" + s, "");
            binaryPath = binaryPath.Trim().Replace("%OZEKI%", globalPath);
            // The exe gets one more check after a 5-second wait, which blocks this background
            // thread; if it is still missing, the RunOnce file is kept so a later pass retries.
            if (!File.Exists(binaryPath))
            {
                Thread.Sleep(5000);
                if (!File.Exists(binaryPath))
                {
                    OzLogger.Log(LogSource, LogLevel.Information, "Service registration failed. Required service exe not found for '" + service + "', missing '" + binaryPath + "'");
                    return false;
                }
            }

            OzLogger.Log(LogSource, LogLevel.Information, "Requested: " + binaryPath);

            // Builds the wanted registration: service and display name both equal the data
            // subdirectory name, with an automatic start mode.
            OzWindowsService serviceClass = new OzWindowsService();
            serviceClass.ServiceName = service;
            serviceClass.DisplayName = service;
            serviceClass.BinaryPath = binaryPath;
            serviceClass.StartMode = ServiceStartMode.Automatic; 

            // An existing service goes through TryUpdate, which reinstalls only when the
            // configured path differs; otherwise a fresh install is tried. Either failure leaves
            // RunOnce in place for the next pass.
            if (OzServiceManager.Instance.IsInstalled(serviceClass))
            {
                if (!TryUpdate(serviceClass))
                {
                    OzLogger.Log(LogSource, LogLevel.Information, "Could not update '" + service + "', using path '" + binaryPath + "'");
                    return false;
                }
            }
            else if (!TryInstall(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Information, "Could not install '" + service + "', using path '" + binaryPath + "'");
                return false;
            }

            OzLogger.Log(LogSource, LogLevel.Information, "Service registration is OK for '" + service + "', using path '" + binaryPath + "'");
            // RunOnce is removed, with its attempt count, before Running is written, moving the
            // service from install-requested to keep-running; if writing Running fails, neither
            // marker remains.
            removeFile(filename);
        
            string newFile = Path.Combine(dataDir, service, "Running");
            string error;
            if (!OzFileManager.Touch(newFile, binaryPath, out error))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Could not create watchdog registration: '" + newFile + "'. " + error);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Deletes the file and forgets its attempt count; File.Delete does not throw for a missing
        /// file, but other IO errors reach the caller, and shouldServiceRun turns them into false.
        /// </summary>
        private static void removeFile(string file)
        {
            File.Delete(file);
            if (checkAttempts != null)
            {
                lock (checkAttempts)
                {
                    checkAttempts.Remove(file);
                }
            }
        }

        /// <summary>
        /// Attempt counts keyed by RunOnce file path, shared by timer-driven passes, the startup
        /// pass and state-change events, hence the locking.
        /// </summary>
        private static Dictionary<string, int> checkAttempts = new Dictionary<string, int>();

        /// <summary>
        /// Example: while the file was last accessed within the hour nothing is stored and the
        /// answer is false; once it is older, calls store 1 through 10 and return false, and the
        /// eleventh and later calls compute 11 and return true.
        /// </summary>
        private static bool tooManyAttempts(string file)
        {
            if (String.IsNullOrEmpty(file))
                return false;

            if (checkAttempts == null)
            {
                checkAttempts = new Dictionary<string, int>();
            }

            lock (checkAttempts)
            {
                if (!checkAttempts.ContainsKey(file))
                {
                    checkAttempts.Add(file, 0);
                }

                int attempts = checkAttempts[file];
                attempts++;

                // The increment is stored only for files last accessed more than an hour ago, so a
                // recently accessed file never builds up attempts.
                if (!isFileTooOld(file))
                    return false;

                if (attempts > 10)
                {
                    OzLogger.Log(LogSource, LogLevel.Error, "Too many attempts for service: " + file + ". WatchDog disabled for this service.");
                    return true;
                }

                checkAttempts[file] = attempts;
            }

            return false;
        }

        /// <summary>
        /// Judges age by last access time rather than creation or write time; example: accessed
        /// 09:30 and checked 11:00 gives true.
        /// </summary>
        private static bool isFileTooOld(string file)
        {
            FileInfo info = new FileInfo(file);
            return info.LastAccessTime < DateTime.Now.AddHours(-1);
        }

        /// <summary>
        /// TryQueryConfig fills serviceClass with the installed configuration, so the requested
        /// name and path are copied out first and written back before the reinstall.
        /// </summary>
        private static bool TryUpdate(OzWindowsService serviceClass)
        {
            string serviceName = serviceClass.ServiceName;
            string binaryPath = serviceClass.BinaryPath;

            if (!OzServiceManager.Instance.TryQueryConfig(serviceName, serviceClass))
                return false;

            OzLogger.Log(LogSource, LogLevel.Information, "Current: " + serviceClass.BinaryPath);
            // The comparison ignores case; example: installed C:\App\Svc.EXE and requested
            // c:\app\svc.exe count as equal, so nothing is reinstalled.
            if (serviceClass.BinaryPath.ToLowerInvariant() == binaryPath.ToLowerInvariant())
                return true;

            serviceClass.ServiceName = serviceName;
            serviceClass.DisplayName = serviceName;
            serviceClass.BinaryPath = binaryPath;


            OzLogger.Log(LogSource, LogLevel.Error, "Trying to update service path.");


            // An uninstall failure is tolerated only when the service turns out not to be
            // installed at all; if it is still installed, the update stops here.
            if (OzServiceManager.Instance.TryUninstall(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Information, "Service uninstalled successfully: " + serviceName);
            }
            else if (!OzServiceManager.Instance.IsInstalled(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service was not present: " + serviceName);
            }
            else
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service uninstallation failed: " + serviceName);
                return false;
            }

            if (TryInstall(serviceClass))
                return true;

            return false;
        }

        /// <summary>
        /// Always waits 8 seconds first, blocking the calling thread. After installing, it checks
        /// that the service exists, re-reads its configuration and rejects a Disabled start mode.
        /// </summary>
        private static bool TryInstall(OzWindowsService serviceClass)
        {
            OzLogger.Log(LogSource, LogLevel.Information, "Delaying for 8 seconds to allow previous service actions to complete for " + serviceClass.ServiceName);
            Thread.Sleep(8000);

            // also used for updating binary path
            if (OzServiceManager.Instance.IsInstalled(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Warning, "Service is already installed. No setup needed: " + serviceClass.ServiceName);
                return true;
            }

            OzLogger.Log(LogSource, LogLevel.Warning, "Service not found. Trying to install it: " + serviceClass.ServiceName + ", " + serviceClass.BinaryPath);
            if (!OzServiceManager.Instance.TryInstall(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service installation failed: " + serviceClass.ServiceName);
                return false;
            }

            if (!OzServiceManager.Instance.IsInstalled(serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service installation was not successfull: " + serviceClass.ServiceName);
                return false;
            }

            if (!OzServiceManager.Instance.TryQueryConfig(serviceClass.ServiceName, serviceClass))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service could not be installed: " + serviceClass.ServiceName);
                return false;
            }

            // StartMode here is whatever TryQueryConfig left in serviceClass after reading the
            // installed service.
            if (serviceClass.StartMode == ServiceStartMode.Disabled)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service could not installed: " + serviceClass.ServiceName);
                return false;
            }

            return true;
        }
        #region Command execution

        /// <summary>
        /// Called from Work; running the pass as a background job lets Start reach its wait without
        /// blocking on it.
        /// </summary>
        private static void executeCommandsInDataDir()
        {
            OzBackground.RunJobAsync("OzMain/executeCommandsInBackGround", executeCommandsInBackGround);
        }

        private static void executeCommandsInBackGround()
        {
            /*
             *  Register all services installed in Data subdirectory.
             *  This is because WatchDog will recover services which are not installed by itself
             */

            OzLogger.Log(LogSource, LogLevel.Debug, "Checking system health");

            // Unlike performHealthCheck, which the timer uses, this pass also applies StopOnce
            // commands, after each service's health check. It does not go through runHealthCheck,
            // so the healthCheckInProgress flag does not cover it.
            foreach (string service in getMonitoredServices())
            {
                performHealthCheckOfService(service);
                executeCommandsOnService(service);
            }
        }

        /// <summary>
        /// Blank StopOnce text is discarded; uninstall and stop are matched exactly and
        /// case-sensitively after trimming, and any other text is ignored. In each case the file is
        /// then deleted, so a command runs at most once. Errors here are not caught.
        /// </summary>
        private static void executeCommandsOnService(string service)
        {
            if (String.IsNullOrEmpty(service))
                return;

            string commandFile = Path.Combine(getDataDir(), service, "StopOnce");
            if (!File.Exists(commandFile))
                return;

            OzLogger.Log(LogSource, LogLevel.Debug, "Checking command to run on service");
            string command = File.ReadAllText(commandFile);
            if (String.IsNullOrEmpty(command) || String.IsNullOrEmpty(command.Trim()))
            {
                File.Delete(commandFile);
                return;
            }

            command = command.Trim();

            OzLogger.Log(LogSource, LogLevel.Error, "Service command: " + command);

            OzWindowsService serviceClass = new OzWindowsService();
            serviceClass.ServiceName = service;
            switch (command)
            {
                case "uninstall":
                    OzLogger.Log(LogSource, LogLevel.Information, "Uninstalling service: " + service);
                    OzServiceManager.Instance.TryUninstall(serviceClass);
                    break;
                case "stop":
                    OzLogger.Log(LogSource, LogLevel.Information, "Stopping service: " + service);
                    OzServiceManager.Instance.TryStop(serviceClass);
                    break;
            }
            File.Delete(commandFile);
        }
        #endregion

        #region Health checks of services

        // ensure that only one check is running at a time
        private static bool healthCheckInProgress = false;

        /*
         * this method is only used avoid multiple processes running on timer at the same time
         */
        private static void runHealthCheck()
        {
            // Every timer tick queues a new job; a tick that comes while a pass is still running
            // returns here, and the finally clears the flag even when a pass throws.
            if (healthCheckInProgress)
                return;

            healthCheckInProgress = true;

            try
            {
                performHealthCheck();
            }
            finally
            {
                healthCheckInProgress = false;
            }
        }

        /// <summary>
        /// Runs only health checks; StopOnce commands are applied by the startup pass alone.
        /// </summary>
        private static void performHealthCheck()
        {
            OzLogger.Log(LogSource, LogLevel.Debug, "Checking system health");

            foreach (string service in getMonitoredServices())
            {
                performHealthCheckOfService(service);
            }
        }

        private static void performHealthCheckOfService(string service)
        {
            if (string.IsNullOrEmpty(service))
                return;

            string serviceBinary;

            // Only services with a RunOnce or valid Running marker go on; shouldServiceRun may
            // itself install or update the service through runOnce before the status is read.
            if (!shouldServiceRun(service, out serviceBinary))
                return;

            OzWindowsService serviceClass = new OzWindowsService();
            serviceClass.ServiceName = service;
            serviceClass.BinaryPath = serviceBinary;

            ServiceControllerStatus status = OzServiceManager.Instance.GetServiceStatus(serviceClass);
            if (status == ServiceControllerStatus.Running)
                return;

            // Transitional states such as StartPending or StopPending are only logged and left
            // alone; only Stopped leads to a start attempt.
            if (status != ServiceControllerStatus.Stopped)
            {
                OzLogger.Log(LogSource, LogLevel.Warning, "Service not running: " + service + ", but it is not in stopped state. State: " + status.ToString());
                return;
            }

            startServiceNow(serviceClass);
        }

        /// <summary>
        /// Any exception from the marker handling, file IO errors included, becomes false, so one
        /// bad service directory does not end the whole pass.
        /// </summary>
        private static bool shouldServiceRun(string service, out string binaryPath)
        {
            string dataDir = getDataDir();
            binaryPath = null;
            if (String.IsNullOrEmpty(dataDir))
                return false;

            try
            {
                if (runOnce(dataDir, service, out binaryPath))
                    return true;

                if (running(dataDir, service, out binaryPath))
                    return true;
            }
            catch
            {
                return false;
            }

            return false;
        }

        #region start
        /// <summary>
        /// Overload for the state-change handler, which has only a service name and a binary path.
        /// </summary>
        private static void startServiceNow(string serviceName, string serviceBinary)
        {
            startServiceNow(new OzWindowsService() { ServiceName = serviceName, BinaryPath = serviceBinary });
        }

        /// <summary>
        /// On a failed start a RunOnce file is requested so a later pass reinstalls or repoints the
        /// service; RunOnceCreated, checked and updated under its own lock, allows this once per
        /// binary path, and a null or empty path never gets one.
        /// </summary>
        private static void startServiceNow(OzWindowsService svc)
        {
            OzLogger.Log(LogSource, LogLevel.Warning, "Service not running: " + svc.ServiceName + ". Trying to start it...");


            if (OzServiceManager.Instance.TryStart(svc))
            {
                OzLogger.Log(LogSource, LogLevel.Information, "Service started successfully: " + svc.ServiceName + ".");
            }
            else
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service startup failed: " + svc.ServiceName + ".");

                lock (RunOnceCreated)
                {
                    if (!String.IsNullOrEmpty(svc.BinaryPath) && !RunOnceCreated.Contains(svc.BinaryPath))
                    {
                        RunOnceCreated.Add(svc.BinaryPath);
                        createRunOnce(svc);
                    }
                }
            }
        }

        /// <summary>
        /// An existing RunOnce file is left untouched; otherwise the new file holds the binary
        /// path, which runOnce later reads, trims and expands.
        /// </summary>
        private static void createRunOnce(OzWindowsService svc)
        {
            OzLogger.Log(LogSource, LogLevel.Information, "Creating run once entry for: " + svc.ServiceName + ", using path: " + svc.BinaryPath);
            string runOnceCommand = Path.Combine(getDataDir(), svc.ServiceName, "RunOnce");
            if (File.Exists(runOnceCommand))
            {
                OzLogger.Log(LogSource, LogLevel.Warning, "Could not create run once entry for: " + svc.ServiceName + ". Run once file exists.");
                return;
            }

            string error;
            if (!OzFileManager.Touch(runOnceCommand, svc.BinaryPath, out error))
            {
                OzLogger.Log(LogSource, LogLevel.Warning, "Could not create run once file for: " + svc.ServiceName + ". " + error);
            }
        }
        #endregion start
        #endregion Health checks of services

        #region service common services and functions
        /// <summary>
        /// Each subdirectory of the data directory is a service name; empty ones are pruned from
        /// the list and the disk before returning, and a null data directory yields an empty list.
        /// </summary>
        private static List<string> getMonitoredServices()
        {
            string dataDir = getDataDir();
            if (String.IsNullOrEmpty(dataDir))
                return new List<string>();

            List<string> subdirs = OzFileManager.ListSubDirs(dataDir);
            removeEmptyDirs(dataDir, subdirs);

            return subdirs;
        }

        /// <summary>
        /// Loops over a ToList copy so the original list can be edited inside the loop. Deletion
        /// errors are ignored, and the service is dropped from the list either way.
        /// </summary>
        private static void removeEmptyDirs(string dataDir, List<string> subdirs)
        {
            foreach (string serviceName in subdirs.ToList())
            {
                if (String.IsNullOrEmpty(serviceName) || serviceName == "." || serviceName == "..")
                    continue;

                string serviceDataDir = Path.Combine(dataDir, serviceName);

                if (OzFileManager.ListFiles(serviceDataDir).Count == 0)
                {
                    OzLogger.Log(LogSource, LogLevel.Warning, "Service data dir is empty. Service monitoring disabled for this service: " + serviceName);
                    subdirs.Remove(serviceName);
                    string error;
                    OzFileManager.DeleteDirIfExists(serviceDataDir, out error);
                }
            }
        }

        /// <summary>
        /// Cached once the data directory has been created or confirmed; a failure leaves it null
        /// so the next call tries again.
        /// </summary>
        private static string serviceDataDir = null;

        /// <summary>
        /// On failure Stop is queued as a background job and null is returned; callers treat null
        /// as nothing to do.
        /// </summary>
        private static string getDataDir()
        {
            if (!String.IsNullOrEmpty(serviceDataDir))
                return serviceDataDir;

            string folder = Path.Combine(OzFileManager.ExeDir(), "Data");

            string error;
            if (!OzFileManager.CreateDirIfNE(folder, out error))
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Service data dir access failed: " + folder + ". " + error);
                OzBackground.RunJobAsync("OzMain/getDataDir", Stop);
                return null;
            }

            serviceDataDir = folder;
            return serviceDataDir;
        }
        #endregion

        #region pending installs
        /// <summary>
        /// Queued as a background job so the state-change handler returns without waiting on file
        /// replacement.
        /// </summary>
        private static void doPendingInstallsInBackground()
        {
            OzBackground.RunJobAsync("OzMain/PerformPendingInstalls", doPendingInstalls);
        }

        private static void doPendingInstalls()
        {
            ReplaceOldFilesWithNewOnes();
        }

        /// <summary>
        /// Applies the file replacements listed in install.txt in the install directory; without
        /// install.txt it returns without logging.
        /// </summary>
        public static void ReplaceOldFilesWithNewOnes()
        {
            string installDir = OzFileManager.InstallDir();
            string installTxtPath = Path.Combine(installDir, "install.txt");
            if (!File.Exists(installTxtPath))
                return;
            
            OzLogger.Log(LogSource, LogLevel.Information, "Install jobs found in install.txt");
            lockAndProcessInstallTxt(installDir, installTxtPath);
        }

        private static void lockAndProcessInstallTxt(string installDir, string installTxtPath)
        {
            try
            {
                // FileShare.None makes the open stream act as a lock across processes: a second
                // process gets an IOException and waits instead of applying the list twice.
                using (FileStream stream = new FileStream(installTxtPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    List<string> installTxtLinesNew;
                    renameFiles(OzFileManager.readTxtLines(stream), out installTxtLinesNew);
                    // When no line is left to retry, the whole install directory, install.txt
                    // included, is deleted; otherwise only the failed lines are written back
                    // through the same open stream.
                    if (installTxtLinesNew.Count == 0) // everything was renamed
                    {
                        // The stream is closed before the recursive delete because install.txt
                        // lives inside the directory being deleted.
                        stream.Close();
                        Directory.Delete(installDir, true);
                        return;
                    }

                    OzFileManager.writeLinesToStream(stream, installTxtLinesNew);
                    stream.Close();
                }
            }
            catch (IOException) // if another process is busy doing renames with install.txt, try again in 10 seconds
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Install jobs are performed by another process. Waiting for 10 seconds.");
                WaitUntilInstallTxtProcessed(installTxtPath);

                OzLogger.Log(LogSource, LogLevel.Error, "Install jobs are completed by another process.");
                return;
            }
            catch (Exception e)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Install jobs cannot be completed. " + e.Message);
                return;
            }
        }

        /// <summary>
        /// Each line must be two double-quoted paths separated by one space, temp path first.
        /// Example: "C:\Inst\a.dll.new" "C:\App\a.dll" deletes C:\App\a.dll if present and moves
        /// the temp file into its place. Lines that do not match, or whose temp file is gone, are
        /// dropped; only lines whose delete or move threw are kept.
        /// </summary>
        private static void renameFiles(List<string> installTxtLines, out List<string> installTxtLinesNew)
        {
            installTxtLinesNew = new List<string>();

            Regex regex = new Regex("^\"(?<TempPath>.*)\" \"(?<OriginalPath>.*)\"$");
            foreach (string installTxtLine in installTxtLines)
            {
                OzLogger.Log(LogSource, LogLevel.Information, "Processing install job " + installTxtLine);
                Match oldAndNew = regex.Match(installTxtLine);
                if (!oldAndNew.Success) // faulty line
                    continue;

                string tempPath = oldAndNew.Groups["TempPath"].Value;
                if (!File.Exists(tempPath))
                    continue;

                string originalPath = oldAndNew.Groups["OriginalPath"].Value;
                try
                {
                    if (File.Exists(originalPath))
                        File.Delete(originalPath);

                    File.Move(tempPath, originalPath);
                }
                catch (Exception e)
                {
                    OzLogger.Log(LogSource, LogLevel.Error, "Error while processing install job " + installTxtLine + ". " + e.Message);
                    installTxtLinesNew.Add(installTxtLine); // failed to rename original file, will try to process this file next time
                }
            }
        }

        /// <summary>
        /// Polls every 200 ms and returns as soon as install.txt is gone or opens exclusively, or
        /// after 10,000 ms of failed opens, which is 50 attempts; it never processes the file
        /// itself.
        /// </summary>
        private static void WaitUntilInstallTxtProcessed(string installTxtPath)
        {
            int waited = 0;
            while(File.Exists(installTxtPath) && waited < 10000) // wait until install.txt no longer exists, or for some reason is not being cleared by other process
            {
                try
                {
                    File.Open(installTxtPath, FileMode.Open, FileAccess.Read, FileShare.None).Close();
                }
                catch (IOException) // still locked by another process
                {
                    Thread.Sleep(200);
                    waited += 200;
                    continue;
                }

                break;
            }
        }
        #endregion

        #region service state

        /// <summary>
        /// Acts only on Stopped events: a service whose name starts with the fixed prefix triggers
        /// pending installs, and any service that should run is restarted at once instead of at the
        /// next tick. This path does not consult isBootInProgress.
        /// </summary>
        private static void OzServiceMonitor_OnServiceStateChange(object sender, OzServiceStateArgs e)
        {
            OzLogger.Log(LogSource, LogLevel.Debug, "Service state changed. " + e.ServiceName + " " + e.ServiceState.ToString());
            if (e.ServiceState == OzServiceState.Stopped && e.ServiceName.StartsWith("Ozeki"))
            {
                doPendingInstallsInBackground();
            }

            string serviceBinary;
            if (e.ServiceState == OzServiceState.Stopped && shouldServiceRun(e.ServiceName, out serviceBinary))
            {
                startServiceNow(e.ServiceName, serviceBinary);
            }
        }

        /// <summary>
        /// Keeps startServiceEventMonitor from subscribing the handler twice.
        /// </summary>
        private static bool _isServiceEventMonitorStarted = false;

        /// <summary>
        /// The handler is subscribed before the monitor starts so early events reach it; the start
        /// itself runs as a background job and its failures are only logged.
        /// </summary>
        private static void startServiceEventMonitor()
        {
            if (_isServiceEventMonitorStarted)
                return;

            _isServiceEventMonitorStarted = true;
            OzServiceMonitor.Instance.OnServiceStateChange += OzServiceMonitor_OnServiceStateChange;
            OzBackground.RunJobAsync("OzMain/Work", startMonitor);
        }

        private static void startMonitor()
        {
            try
            {
                OzServiceMonitor.Instance.Start();
            }
            catch (Exception exc)
            {
                OzLogger.Log(LogSource, LogLevel.Error, "Could not start service event monitor. " + exc.Message);
            }
        }

        /// <summary>
        /// Clears the flag before unsubscribing and swallows all errors so Stop still goes on to
        /// stop the timer.
        /// </summary>
        private static void stopServiceEventMonitor()
        {
            _isServiceEventMonitorStarted = false;
            try
            {
                OzServiceMonitor.Instance.OnServiceStateChange -= OzServiceMonitor_OnServiceStateChange;
                OzServiceMonitor.Instance.Stop();
            }
            catch
            {
            }
        }
        #endregion

        #region timer health check
        /// <summary>
        /// Non-null while checks are scheduled; stopTimerHealthCheck sets it to null under sync,
        /// and the callback checks it again under the same lock.
        /// </summary>
        private static System.Threading.Timer timerHealthCheck = null;

        private static void startTimerHealthCheck()
        {
            // First tick after 1 second, then every 15 seconds, each on a thread-pool thread.
            timerHealthCheck = new System.Threading.Timer(checkHealth, null, 1000, 15000);
        }

        /// <summary>
        /// The unlocked null test skips the lock cheaply; the locked one ensures no job is queued
        /// after stopTimerHealthCheck has disposed the timer. During the boot window ticks do
        /// nothing. All exceptions are swallowed so none escapes on the timer thread.
        /// </summary>
        private static void checkHealth(Object stateInfo)
        {
            try
            {
                if (timerHealthCheck == null)
                    return;

                lock (sync)
                {
                    if (timerHealthCheck == null)
                        return;

                    if (isBootInProgress())
                        return;
                    
                    OzBackground.RunJobAsync("OzMain/checkHealth", runHealthCheck);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Disposes the timer and clears the field under sync, so a tick already waiting on the
        /// lock sees null and queues nothing.
        /// </summary>
        private static void stopTimerHealthCheck()
        {
            try
            {
                if (timerHealthCheck == null)
                    return;

                lock (sync)
                {
                    if (timerHealthCheck == null)
                        return;

                    timerHealthCheck.Dispose();
                    timerHealthCheck = null;
                }
            }
            catch
            {
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Set by Start and cleared by Stop, making Stop do nothing before Start and on repeated
        /// calls.
        /// </summary>
        private static bool started = false;
        /// <summary>
        /// Created in Start before Work starts the timer; lock on a null object throws, so the
        /// timer and stop paths depend on that order.
        /// </summary>
        private static object sync;
        /// <summary>
        /// Set in Work; the five-minute boot window is measured from it.
        /// </summary>
        private static DateTime StartupTime;
        /// <summary>
        /// Start blocks on this event until Stop sets it.
        /// </summary>
        public static ManualResetEvent StopEvent;

        public const string LogSource = "StartService";

        /// <summary>
        /// Blocks the calling thread until Stop runs, whether called directly or queued by
        /// getDataDir after a data directory failure.
        /// </summary>
        public static void Start()
        {
            OzLogger.Log(LogSource, LogLevel.Information, "Main process started");
            OzLogger.Log(LogSource, LogLevel.Information, "Using directory: " + OzFileManager.ExeDir());

            started = true;
            StopEvent = new ManualResetEvent(false);
            sync = new object();
            Work();

            StopEvent.WaitOne();
            OzLogger.Log(LogSource, LogLevel.Information, "Main process stopped");
        }

        

        private static void Work()
        {
            // Set before the timer starts so the boot window counts from this point.
            StartupTime = DateTime.Now;
            

            startTimerHealthCheck();
            startServiceEventMonitor();

            executeCommandsInDataDir();
        }

        /// <summary>
        /// Stops the event monitor, then disposes the timer, then releases Start; a pass already
        /// running as a background job is not cancelled.
        /// </summary>
        public static void Stop()
        {
            if (!started)
                return;

            started = false;
            OzLogger.Log(LogSource, LogLevel.Information, "Main process stopping...");
            stopServiceEventMonitor();
            stopTimerHealthCheck();

            if (StopEvent != null)
                StopEvent.Set();
        }
        #endregion
    }
}
