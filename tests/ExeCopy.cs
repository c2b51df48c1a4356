using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Ozeki;

namespace VelveFen.Tests
{
    // A copy of the built exe in a new folder of plain characters, with its own Data and Logs.
    public sealed class ExeCopy : IDisposable
    {
        public readonly string Dir = Path.Combine("/tmp", "velvefen." + Path.GetRandomFileName());

        public ExeCopy()
        {
            Directory.CreateDirectory(Dir);
            File.Copy(typeof(OzMain).Assembly.Location, Exe);
        }

        public string Exe { get { return Path.Combine(Dir, "VelveFen.exe"); } }

        public string Log
        {
            get
            {
                string path = Path.Combine(Dir, "Logs", "Log_" + DateTime.Now.ToString("MM") + ".txt");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public Process Start(StringBuilder output, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            var process = Process.Start(info);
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
                process.StandardInput.Close();
                if (!process.WaitForExit(60000)) process.Kill();
                process.WaitForExit();
            }
            lock (output) return output.ToString();
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (condition()) return true;
            return condition();
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
