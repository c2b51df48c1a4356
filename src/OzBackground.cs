/*
 * Logs a debug line naming the source, then hands the action to the thread pool through Task.Run,
 * without awaiting it or watching for its failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Timers;

namespace Ozeki
{
    public static class OzBackground
    {
        public const string LogSource = "Background";

        public static void RunJobAsync(string source, Action job)
        {
            OzLogger.Log(LogSource, LogLevel.Debug, "Running background job: " + source);
            Task.Run(job);
		}
	}
}
