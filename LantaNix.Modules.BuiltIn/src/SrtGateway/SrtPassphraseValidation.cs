/*
 * Checks an SRT passphrase: empty means no encryption, otherwise it must have no control
 * characters, not be only whitespace, encode as valid UTF-8 and be 10 to 79 bytes.
 */
using System.Linq;
using System.Text;

namespace LantaNix.Modules.BuiltIn.SrtGateway;

public enum SrtPassphraseError { None, Length, Characters }

public static class SrtPassphraseValidation
{
    public static SrtPassphraseError Validate(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return SrtPassphraseError.None;

        if (string.IsNullOrWhiteSpace(value) || value.Any(char.IsControl))
            return SrtPassphraseError.Characters;

        try
        {
            // The throwing encoder turns lone surrogates into an exception, reported as
            // Characters.
            int bytes = new UTF8Encoding(false, true).GetByteCount(value);
            return bytes is >= 10 and <= 79
                ? SrtPassphraseError.None
                : SrtPassphraseError.Length;
        }
        catch (EncoderFallbackException)
        {
            return SrtPassphraseError.Characters;
        }
    }
}
