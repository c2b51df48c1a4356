using System;

namespace Ozeki
{
    public static class OzCommonOs
    {
        public static bool IsRunningOnLinux()
        {
            int p = (int)Environment.OSVersion.Platform;
            if (p == 4 || p == 6 || p == 128)
            {
                return true;
            }
            return false;
        }
    }
}
