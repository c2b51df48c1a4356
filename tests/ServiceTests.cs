using System;
using System.IO;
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
            var binary = new ExeCopy();
            var service = new OzWindowsService { ServiceName = serviceName, BinaryPath = binary.Exe };
            Assert.True(OzLinuxServiceManager.Instance.TryInstall(service));
            if (start) OzLinuxServiceManager.Instance.TryStart(service);
            if (watchdog != null) File.WriteAllText(dataFile(watchdog, serviceName, "Running"), binary.Exe);
            return binary;
        }

        private static string dataFile(ExeCopy watchdog, string serviceName, string file)
        {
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
                    Assert.Contains("\nNAME=velvefen\n", script);
                    Assert.Contains("\nNAME_CC=VelveFen\n", script);
                    Assert.Contains("\nBINARY_PATH=" + exe.Exe + "\n", script);

                    exe.Run("/start");
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("velvefen") == "+", 30));
                    Assert.True(ExeCopy.WaitFor(() => exe.Log.Contains("Main process started"), 30));
                    Assert.Contains("Starting. /linux", exe.Log);

                    exe.Run("/stop");
                    Assert.Equal("-", ExeCopy.Status("velvefen"));

                    exe.Run("/uninstall");
                    Assert.False(File.Exists("/etc/init.d/velvefen"));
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
            using (var watchdog = new ExeCopy("WatchDog"))
            {
                try
                {
                    // The placeholder stands for the exe's folder less its trailing WatchDog folder.
                    string binary = Path.Combine(watchdog.Root, "Service", "VelveFen.exe");
                    Directory.CreateDirectory(Path.GetDirectoryName(binary));
                    File.Copy(watchdog.Exe, binary);
                    File.WriteAllText(dataFile(watchdog, "VfRegisterTest", "RunOnce"), "%OZEKI%/Service/VelveFen.exe");
                    Directory.CreateDirectory(Path.Combine(watchdog.Dir, "Data", "VfEmptyTest"));

                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vfregistertest") == "+", 60));
                    }
                    Assert.Contains("\nBINARY_PATH=" + binary + "\n", File.ReadAllText("/etc/init.d/vfregistertest"));
                    Assert.False(File.Exists(dataFile(watchdog, "VfRegisterTest", "RunOnce")));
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
            using (var watchdog = new ExeCopy())
            using (var binary = installWatched(watchdog, "OzekiKeepTest", false))
            {
                try
                {
                    Assert.Equal("-", ExeCopy.Status("ozekikeeptest"));
                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "+", 30));
                        Thread.Sleep(12000);
                        OzLinuxServiceManager.RunBashCommand("pkill -f '" + binary.Exe + "'");
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "-", 10));
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekikeeptest") == "+", 30));
                    }
                }
                finally
                {
                    ExeCopy.RemoveService("ozekikeeptest");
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
                    File.WriteAllText(dataFile(watchdog, "VfStopTest", "StopOnce"), "stop");
                    File.WriteAllText(dataFile(watchdog, "VfUninstallTest", "StopOnce"), "uninstall\n");
                    Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vfstoptest") == "+" && ExeCopy.Status("vfuninstalltest") == "+", 30));

                    using (new ConsoleRun(watchdog, "/run"))
                    {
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
            string saved = Environment.GetEnvironmentVariable("ProgramW6432");
            using (var watchdog = new ExeCopy())
            using (installWatched(watchdog, "OzekiMonitorTest", true))
            {
                try
                {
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
                        OzLinuxServiceManager.RunBashCommand("service ozekimonitortest stop");
                        Assert.True(ExeCopy.WaitFor(() => watchdog.Log.Contains("Service state change for service OzekiMonitorTest. Stopped"), 30));
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("ozekimonitortest") == "+", 30));
                        Assert.True(ExeCopy.WaitFor(() => !Directory.Exists(install), 10));
                    }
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
                    string skip = Path.Combine(watchdog.Dir, "Data", "SkipBootDelay");
                    File.WriteAllText(skip, "");
                    using (new ConsoleRun(watchdog, "/run"))
                    {
                        Assert.True(ExeCopy.WaitFor(() => !File.Exists(skip) && ExeCopy.Status("vftimedtest") == "+", 30));
                        OzLinuxServiceManager.RunBashCommand("pkill -f '" + binary.Exe + "'");
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vftimedtest") == "-", 10));
                        Assert.True(ExeCopy.WaitFor(() => ExeCopy.Status("vftimedtest") == "+", 40));
                    }
                }
                finally
                {
                    ExeCopy.RemoveService("vftimedtest");
                }
            }
        }
    }
}
