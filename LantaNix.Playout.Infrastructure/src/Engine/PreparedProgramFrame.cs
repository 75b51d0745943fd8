using LantaNix.Playout.Infrastructure.Inputs;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>
/// One prepared program frame; as a record, equality compares the memory handles, not the bytes
/// they point to.
/// </summary>
public sealed record PreparedProgramFrame(
    ReadOnlyMemory<byte> Video,
    ReadOnlyMemory<byte> Audio,
    long SourceFrameIndex)
{
    public ReadOnlyMemory<byte> CueAudio { get; init; }

    /// <summary>
    /// SCTE-35 marks resolved on this frame. Empty by default.
    /// </summary>
    public IReadOnlyList<Scte35Mark> CueScte { get; init; } = [];

    /// <summary>
    /// Null unless SCTE-35 resolution for this frame reported a problem.
    /// </summary>
    public string? CueScteProblem { get; init; }
}
