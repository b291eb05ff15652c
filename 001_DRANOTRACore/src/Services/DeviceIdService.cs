using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// The Windows machine GUID, sent with trial requests; empty when it can't be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class DeviceIdService
    {
        public static string GetDeviceId() =>
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
    }
}
