/*
 * Passes exit-code text on to ProcessExitCodeTranslator.Explain for UI callers.
 */
using LantaNix.Core.Abstractions.Processes;

namespace LantaNix.UI.ViewModels;

internal static class PlayoutExitCodeText
{
    public static string Explain(string text) => ProcessExitCodeTranslator.Explain(text);
}
