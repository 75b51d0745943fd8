/*
 * Forwards to the core translator, so both give identical descriptions.
 */
namespace LantaNix.Modules.Sdk;

public static class ProcessExitCodeTranslator
{
    public static string Describe(int exitCode) => LantaNix.Core.Abstractions.Processes.ProcessExitCodeTranslator.Describe(exitCode);
}
