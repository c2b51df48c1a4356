/*
 * Enumerations for how the process runs, which service action a command line asks for, and a
 * service startup type.
 */
namespace Ozeki
{
    public enum OzRunMode : byte
    {
        Console = 0,
        Service = 1,
        ServiceLinux = 2
    }

    public enum OzServiceManagementMode : byte
    {
        None = 0,
        Install = 1,
        Uninstall = 2,
        Start = 3,
        Stop = 4
    }

    public enum OzWindowsService_StartupType : byte
    {
        Automatic,
        Manual,
        Disabled
    }
}
