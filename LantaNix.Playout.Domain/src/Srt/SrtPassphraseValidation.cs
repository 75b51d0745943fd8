/*
 * Rejects SRT passphrases that are blank, contain control characters, or encode to fewer than 10
 * or more than 79 UTF-8 bytes.
 */
namespace LantaNix.Playout.Domain.Srt;

using System.Text;

/// <summary>Validates an SRT payload/stream passphrase as UTF-8 bytes.</summary>
public static class SrtPassphraseValidation
{
    /// <summary>
    /// The throwing encoder turns unpaired surrogates into an EncoderFallbackException, reported as
    /// the same invalid-passphrase error.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    public static void Validate(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl))
            throw Invalid();
        try { int n = Utf8.GetByteCount(value); if (n<10 || n>79) throw Invalid(); }
        catch (EncoderFallbackException) { throw Invalid(); }
    }
    private static ArgumentException Invalid() => new("SRT password must contain 10–79 UTF-8 bytes without control characters.", "value");
}
