/*
 * Seven license states, covering active, grace, trial and offline cases.
 */
namespace DRANOTRA.Core.Models;

public enum LicenseStatus
{
    NotActivated,
    Active,
    GracePeriod,
    Expired,
    Trial,
    TrialExpired,
    NeedsInternet
}
