/*
 * Lower-level counterpart of the license calls. Every method except DeactivateAsync and
 * RequestTrialCodeAsync takes a nonce, and every method except DeactivateAsync returns a result
 * object instead of a bool.
 */
using DRANOTRA.Core.Localization;
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Interfaces;

public interface ILicenseValidationService
{
    Task<LicenseValidationResult> ValidateAsync(string licenseKey, string hardwareId, string nonce);
    Task<LicenseValidationResult> RevalidateAsync(string licenseKey, string hardwareId, string nonce);
    Task<bool> DeactivateAsync(string licenseKey, string hardwareId);

    Task<TrialResult> RequestTrialCodeAsync(string email, string hardwareId, string deviceId);
    Task<TrialResult> StartTrialAsync(string email, string code, string hardwareId, string deviceId, string nonce);
    Task<TrialResult> CheckTrialAsync(string hardwareId, string nonce);
}
