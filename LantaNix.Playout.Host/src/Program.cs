/*
 * Declares two exception types derived from InvalidOperationException, so handlers catching
 * InvalidOperationException also catch them. It also declares WallNames, a pair of string lookups
 * for channels and endpoints, with a shared empty instance.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Playout.Abstractions.Persistence;
using LantaNix.Playout.Abstractions.Security;
using LantaNix.Playout.Contracts.Host;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Inputs;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Outputs;
using LantaNix.Playout.Infrastructure.Media;
using LantaNix.Playout.Infrastructure.Persistence;
using LantaNix.Playout.Infrastructure.Security;
using Microsoft.Data.Sqlite;
using Serilog;

namespace LantaNix.Playout.Host;

/// <summary>
/// Because it derives from InvalidOperationException, the channel update path reports it as a
/// state-blocked failure.
/// </summary>
internal sealed class OutputCapabilityUnavailableException : InvalidOperationException
{
    public OutputCapabilityUnavailableException(string message)
        : base(message) { }
}

internal sealed class ChannelRuntimeUnavailableException : InvalidOperationException
{
    public ChannelRuntimeUnavailableException(string message)
        : base(message) { }
}

internal sealed record WallNames(
    IReadOnlyDictionary<string, string> Channels,
    IReadOnlyDictionary<string, string> Endpoints
)
{
    /// <summary>
    /// A shared instance with ordinal, case-sensitive comparers, for use when no names are
    /// available.
    /// </summary>
    public static readonly WallNames Empty = new(
        new Dictionary<string, string>(StringComparer.Ordinal),
        new Dictionary<string, string>(StringComparer.Ordinal)
    );
}
