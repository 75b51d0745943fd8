/*
 * Holds the program path and config choice. IsCustomConfig is true for any non-empty value other
 * than "Default config".
 */
namespace LantaNix.Modules.BuiltIn.CustomProcess;

public sealed class CustomProcessModel
{
    public string ProcessingAppPath { get; set; } = "";

    public string ProcessingAppConfig { get; set; } = "";

    public bool IsCustomConfig => ProcessingAppConfig != "Default config" && !string.IsNullOrEmpty(ProcessingAppConfig);
}
