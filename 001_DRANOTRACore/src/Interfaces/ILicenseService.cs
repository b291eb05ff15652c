/*
 * Defines the license lifecycle: startup check, key activation, device deactivation, renewal, and
 * an email-code trial; Current is nullable and may hold no status.
 */
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Interfaces;

public interface ILicenseService
{
    LicenseStatusInfo? Current { get; }

    Task<LicenseStatusInfo> CheckOnStartupAsync();
    Task<LicenseValidationResult> ActivateAsync(string licenseKey);
    Task<bool> DeactivateDeviceAsync(string licenseKey, string hardwareId);
    Task<bool> TryRenewAsync();

    string GetHardwareId();

    TimeSpan TrialTimeLeft { get; }
    Task<TrialResult> RequestTrialCodeAsync(string email);
    Task<TrialResult> StartTrialAsync(string email, string code);
}
