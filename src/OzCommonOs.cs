/*
 * Returns true when the runtime platform is Unix, MacOSX or the raw value 128, and false for any
 * other platform.
 */
using System;

namespace Ozeki
{
    public static class OzCommonOs
    {
        public static bool IsRunningOnLinux()
        {
            PlatformID p = Environment.OSVersion.Platform;
            if (p == PlatformID.Unix || p == PlatformID.MacOSX || (int)p == 128)
            {
                return true;
            }
            return false;
        }
    }
}
