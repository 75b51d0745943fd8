using System.Text.Json;
using System.Text.Json.Serialization;

namespace LantaNix.Playout.Contracts.Host;

/// <summary>
/// One operator issue line (<see cref="PlayoutChannelRuntimeStateDto.ChannelIssues"/>).
/// </summary>
/// <param name="Severity"><c>blocker</c> | <c>warn</c> | <c>info</c></param>
/// <param name="Code">Stable machine id (e.g. <c>program_gstreamer_stopped</c>).</param>
/// <param name="Detail">Operator-readable datum.</param>
public sealed record PlayoutChannelRuntimeIssueDto(
    string Severity,
    string Code,
    string Detail);
