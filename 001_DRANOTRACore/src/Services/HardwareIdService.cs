using System.Security.Cryptography;
using System.Text;
using DRANOTRA.Core.Interfaces;

namespace DRANOTRA.Core.Services
{
    /// <summary>
    /// The same id on every run on one machine: a hash of the Windows machine GUID and the
    /// machine name, shown as four groups of four hex digits.
    /// </summary>
    public class HardwareIdService : IHardwareIdService
    {
        public string GetHardwareId()
        {
            var machine = OperatingSystem.IsWindows() ? DeviceIdService.GetDeviceId() : "";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + Environment.MachineName));
            return string.Join("-", Convert.ToHexString(hash, 0, 8).Chunk(4).Select(c => new string(c)));
        }
    }
}
