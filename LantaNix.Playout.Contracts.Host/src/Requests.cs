/*
 * Defines the immutable request and response records for host operations on a configured live
 * input: clearing its authentication, probing it, hard-deleting it, and submitting create or
 * update forms. Each record redeclares its positional parameters as init properties set from the
 * constructor arguments, and the two form records hide their contents from their string form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// Host/controller request to clear the authentication state of a live input at the expected revision.
/// </summary>
public sealed record ClearPlayoutLiveInputAuthenticationRequest(
    string Id,
    long ExpectedRevision)
{
    public string Id { get; init; } = Id;

    public long ExpectedRevision { get; init; } = ExpectedRevision;
}

/// <summary>
/// Host-owned probe operation for one configured live input; field edits remain in create/update.
/// </summary>
public sealed record ProbePlayoutLiveInputRequest(string Id)
{
    public string Id { get; init; } = Id;
}

public sealed record ProbePlayoutLiveInputResponse(
    string Id,
    bool Connected,
    int ElapsedMilliseconds,
    string ErrorCode,
    string Detail,
    string CheckedAt);

/// <summary>
/// Host-owned hard-delete command. Expected revision is mandatory for concurrency.
/// </summary>
public sealed record DeletePlayoutLiveInputRequest(string Id, long ExpectedRevision)
{
    /// <summary>
    /// Only Id is redeclared here, so ExpectedRevision stays the property that the record generates
    /// from its parameter; both remain public init properties.
    /// </summary>
    public string Id { get; init; } = Id;
}

public sealed record DeletePlayoutLiveInputResponse(string Id);

public sealed record CreatePlayoutLiveInputFormRequest(
    CreatePlayoutLiveInputRequest Configuration,
    PlayoutLiveInputProtectedEditsRequest? ProtectedEdits = null,
    PlayoutLiveInputSaveOperation? Operation = null)
{
    public CreatePlayoutLiveInputRequest Configuration { get; init; } = Configuration;
    public PlayoutLiveInputProtectedEditsRequest? ProtectedEdits { get; init; } = ProtectedEdits;
    /// <summary>
    /// When Operation is null, serialized JSON leaves it out entirely. ProtectedEdits has no such
    /// attribute, so it is written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlayoutLiveInputSaveOperation? Operation { get; init; } = Operation;
    /// <summary>
    /// This replaces the record's generated ToString, which would print every property, so logging
    /// or interpolating the request shows only this fixed text and none of the configuration or
    /// protected edits.
    /// </summary>
    public override string ToString() => "CreatePlayoutLiveInputFormRequest ([redacted])";
}

public sealed record UpdatePlayoutLiveInputFormRequest(
    UpdatePlayoutLiveInputRequest Configuration,
    PlayoutLiveInputProtectedEditsRequest? ProtectedEdits = null,
    PlayoutLiveInputSaveOperation? Operation = null)
{
    public UpdatePlayoutLiveInputRequest Configuration { get; init; } = Configuration;
    public PlayoutLiveInputProtectedEditsRequest? ProtectedEdits { get; init; } = ProtectedEdits;
    /// <summary>
    /// As in the create form, a null Operation is left out of serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlayoutLiveInputSaveOperation? Operation { get; init; } = Operation;
    /// <summary>
    /// This hides the configuration and protected edits from string output, as in the create form.
    /// </summary>
    public override string ToString() => "UpdatePlayoutLiveInputFormRequest ([redacted])";
}
