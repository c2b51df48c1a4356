/*
 * Checks that OzProcessSimple.OzExecuteAndLog returns in two cases: when a command writes a large
 * amount to standard error, and when a command outlives its timeout.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Ozeki;
using Xunit;

namespace VelveFen.Tests
{
    public class ProcessTests
    {
        // Runs the command on another thread, so that a hang fails the test instead of stopping the run.
        private static string execute(string command, string arguments, int timeout, int seconds)
        {
            var run = Task.Run(() => OzProcessSimple.OzExecuteAndLog(command, arguments, timeout));
            // If the call hangs, the wait times out and the assertion fails, naming the command
            // that did not return.
            Assert.True(run.Wait(seconds * 1000), command + " " + arguments + " did not return");
            return run.Result;
        }

        [Fact]
        public void CommandsReturnAfterMuchErrorOutputAndAtTheirTimeout()
        {
            // Writes 200000 'x' characters to standard error before "done". The timeout of
            // Int32.MaxValue means only the 20-second guard can end a hang.
            string output = execute("/bin/bash", "-c \"head -c 200000 /dev/zero | tr '\\0' x >&2; echo done\"", Int32.MaxValue, 20);
            Assert.Contains("done", output);
            Assert.Contains(new string('x', 200000), output);

            var watch = Stopwatch.StartNew();
            execute("/bin/sleep", "60", 1000, 20);
            // sleep 60 with a 1000 ms timeout must be cut off well under 10 seconds.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
