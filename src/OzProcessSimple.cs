/*
 * Launches external processes in several modes: returning a started process with redirected pipes,
 * waiting for an exit code, shell-executing and waiting, or capturing text output within a
 * timeout. The static OzExecuteAndLog picks a Linux path or a generic path via
 * OzCommonOs.IsRunningOnLinux; both redirect stdout and stderr and drain them while the child
 * runs, so it cannot block on a full pipe. A lazily created shared instance serves the instance
 * methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ozeki
{
    public class OzProcessSimple
    {
        private static OzProcessSimple _instance;
        
        public Process Execute(string inCommand, string inParams, string workingdir = "",bool executeInWindow = false)
        {
            // A bare command name such as bash has no directory part and gives an empty string,
            // which starts the process in the current directory.
            if (string.IsNullOrEmpty(workingdir))
            {
                workingdir = Path.GetDirectoryName(inCommand);
            }
            
            var processInfos = new ProcessStartInfo
            {
                WorkingDirectory = workingdir,
                Arguments = inParams,
                FileName = inCommand,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = !executeInWindow
            };

            var process = new Process {StartInfo = processInfos};

            // The process is returned running with both streams redirected, so the caller owns it
            // and must read those streams and dispose it.
            process.Start();

            return process;
        }
        
        public int ExecuteAndLog(string inCommand, string inParams, string workingdir="", bool executeInWindow = false)
        {
            if (string.IsNullOrEmpty(workingdir))
            {
                workingdir = Path.GetDirectoryName(inCommand);
            }
            
            var processInfo = new ProcessStartInfo
            {
                WorkingDirectory = workingdir,
                Arguments = inParams,
                FileName = inCommand,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = !executeInWindow
            };

            var process = new Process {StartInfo = processInfo, EnableRaisingEvents = true};

            process.Start();

            // Starting both asynchronous reads with no handlers attached drains the pipes so the
            // child cannot stall; the text is dropped and only the exit code is returned.
            process.BeginOutputReadLine();

            process.BeginErrorReadLine();

            process.WaitForExit();

            var exitCode = process.ExitCode;
            process.Dispose();
            return exitCode;
        }
        
        public void OzExecuteAndWait(string inCommand, string inParams)
        {
            // Shell execution cannot redirect output, so this only waits for the exit.
            var processInfo = new ProcessStartInfo
                              { UseShellExecute = true, Arguments = inParams, FileName = inCommand };
            using (var process = Process.Start(processInfo)) process.WaitForExit();
        }
        
        public static string OzExecuteAndLog(string inCommand, string inParams, int timeout=Int32.MaxValue, bool errorLog = true)
        {
            if (OzCommonOs.IsRunningOnLinux())
            {
                return OzExecuteAndLogLinux(inCommand, inParams, timeout, errorLog);
            }
            return OzExecuteAndLogBase(inCommand, inParams, timeout, errorLog);
        }

        private static string OzExecuteAndLogLinux(string inCommand, string inParams, int timeout, bool errorLog)
        {
            var pStartInfo = new ProcessStartInfo(inCommand, inParams);
            pStartInfo.UseShellExecute = false;
            pStartInfo.RedirectStandardOutput = true;
            pStartInfo.RedirectStandardError = true;
            pStartInfo.CreateNoWindow = true;
            
            using(var p = Process.Start(pStartInfo)) 
            {
                // Both streams are read asynchronously before waiting, so neither pipe can fill
                // and stall the child while the parent blocks.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();

                // The default timeout of Int32.MaxValue milliseconds is about 24.8 days; on expiry
                // the process is killed, and any failure of the kill is ignored.
                if(!p.WaitForExit(timeout))
                {
                    try { p.Kill(); } catch {}
                }
                
                // Result blocks until each stream closes, at exit or after the kill; with errorLog
                // the text is stdout, a newline, then stderr.
                return errorLog ? output.Result + Environment.NewLine + error.Result : output.Result;
            }
        }
        
        private static string OzExecuteAndLogBase(string inCommand, string inParams, int timeout, bool errorLog)
        {
            // File.Exists needs a real path, so here a command must be given with its location
            // rather than found on PATH; the error text is returned in place of output.
            if (!File.Exists(inCommand))
            {
                return "ERROR. Cannot execute process. File does not exist: " + inCommand;
            }

            var workingDirectory = Path.GetDirectoryName(inCommand);


            var ret = new StringBuilder();

            var process = new Process();
            
            process.StartInfo.WorkingDirectory = workingDirectory;
            process.StartInfo.Arguments = inParams;
            process.StartInfo.FileName = inCommand;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.CreateNoWindow = true;
            process.EnableRaisingEvents = true;

            if (errorLog)
            {
                // Events arrive on thread-pool threads, possibly at the same time, so appends are
                // locked; stderr lines share the buffer, interleaved in arrival order, and only
                // when errorLog is set.
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data != null)
                    {
                        lock (ret) ret.AppendLine(e.Data);
                    }
                };
            }

            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (ret) ret.AppendLine(e.Data);
                }
            };

            process.Start();
            
            process.BeginOutputReadLine();

            // The error stream is read even without a handler so the child cannot block on it.
            process.BeginErrorReadLine();
            
            if(!process.WaitForExit(timeout))
            {
                try { process.Kill(); } catch { } 
            }
            else
            {
                // After a timed wait succeeds, the parameterless wait also waits for the
                // asynchronous handlers to finish, so the last lines are in ret before it is read.
                process.WaitForExit();
            }

            process.Dispose();
            return ret.ToString();
        }
        
        public static OzProcessSimple Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (sync)
                {
                    if (_instance != null)
                    {
                        return _instance;
                    }
                    _instance = new OzProcessSimple();
                    return _instance;
                }
            }
        }
        
        /// <summary>
        /// Static field initializers run before any static member is first used, so this lock
        /// object has its value before Instance needs it.
        /// </summary>
        private static object sync = new object();
    }
}
