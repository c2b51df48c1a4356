/*
 * Plain data holder that describes one Windows service, with equality by service name and display
 * name and ordering by status.
 */
using System;
using System.ServiceProcess;

namespace Ozeki
{
    public class OzWindowsService
    {
        public String ServiceName; //unique id of service like WlanService

        public String DisplayName; // WLAN Service

        // for details see https://docs.microsoft.com/de-de/dotnet/api/system.serviceprocess.servicestartmode
        public ServiceStartMode StartMode;

        public String BinaryPath;

        public ServiceControllerStatus Status;

        /// <summary>
        /// Hands this object and its name to the service manager's config query so it can fill in
        /// the fields.
        /// </summary>
        private void updateProperties()
        {
            OzServiceManager.Instance.TryQueryConfig(this.ServiceName, this);
        }

        /// <summary>
        /// Compares the other service's status to this one, so sorting puts higher status values
        /// first. Null sorts before anything, and a non-service counts as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return -1;
            if (obj is OzWindowsService)
                return (obj as OzWindowsService).Status.CompareTo(this.Status);
            else
                return 0;
        }
        /// <summary>
        /// Status, StartMode and BinaryPath are ignored, matching GetHashCode, which hashes the
        /// same two names joined by '|'.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as OzWindowsService;
            if (other == null) return false;
            return other.ServiceName == this.ServiceName && other.DisplayName == this.DisplayName;
        }
        public override int GetHashCode()
        {
            return (ServiceName + "|" + DisplayName).GetHashCode();
        }
    }

    //provides an outside view of the local state of a ozWindowsService.
    public enum OzServiceState
    {
        Starting,
        Running,
        Stopping,
        Stopped,
        Undefined,
    }
}
