/*
 * Contract with one method that returns a hardware identifier string.
 */
namespace DRANOTRA.Core.Interfaces;

public interface IHardwareIdService
{
    string GetHardwareId();
}
