/*
 * Builds display strings for transcoder templates from localization keys prefixed with
 * "transcoderTemplate", falling back to the bare key, and reduces errors and addresses to short
 * display text.
 */
using LantaNix.Modules.BuiltIn.Transcoder.Templates;

namespace LantaNix.UI.ViewModels;

public static class TranscoderTemplateText
{
    /// <summary>
    /// Blank names get a one-based label, so index 0 shows the localized Output text followed by "
    /// 1".
    /// </summary>
    public static string OutputName(string name, int index) => string.IsNullOrWhiteSpace(name) ? Get("Output") + " " + (index + 1).ToString() : name;
    public static string Get(string key) => Localization.Get("transcoderTemplate" + key, key);

    /// <summary>
    /// Hyphens in the error code become underscores to form the key, and other exceptions show
    /// OperationFailed.
    /// </summary>
    public static string Error(Exception error) => error is TranscoderTemplateException
        ? Localization.Get("transcoderTemplateError_" + ((TranscoderTemplateException)error).Code.Replace('-', '_'), Get("OperationFailed"))
        : Get("OperationFailed");

    public static string Address(string value) => string.IsNullOrWhiteSpace(value) ? Get("AddressEmpty")
        : (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile) ? uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString()) + "/…"
        : Get("AddressHidden");
}
