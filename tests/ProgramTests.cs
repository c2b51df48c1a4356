using System;
using System.Diagnostics;
using System.IO;
using System.Text;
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
                foreach (bool debug in new[] { false, true })
                {
                    var output = new StringBuilder();
                    Func<string> screen = () => { lock (output) return output.ToString(); };
                    using (var process = exe.Start(output, "/run", debug ? "/debug" : ""))
                    {
                        try
                        {
                            Assert.True(ExeCopy.WaitFor(() => screen().Contains("Using directory"), 30));
                            Thread.Sleep(1000);
                            process.StandardInput.WriteLine();
                            Assert.True(process.WaitForExit(30000));
                            process.WaitForExit();
                        }
                        finally
                        {
                            if (!process.HasExited) process.Kill();
                        }
                    }
                    Assert.Contains("Main process started", screen());
                    Assert.Contains("Main process stopping", screen());
                    Assert.Equal(debug, screen().Contains(" DEBU "));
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
                Process.Start("mono-service", "-l:" + lockFile + " -d:" + exe.Dir + " VelveFen.exe").WaitForExit();
                try
                {
                    Assert.True(ExeCopy.WaitFor(() => exe.Log.Contains("Main process started"), 30));
                    Assert.Contains("Windows service startup initiated", exe.Log);
                }
                finally
                {
                    if (ExeCopy.WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "", 5))
                        Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())).Kill();
                }
            }
        }
    }
}
