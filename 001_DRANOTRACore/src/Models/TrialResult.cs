/*
 * Plain property bag: success flag, status, pass, message and offline flag.
 */
namespace DRANOTRA.Core.Models;

public class TrialResult
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string Pass { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Offline { get; set; }
}
