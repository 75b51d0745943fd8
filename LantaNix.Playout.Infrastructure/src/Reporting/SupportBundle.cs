using System.IO.Compression;
using System.Text.Json;

namespace LantaNix.Playout.Infrastructure.Reporting;

/// <summary>A generated text member for a support package.</summary>
/// <param name="Name">Safe relative archive name.</param>
public sealed record SupportBundleText(string Name, string Content);

/// <summary>An existing file to include in a support package.</summary>
/// <param name="Name">Safe relative archive name.</param>
public sealed record SupportBundleFile(string Name, string SourcePath);

/// <summary>The created archive and manifested members.</summary>
/// <param name="Path">Complete archive path.</param>
public sealed record SupportBundleResult(
    string Path,
    long SizeBytes,
    IReadOnlyList<string> Entries,
    IReadOnlyList<string> Skipped);
