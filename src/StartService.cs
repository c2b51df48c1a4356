/*
 * Service object that the service control manager drives. Start queues OzMain in the background,
 * while stop and shutdown stop it in the foreground.
 */
using System.ServiceProcess;

namespace Ozeki
{
    class StartService : ServiceBase
    {
        public const string LogSource = "StartService";

        private System.ComponentModel.IContainer components;

        public StartService()
        {
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            OzLogger.Log(LogSource, LogLevel.Information, "Windows service startup initiated");
            // Queued rather than run so that OnStart returns promptly. The completed line means
            // the job was queued, not finished.
            OzBackground.RunJobAsync("StartService/OnStart", OzMain.Start);
            OzLogger.Log(LogSource, LogLevel.Information, "Windows service startup completed");
        }

        protected override void OnStop()
        {
            // Asks for six more seconds, given in milliseconds, before OzMain.Stop runs.
            RequestAdditionalTime(6000);
            OzMain.Stop();
        }

        protected override void OnShutdown()
        {
            RequestAdditionalTime(6000);
            OzMain.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The ServiceName set here is replaced with OzProgram's name right after construction in
        /// startAsService.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = StartService.LogSource;
        }

    }
}
