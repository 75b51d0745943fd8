/*
 * Looks up a localized string by key, with an optional fallback text.
 */
namespace LantaNix.Core.Abstractions.Services;

public interface ILocalizer
{
    string Get(string key, string fallback = "");
}
