/*
 * Runs the copied exe end to end: /help output, a console run with and without /debug that Enter
 * ends, and a start under mono-service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace VelveFen.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpPrintsTheOptions()
        {
            using (var exe = new ExeCopy())
            {
                string output = exe.Run("/help");
                Assert.Contains("watchdog v", output);
                Assert.Contains("Command line options:", output);
                Assert.Contains("/uninstall", output);
            }
        }

        [Fact]
        public void ConsoleRunStartsTheWatchdogAndEnterStopsIt()
        {
            using (var exe = new ExeCopy())
            {
                // The same copy serves both runs, so the log checked at the end holds the entries
                // from both.
                foreach (bool debug in new[] { false, true })
                {
                    // Without /debug an empty argument is passed, which Start turns into a
                    // trailing space.
                    using (var run = new ConsoleRun(exe, "/run", debug ? "/debug" : ""))
                    {
                        // The test waits for the "Using directory" line, then gives the run a
                        // second before sending Enter.
                        Assert.True(ExeCopy.WaitFor(() => run.Screen.Contains("Using directory"), 30));
                        Thread.Sleep(1000);
                        Assert.True(run.Stop());
                        Assert.Contains("Main process started", run.Screen);
                        Assert.Contains("Main process stopping", run.Screen);
                        // Lines marked " DEBU " must appear exactly when /debug was given.
                        Assert.Equal(debug, run.Screen.Contains(" DEBU "));
                    }
                }
                Assert.Contains("Main process started", exe.Log);
            }
        }

        [Fact]
        public void MonoServiceStartsTheWatchdogThroughStartService()
        {
            using (var exe = new ExeCopy())
            {
                string lockFile = Path.Combine(exe.Dir, "service.lock");
                // -l names the lock file that receives the daemon's process id, and -d sets its
                // working directory. WaitForExit waits only for the launcher to return.
                Process.Start("mono-service", "-l:" + lockFile + " -d:" + exe.Dir + " VelveFen.exe").WaitForExit();
                try
                {
                    Assert.True(ExeCopy.WaitFor(() => exe.Log.Contains("Main process started"), 30));
                    Assert.Contains("Windows service startup initiated", exe.Log);
                }
                finally
                {
                    // Kills the daemon by the process id in the lock file, after waiting up to 5 s
                    // for the file to be non-empty.
                    if (ExeCopy.WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "", 5))
                        Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())).Kill();
                }
            }
        }
    }
}
