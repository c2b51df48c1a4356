/*
 * Gives the tests a throwaway copy of the program's own assembly in a random folder under /tmp,
 * runs it under mono and cleans up afterwards. Start launches the copy with standard input and
 * output redirected and appends each output line to a caller's StringBuilder under a lock on that
 * builder. Run and ConsoleRun both build on Start, and every reader of the builder takes the same
 * lock. Dispose kills every process whose command line contains the root folder and then deletes
 * the tree. The static helpers poll a condition, read an init script's state from `service
 * --status-all`, and tear down a service by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ozeki;

namespace VelveFen.Tests
{
    // A copy of the built exe in a new folder of plain characters, with its own Data and Logs.
    public sealed class ExeCopy : IDisposable
    {
        /// <summary>
        /// Each instance gets its own random root, so tests running side by side never share Data,
        /// Logs or the pkill pattern used in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine("/tmp", "velvefen." + Path.GetRandomFileName());
        public readonly string Dir;

        public ExeCopy(string folder = "")
        {
            // With the default empty folder, Dir is Root itself; a name such as "WatchDog" puts
            // the exe one level below Root.
            Dir = Path.Combine(Root, folder);
            Directory.CreateDirectory(Dir);
            // Copies the assembly that defines OzMain, which is the program under test, into Dir.
            File.Copy(typeof(OzMain).Assembly.Location, Exe);
        }

        public string Exe { get { return Path.Combine(Dir, "VelveFen.exe"); } }

        public string Log
        {
            get
            {
                // The file name carries the current month, for example "Logs/Log_03.txt" in March.
                // Returning "" when the file is missing lets WaitFor conditions call Contains
                // before the program has written anything.
                string path = Path.Combine(Dir, "Logs", "Log_" + DateTime.Now.ToString("MM") + ".txt");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public Process Start(StringBuilder output, params string[] args)
        {
            // The exe path is quoted, but the arguments are joined unquoted with single spaces, so
            // an empty argument only adds a trailing space.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            var process = Process.Start(info);
            // The handler runs on another thread and may fire while a test reads the builder,
            // hence the lock. At end of stream e.Data is null, and AppendLine then adds only a
            // newline.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        // Runs the exe until it ends, with nothing on its standard input.
        public string Run(params string[] args)
        {
            var output = new StringBuilder();
            using (var process = Start(output, args))
            {
                // Closing standard input gives the program end of file at once, so a read of the
                // console cannot block it.
                process.StandardInput.Close();
                if (!process.WaitForExit(60000)) process.Kill();
                // The wait without a timeout also waits for the asynchronous output handler to
                // finish, so the text returned below is complete even after a kill.
                process.WaitForExit();
            }
            lock (output) return output.ToString();
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Checks the condition every 200 ms until the deadline.
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition()) return true;
            // One last check after the deadline, so a condition that became true during the final
            // sleep still counts.
            return condition();
        }

        // What `service --status-all` shows for the init script: "+", "-", or null when it is not listed.
        public static string Status(string name)
        {
            // Status lines have the form " [ + ]  name". Matching the whole "]  name" suffix keeps
            // "vfsuffixtest" from matching the line of "xvfsuffixtest", and Substring(3, 1) picks
            // the "+" or "-" at index 3.
            string line = OzLinuxServiceManager.RunBashCommand("service --status-all 2>/dev/null").Split('\n').FirstOrDefault(l => l.EndsWith("]  " + name));
            return line == null ? null : line.Substring(3, 1);
        }

        public static void RemoveService(string name)
        {
            // The commands are joined with ';' so each one runs even when an earlier one fails,
            // which lets finally blocks call this for services that were never installed.
            OzLinuxServiceManager.RunBashCommand("service " + name + " stop; update-rc.d -f " + name + " remove; rm -f /etc/init.d/" + name + " /run/" + name + ".pid");
        }

        public void Dispose()
        {
            // Ends every process whose command line contains this root, such as the mono run of
            // the copy. Delete failures are swallowed so that disposal never throws.
            OzLinuxServiceManager.RunBashCommand("pkill -f '" + Root + "/'");
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    // A console run of the watchdog, which Enter ends.
    public sealed class ConsoleRun : IDisposable
    {
        /// <summary>
        /// Filled by the output handler attached in ExeCopy.Start; Screen reads it under the same
        /// lock.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public ConsoleRun(ExeCopy exe, params string[] args)
        {
            process = exe.Start(output, args);
        }

        public string Screen { get { lock (output) return output.ToString(); } }

        public bool Stop()
        {
            // An empty line is the Enter that ends a console run.
            process.StandardInput.WriteLine();
            bool exited = process.WaitForExit(30000);
            // The second wait, without a timeout, lets the redirected output drain into the
            // builder before Screen is read.
            if (exited) process.WaitForExit();
            return exited;
        }

        public void Dispose()
        {
            // Sends Enter only if the process is still running, and kills it if it has not ended
            // within Stop's 30 seconds.
            if (!process.HasExited && !Stop()) process.Kill();
            process.Dispose();
        }
    }
}
