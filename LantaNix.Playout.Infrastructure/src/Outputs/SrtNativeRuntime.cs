/*
 * Checks a bundled native SRT runtime against a fixed table of file names and SHA-256 digests
 * before handing out its srt.dll path. The manifest is validated on its own first: schema,
 * version, runtime identifier, source kind, and an entry list that must name each pinned file
 * exactly once with its pinned digest. Only then is each listed file opened and hashed, and any
 * mismatch throws InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LantaNix.Playout.Infrastructure.Outputs;

internal static class SrtNativeRuntime
{
    internal const string DirectoryName = "srt-1.5.4-win-x64";

    /// <summary>
    /// Keys compare case-sensitively, and the digests are uppercase hex, which matches what
    /// Convert.ToHexString produces in the byte check below.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> PinnedFiles =
        new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["srt.dll"] = "798372420E128CABCEA862FB1BBFED8DE434ABD1E52A11530091C24950024298",
        ["libcrypto-3-x64.dll"] = "35FDEBF0B6470065C47080A4A233E7B8FE1F4CE383BEB3E2E1F2BF62EAC2B871",
        ["msvcp140.dll"] = "0F885B509A685D2BBFA652FED26B5FB31D88FBDAB0A978C641D1C7B8AA460AA9",
        ["vcruntime140.dll"] = "D5E4D9A3E835FA679450145D6A7D94E36573A509317111904D9B3712C30D9066",
        ["vcruntime140_1.dll"] = "1F2D41C4AA5DB0BC33EBF7B66D72943A817D7CE6CBE880502A9403823633093F",
        ["LICENSE.srt.txt"] = "FAB3DD6BDAB226F1C08630B1DD917E11FCB4EC5E1E020E2C16F83A0A13863E85",
        ["LICENSE.openssl.txt"] = "7D5450CB2D142651B8AFA315B5F238EFC805DAD827D91BA367D8516BC9D49E7A",
        ["REDIST.microsoft.txt"] = "DA53B097E02B08E0FC69706102A60BC384FE756426AE4DC4A855E96F95CB2B9C",
    };

    /// <summary>
    /// Places the runtime beside the ffmpeg executable: for C:\tools\ffmpeg.exe this gives
    /// C:\tools\srt-1.5.4-win-x64. A relative path is first resolved against the current directory.
    /// </summary>
    internal static string DirectoryFor(string ffmpegPath) =>
        Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(ffmpegPath))!,
            DirectoryName);

    internal static async Task<string> VerifyDirectoryAsync(
        string directory,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(directory);
        await using (var stream = File.OpenRead(Path.Combine(
            full,
            "srt-runtime-manifest.json")))
        {
            var manifest = await JsonSerializer.DeserializeAsync(
                stream,
                NativeSrtManifestJsonContext.Default.NativeSrtManifest,
                cancellationToken);
            // Requiring exactly PinnedFiles.Count entries, together with the uniqueness and
            // membership checks in the loop, means the manifest lists the whole pinned set and
            // nothing else.
            bool invalid = manifest is null
                || manifest.SchemaVersion != 1
                || manifest.NativeVersion != "1.5.4"
                || manifest.RuntimeIdentifier != "win-x64"
                || manifest.SourceKind
                    is not "pinned-local-sdk-snapshot"
                        and not "pinned-supplier-archives"
                || manifest.Files is null
                || manifest.Files.Length != PinnedFiles.Count;
            if (invalid)
            {
                throw new InvalidDataException(
                    "The native SRT runtime manifest is incomplete or incompatible.");
            }

            var seen = new HashSet<string>(
                StringComparer.Ordinal);
            foreach (var file in manifest!.Files!)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The manifest digest is compared without regard to case, but the file bytes below
                // are checked against the pinned value, not against the manifest's copy.
                if (file is null
                    || string.IsNullOrEmpty(file.FileName)
                    || !seen.Add(file.FileName)
                    || !PinnedFiles.TryGetValue(
                        file.FileName,
                        out var hash)
                    || !string.Equals(
                        file.Sha256,
                        hash,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "The native SRT runtime file list is invalid.");
                }
            }

            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The indexer cannot miss because the first loop has already shown that every name
                // is pinned.
                var expected = PinnedFiles[file.FileName];
                await using var bytes = File.OpenRead(Path.Combine(
                    full,
                    file.FileName));
                var actual = await SHA256.HashDataAsync(
                    bytes,
                    cancellationToken);
                // An ordinal comparison works because both sides are uppercase hex.
                if (!string.Equals(
                    Convert.ToHexString(actual),
                    expected,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The native SRT runtime file does not match: " +
                        file.FileName + ".");
                }
            }
        }
        return Path.Combine(full, "srt.dll");
    }
}

/// <summary>
/// One manifest entry. FileName is also used as a path relative to the runtime directory when the
/// file's bytes are hashed.
/// </summary>
internal sealed record NativeSrtFile(string FileName, string Sha256);
