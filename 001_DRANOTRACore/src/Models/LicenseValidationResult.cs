namespace DRANOTRA.Core.Models;

/// <summary>
/// The licensing server's answer to a key validation. Offline is set by the client when the
/// server could not be reached.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string Message { get; set; } = "";
    public string Pass { get; set; } = "";
    public bool Offline { get; set; }
    public bool DeviceLimitReached { get; set; }
    public List<ActiveDeviceInfo> ActiveDevices { get; set; } = new();
}

public class ActiveDeviceInfo
{
    public string HardwareId { get; set; } = "";
    public string ActivatedAt { get; set; } = "";
}
