/*
 * Four preset match outcomes, declared from Exact down to Missing.
 */
namespace DRANOTRA.Core.Services;

public enum PresetMatchKind
{
    Exact,
    Substitute,
    Similar,
    Missing
}
