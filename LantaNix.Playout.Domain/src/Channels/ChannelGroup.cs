/*
 * Holds one channel group's identity, display name, optional colour and sort position, with every
 * input trimmed and validated on construction and again on each change. Id and InstallationId are
 * fixed once built, while Name, ColorHex and SortOrder change only through Update or
 * ChangeSortOrder. Both mutators use optimistic concurrency: the caller passes the Revision it
 * last read, the call fails if that no longer matches, and each successful call raises Revision by
 * exactly one.
 */
using System.Text.RegularExpressions;

namespace LantaNix.Playout.Domain.Channels;

/// <summary>
/// Organisational group of channels.
/// </summary>
public sealed class ChannelGroup
{
    public ChannelGroup(
        string id,
        string installationId,
        string name,
        string? colorHex = null,
        int sortOrder = 0,
        long revision = 0)
    {
        Id = ValidateIdentifier(id, nameof(id));
        InstallationId = ValidateIdentifier(installationId, nameof(installationId));
        Name = ValidateName(name);
        ColorHex = NormalizeColor(colorHex);
        SortOrder = ValidateSortOrder(sortOrder);
        // A new group normally starts at revision 0; a stored group is rebuilt with its saved
        // revision, which cannot be negative.
        if (revision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        Revision = revision;
    }

    public string Id { get; }

    public string InstallationId { get; }

    public string Name { get; private set; }

    public string? ColorHex { get; private set; }

    public int SortOrder { get; private set; }

    public long Revision { get; private set; }

    public void Update(string name, string? colorHex, int sortOrder, long expectedRevision)
    {
        // The revision check runs before any validation, so a caller holding a stale revision gets
        // DomainConcurrencyException even when the new values are also invalid.
        EnsureRevision(expectedRevision);

        Name = ValidateName(name);
        ColorHex = NormalizeColor(colorHex);
        SortOrder = ValidateSortOrder(sortOrder);
        // One increment per successful call: a caller that read revision 3 passes 3, and the next
        // writer must then pass 4.
        Revision++;
    }

    public void ChangeSortOrder(int sortOrder, long expectedRevision)
    {
        EnsureRevision(expectedRevision);

        SortOrder = ValidateSortOrder(sortOrder);
        Revision++;
    }

    private void EnsureRevision(long expectedRevision)
    {
        if (expectedRevision != Revision)
        {
            // The exception carries both the expected and the current revision.
            throw new DomainConcurrencyException(Id, expectedRevision, Revision);
        }
    }

    private static string ValidateIdentifier(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // The 128-character limit applies after trimming, so surrounding whitespace does not count
        // toward it.
        var trimmed = value.Trim();
        if (trimmed.Length > 128)
        {
            throw new ArgumentOutOfRangeException(
                parameterName, "Identifier cannot exceed 128 characters.");
        }

        return trimmed;
    }

    private static string ValidateName(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var trimmed = value.Trim();
        if (trimmed.Length > 80)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value), "Group name cannot exceed 80 characters.");
        }

        return trimmed;
    }

    private static string? NormalizeColor(string? value)
    {
        // A blank or whitespace-only colour clears the group colour rather than failing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // For example, " #1a2b3c " becomes "#1A2B3C". "1A2B3C" fails the length check, and
        // "#12345G" fails the hex-digit check.
        var normalized = value.Trim().ToUpperInvariant();
        if (normalized.Length != 7 ||
            normalized[0] != '#' ||
            normalized.Skip(1).Any(character => !Uri.IsHexDigit(character)))
        {
            throw new ArgumentException(
                "Group color must use the #RRGGBB format.", nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1,000,000 are accepted.
    /// </summary>
    private static int ValidateSortOrder(int value) =>
        value is < 0 or > 1_000_000 ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
}
