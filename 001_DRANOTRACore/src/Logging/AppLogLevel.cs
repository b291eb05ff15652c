/*
 * Three log severities, declared Info, Warning, Error (underlying values 0 to 2).
 */
using DRANOTRA.Core.Localization;

namespace DRANOTRA.Core.Logging;

public enum AppLogLevel
{
    Info,
    Warning,
    Error
}
