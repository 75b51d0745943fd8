/*
 * Loads and saves application settings, the module list and runtime state in paired calls. License
 * data has only a save call here.
 */
using System.Collections.Generic;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;

namespace LantaNix.Core.Abstractions.Services;

public interface IConfigurationStore
{
    AppSettings LoadSettings();
    void SaveSettings(AppSettings settings);
    void SaveLicense(LicenseSettings license);
    List<ModuleSnapshot> LoadModules();
    void SaveModules(List<ModuleSnapshot> modules);
    RuntimeState LoadState();
    void SaveState(RuntimeState state);
}
