/*
 * Carries one preflight issue's severity, message and display tone for the UI.
 */
namespace LantaNix.UI.ViewModels;

public sealed record PlayoutOutputPreflightIssueViewModel(
    string Severity,
    string Message,
    string Tone);
