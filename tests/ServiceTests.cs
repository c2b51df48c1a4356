/*
 * Drives the Linux service code against real init scripts: installing the program itself, the
 * watchdog's Data folder files (RunOnce, Running, StopOnce, .lock, SkipBootDelay), and
 * OzLinuxServiceManager and OzServiceMonitorLinux called directly. Watched services are further
 * copies of the same exe made by installWatched, each with its own root, so disposing a copy ends
 * its process. Results are read through ExeCopy.Status, and the tests expect init script names to
 * be the lowercased service names. Every finally block calls RemoveService for each name the test
 * may have created, so a failed assertion leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Ozeki;
using Xunit;

namespace VelveFen.Tests
{
    // Real init scripts in /etc/init.d, as root; each test removes what it installs and starts.
    public class ServiceTests
    {
        // Installs a copy of the exe as the init script `name`, started or not, and lists it in the watchdog's Data.
        private static ExeCopy installWatched(ExeCopy watchdog, string serviceName, bool start)
        {
            // The caller owns the returned copy; disposing it kills the service's process and
            // deletes its folder.
            var binary = new ExeCopy();
            var service = new OzWindowsService { ServiceName = serviceName, BinaryPath = binary.Exe };
            Assert.True(OzLinuxServiceManager.Instance.TryInstall(service));
            // The result of TryStart is not checked; callers wait for the status instead.
            if (start) OzLinuxServiceManager.Instance.TryStart(service);
            // A null watchdog skips the Running file, so the service is installed but never listed
            // for the watchdog.
            if (watchdog != null) File.WriteAllText(dataFile(watchdog, serviceName, "Running"), binary.Exe);
            return binary;
        }

        private static string dataFile(ExeCopy watchdog, string serviceName, string file)
        {
            // Creates Data/<service name> on demand, so callers only name the file.
            Directory.CreateDirectory(Path.Combine(watchdog.Dir, "Data", serviceName));
            return Path.Combine(watchdog.Dir, "Data", serviceName, file);
        }

        [Fact]
        public void InstallStartStopAndUninstallTheProgramAsAService()
        {
            using (var exe = new ExeCopy())
            {
                try
                {
                    exe.Run("/install");
                    string script = File.ReadAllText("/etc/init.d/velvefen");
                    // Matching with "\n" on both sides makes each assertion cover a whole line of
                    // the script: NAME lowercased, NAME_CC as written, BINARY_PATH single-quoted.
                    Assert.Contains("\nNAME=velvefen\n", script);
                    Assert.Contains("\nNAME_CC=VelveFen\n", script);
                    Assert.Contains("\nBINARY_PATH='" + exe.Exe + "'\n", script);

                    exe.Run("/start");
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("velvefen") == "+", 30));
                    Assert.True(ExeCopy.WaitFor(() => exe.Log.Contains("Main process started"), 30));
                    // Besides the status, the log must show the start through the init script with
                    // "Starting. /linux".
                    Assert.Contains("Starting. /linux", exe.Log);

                    exe.Run("/stop");
                    // Checked once, without WaitFor, so the status must already read "-" when
                    // /stop returns.
                    Assert.Equal("-", ExeCopy.Status("velvefen"));

                    exe.Run("/uninstall");
                    Assert.False(File.Exists("/etc/init.d/velvefen"));
                    // Null means the script is no longer listed at all, not just stopped.
                    Assert.Null(ExeCopy.Status("velvefen"));
                }
                finally
                {
                    ExeCopy.RemoveService("velvefen");
                }
            }
        }

        [Fact]
        public void RunOnceRegistersAndStartsTheServiceAndEmptyFoldersAreRemoved()
        {
            // Dir is Root/WatchDog. With Root at /tmp/velvefen.abc.def,
            // "%OZEKI%/Service/VelveFen.exe" should expand to
            // /tmp/velvefen.abc.def/Service/VelveFen.exe.
            using (var watchdog = new ExeCopy("WatchDog"))
            {
                try
                {
                    // The placeholder stands for the exe's folder less its trailing WatchDog folder.
                    string binary = Path.Combine(watchdog.Root, "Service", "VelveFen.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(binary));
                    File.Copy(watchdog.Exe, binary);
                    File.WriteAllText(dataFile(watchdog, "VfRegisterTest", "RunOnce"), "%OZEKI%/Service/VelveFen.exe");
                    // An empty service folder that the run is expected to delete.
                    Directory.CreateDirectory(Path.Combine(watchdog.Dir, "Data", "VfEmptyTest"));

                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        // Waits while the watchdog runs; leaving the using block sends Enter.
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vfregistertest") == "+", 60));
                    }
                    Assert.Contains("\nBINARY_PATH='" + binary + "'\n", File.ReadAllText("/etc/init.d/vfregistertest"));
                    Assert.False(File.Exists(dataFile(watchdog, "VfRegisterTest", "RunOnce")));
                    // The RunOnce file is replaced by Running, which holds the expanded path. Trim
                    // tolerates a trailing newline.
                    Assert.Equal(binary, File.ReadAllText(dataFile(watchdog, "VfRegisterTest", "Running")).Trim());
                    Assert.False(Directory.Exists(Path.Combine(watchdog.Dir, "Data", "VfEmptyTest")));
                }
                finally
                {
                    ExeCopy.RemoveService("vfregistertest");
                }
            }
        }

        [Fact]
        public void WatchedServiceIsStartedAndStartedAgainWhenEnded()
        {
            // Three copies: the watchdog and two watched services, both installed but not started.
            // The first copy's exe is reused as the RunOnce target of a third service.
            using (var watchdog = new ExeCopy())
            using (var binary = installWatched(watchdog, "OzekiKeepTest", false))
            using (installWatched(watchdog, "VfLockedTest", false))
            {
                try
                {
                    // A folder holding a .lock is being installed: its service is neither started nor registered.
                    File.WriteAllText(dataFile(watchdog, "VfLockedTest", ".lock"), "");
                    // The RunOnce file would register this service if the folder did not also hold
                    // a .lock.
                    File.WriteAllText(dataFile(watchdog, "VfLockedNewTest", "RunOnce"), binary.Exe);
                    File.WriteAllText(dataFile(watchdog, "VfLockedNewTest", ".lock"), "");
                    // Baseline check: the service is stopped before the watchdog runs, so a "+"
                    // later can only come from the watchdog.
                    Assert.Equal("-", ExeCopy.Status("ozekikeeptest"));
                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "+", 30));
                        // Lets the watchdog run for 12 s before the kill.
                        Thread.Sleep(12000);
                        // Kills the service's mono process by its exe path. The status must drop
                        // to "-" and then return to "+" without the test starting it.
                        OzLinuxServiceManager.RunBashCommand("pkill -f '" + binary.Exe + "'");
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "-", 10));
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "+", 30));
                    }
                    // The locked service stays stopped, and the locked new one never gets an init
                    // script.
                    Assert.Equal("-", ExeCopy.Status("vflockedtest"));
                    Assert.False(File.Exists("/etc/init.d/vflockednewtest"));
                }
                finally
                {
                    ExeCopy.RemoveService("ozekikeeptest");
                    ExeCopy.RemoveService("vflockedtest");
                    ExeCopy.RemoveService("vflockednewtest");
                }
            }
        }

        [Fact]
        public void StopOnceStopsOrUninstallsTheServiceAndIsDeleted()
        {
            using (var watchdog = new ExeCopy())
            using (installWatched(null, "VfStopTest", true))
            using (installWatched(null, "VfUninstallTest", true))
            {
                try
                {
                    // No Running files were written for these services, so only StopOnce asks the
                    // watchdog to act. "stop" stops the service, and "uninstall" with a trailing
                    // newline must still be read as an uninstall.
                    File.WriteAllText(dataFile(watchdog, "VfStopTest", "StopOnce"), "stop");
                    File.WriteAllText(dataFile(watchdog, "VfUninstallTest", "StopOnce"), "uninstall\n");
                    // Both services must be running before the watchdog starts, so that the stop
                    // and the uninstall are its doing.
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vfstoptest") == "+" && ExeCopy.Status("vfuninstalltest") == "+", 30));

                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        // The run counts as done once both StopOnce files are deleted; their
                        // effects are checked after Enter.
                        Assert.True(ExeCopy.WaitFor(() => !File.Exists(dataFile(watchdog, "VfStopTest", "StopOnce"))
                            && !File.Exists(dataFile(watchdog, "VfUninstallTest", "StopOnce")), 60));
                    }
                    Assert.Equal("-", ExeCopy.Status("vfstoptest"));
                    Assert.False(File.Exists("/etc/init.d/vfuninstalltest"));
                }
                finally
                {
                    ExeCopy.RemoveService("vfstoptest");
                    ExeCopy.RemoveService("vfuninstalltest");
                }
            }
        }

        [Fact]
        public void StoppedServiceIsReportedStartedAgainAndPendingInstallsAreDone()
        {
            // Saved before the copies are made, so the finally block can restore it.
            string saved = Environment.GetEnvironmentVariable("ProgramW6432");
            using (var watchdog = new ExeCopy())
            using (installWatched(watchdog, "OzekiMonitorTest", true))
            {
                try
                {
                    // The child process inherits this variable, so the watchdog's InstallDir
                    // resolves under this copy's root, as in PendingInstallTests.
                    Environment.SetEnvironmentVariable("ProgramW6432", watchdog.Root);
                    string install = OzFileManager.InstallDir();
                    Directory.CreateDirectory(install);
                    File.WriteAllText(Path.Combine(install, "app.new"), "new");
                    File.WriteAllText(Path.Combine(install, "install.txt"),
                        "\"" + Path.Combine(install, "app.new") + "\" \"" + Path.Combine(watchdog.Root, "app.exe") + "\"");
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekimonitortest") == "+", 30));

                    using (new ConsoleRun(watchdog, "/run", "/debug"))
                    {
                        Thread.Sleep(12000);
                        // Stops the service behind the watchdog's back. The log must then report
                        // the Stopped state change, and the service must come back up.
                        OzLinuxServiceManager.RunBashCommand("service ozekimonitortest stop");
                        Assert.True(ExeCopy.WaitFor(() => watchdog.Log.Contains("Service state change for service OzekiMonitorTest. Stopped"), 30));
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekimonitortest") == "+", 30));
                        // The install folder disappearing means the watchdog carried out the
                        // pending install during this run.
                        Assert.True(ExeCopy.WaitFor(() => !Directory.Exists(install), 10));
                    }
                    // Checked after Enter, which sends the watchdog its Enter to end the run.
                    Assert.Equal("new", File.ReadAllText(Path.Combine(watchdog.Root, "app.exe")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ProgramW6432", saved);
                    ExeCopy.RemoveService("ozekimonitortest");
                }
            }
        }

        [Fact]
        public void SkipBootDelayKeepsTheTimedChecksRunning()
        {
            using (var watchdog = new ExeCopy())
            using (var binary = installWatched(watchdog, "VfTimedTest", false))
            {
                try
                {
                    // SkipBootDelay sits directly in Data, not in a service folder, and the run is
                    // expected to delete it.
                    string skip = Path.Combine(watchdog.Dir, "Data", "SkipBootDelay");
                    File.WriteAllText(skip, "");
                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        // The file must be gone and the service started within 30 s of launch.
                        Assert.True(ExeCopy.WaitFor(() => !File.Exists(skip) && ExeCopy.Status("vftimedtest") == "+", 30));
                        OzLinuxServiceManager.RunBashCommand("pkill -f '" + binary.Exe + "'");
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vftimedtest") == "-", 10));
                        // A second start within 40 s shows the timed checks still run after the
                        // skipped delay.
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vftimedtest") == "+", 40));
                    }
                }
                finally
                {
                    ExeCopy.RemoveService("vftimedtest");
                }
            }
        }

        [Fact]
        public void StatusIsThatOfTheNamedServiceAlone()
        {
            // The running service's name ends with the name of the stopped one installed below,
            // which tests that names are not matched by suffix.
            using (var binary = installWatched(null, "XVfSuffixTest", true))
            {
                try
                {
                    var service = new OzWindowsService { ServiceName = "VfSuffixTest", BinaryPath = binary.Exe };
                    Assert.True(OzLinuxServiceManager.Instance.TryInstall(service));
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("xvfsuffixtest") == "+", 30));
                    // "xvfsuffixtest" is running, yet GetServiceStatus for "VfSuffixTest" must
                    // report Stopped.
                    Assert.Equal(ServiceControllerStatus.Stopped, OzLinuxServiceManager.Instance.GetServiceStatus(service));
                }
                finally
                {
                    ExeCopy.RemoveService("xvfsuffixtest");
                    ExeCopy.RemoveService("vfsuffixtest");
                }
            }
        }

        [Fact]
        public void InitScriptGivesBackABinaryPathWithHyphensUnderscoresAndSpaces()
        {
            // The path contains a space, hyphens and an underscore. Only a script is written here,
            // nothing is started, so deleting the file is the whole cleanup.
            var service = new OzWindowsService { ServiceName = "VfPathTest", BinaryPath = "/opt/velve fen/my-service_1.exe" };
            try
            {
                // Writes the generated script directly, without TryInstall.
                OzLinuxServiceManager.WriteTextOnLinux("/etc/init.d/vfpathtest", OzLinuxServiceManager.CreateServiceScript(service));
                var queried = new OzWindowsService();
                // The query uses the service name as written, while the script file name is
                // lowercase.
                Assert.True(OzLinuxServiceManager.Instance.TryQueryConfig("VfPathTest", queried));
                Assert.Equal(service.BinaryPath, queried.BinaryPath);
            }
            finally
            {
                File.Delete("/etc/init.d/vfpathtest");
            }
        }

        [Fact]
        public void MonitorStoppedByAHandlerFinishesThePollQuietly()
        {
            var monitor = new OzServiceMonitorLinux();
            int events = 0;
            // The handler stops the monitor on the first event only. Interlocked is used because
            // the handler runs on the monitor's thread while the test reads the count.
            monitor.OnServiceStateChange += (s, e) => { if (Interlocked.Increment(ref events) == 1) monitor.Stop(); };
            try
            {
                monitor.Start();
                Thread.Sleep(3000);
                // New since the first poll: the second is compared after the first one's handler stopped the monitor.
                foreach (string name in new[] { "OzekiRaceOneTest", "OzekiRaceTwoTest" })
                    Assert.True(OzLinuxServiceManager.Instance.TryInstall(new OzWindowsService { ServiceName = name, BinaryPath = "/tmp/velvefen.race/VelveFen.exe" }));
                // Both events must arrive even though the first one's handler stopped the monitor.
                Assert.True(ExeCopy.WaitFor(() => events == 2, 20));
            }
            finally
            {
                // Stop is called again in case an assertion failed before the handler ran.
                monitor.Stop();
                ExeCopy.RemoveService("ozekiraceonetest");
                ExeCopy.RemoveService("ozekiracetwotest");
            }
        }

        [Fact]
        public void EqualServicesHaveEqualHashCodes()
        {
            var first = new OzWindowsService { ServiceName = "VfHash", DisplayName = "VfHash" };
            var second = new OzWindowsService { ServiceName = "VfHash", DisplayName = "VfHash" };
            // Two distinct instances with equal fields must collapse into one set entry, which
            // needs Equals and GetHashCode to agree.
            Assert.Single(new HashSet<OzWindowsService> { first, second });
        }
    }
}
