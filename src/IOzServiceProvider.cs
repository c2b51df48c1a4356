using System;
using System.ServiceProcess;

namespace Ozeki
{
    public interface IOzServiceProvider
    {
        bool IsInstalled(OzWindowsService service);

        bool TryGetService(String serviceName, out OzWindowsService service);

        /// <summary>
        /// returns true if and only if the service existed before and it was successfully reinstalled
        /// returns true if and only if the service did not exist before and it was successfully installed
        /// returns false otherwise
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        bool TryInstall(OzWindowsService service);

        /// <summary>
        /// returns true if and only if the service is successfully registered or reinstalled
        /// returns false otherwise
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        bool TryInstallOrUpdateService(OzWindowsService service);

        bool TryStart(OzWindowsService service);

        bool TryStop(OzWindowsService service);

        /// <summary>
        /// returns true if and only if the service was successfully uninstalled
        /// returns false otherwise
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        bool TryUninstall(OzWindowsService service);

        ServiceControllerStatus GetServiceStatus(OzWindowsService service);

        bool TryQueryConfig(string serviceName, OzWindowsService service);
    }
}
