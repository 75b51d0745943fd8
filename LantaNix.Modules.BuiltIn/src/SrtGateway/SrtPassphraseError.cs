/*
 * Result of a passphrase check: valid, wrong length, or invalid characters.
 */
namespace LantaNix.Modules.BuiltIn.SrtGateway;

public enum SrtPassphraseError
{
    None,
    Length,
    Characters
}
