using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LantaNix.Playout.Infrastructure.Media;

/// <summary>
/// A fast identity check of a media file: SHA-256 over its length and its first and last
/// mebibyte, in uppercase hex. It only lets an unchanged file skip the full SHA-256; it is no
/// integrity proof.
/// </summary>
public static class MediaQuickHash
{
    private const int EdgeBytes = 1024 * 1024;

    public static async Task<string> ComputeAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var length = stream.Length;
        var prefix = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(prefix, length);
        hash.AppendData(prefix);
        var buffer = new byte[(int)Math.Min(EdgeBytes, length)];
        stream.Position = 0;
        await stream.ReadExactlyAsync(buffer, cancellationToken);
        hash.AppendData(buffer);
        // The tail is hashed only where it does not overlap the head.
        var tail = (int)Math.Min(EdgeBytes, Math.Max(0, length - EdgeBytes));
        if (tail > 0)
        {
            stream.Position = length - tail;
            await stream.ReadExactlyAsync(buffer.AsMemory(0, tail), cancellationToken);
            hash.AppendData(buffer, 0, tail);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }
}
