namespace DRANOTRA.Core.Models;

public class LicenseStatusInfo
{
    public LicenseStatus Status { get; set; }
    public string HardwareId { get; set; } = "";
    public bool IsTrial { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? LastValidatedAt { get; set; }

    /// <summary>Only an active licence, its grace period or a running trial open the app.</summary>
    public bool CanUseApp => Status is LicenseStatus.Active or LicenseStatus.GracePeriod or LicenseStatus.Trial;
}
