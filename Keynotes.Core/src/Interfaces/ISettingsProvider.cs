/*
 * Loads and saves the whole SettingsModel; callers load it, change fields and then save it back.
 */
using Keynotes.Core.Models;

namespace Keynotes.Core.Interfaces;

public interface ISettingsProvider
{
    SettingsModel Load();
    void Save(SettingsModel settings);
}
