/*
 * Provides the process-wide service provider, chosen on first access: the Linux manager on
 * Unix-like platforms and the Windows manager otherwise.
 */
namespace Ozeki
{
    public class OzServiceManager
    {
        private static IOzServiceProvider _instance;
        private static readonly object _sync = new object();
        public static IOzServiceProvider Instance
        {
            get
            { 
                if (_instance == null) {
                    // The lock and the second null test keep concurrent first callers from
                    // choosing the provider twice.
                    lock (_sync)
                    {
                        if (_instance == null)
                        {
                            SetInstance();
                        }
                    }
                }
                return _instance;
            }
        }

        private static void SetInstance()
        {
            if (OzCommonOs.IsRunningOnLinux())
            {
                _instance = OzLinuxServiceManager.Instance;
                return;
            }

            _instance = OzWindowsServiceManager.Instance;
        }
    }
}
