/*
 * Loads and saves a SettingsModel, leaving storage to implementations.
 */
using DRANOTRA.Core.Models;

namespace DRANOTRA.Core.Interfaces;

public interface ISettingsService
{
    SettingsModel Load();
    void Save(SettingsModel settings);
}
