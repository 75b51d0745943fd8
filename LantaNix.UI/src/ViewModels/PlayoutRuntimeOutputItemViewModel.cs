using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Translated immutable projection of one runtime output endpoint.
/// </summary>
/// <param name="VariantName">Resolved current or preview scope name.</param>
/// <param name="EndpointName">Stable endpoint label.</param>
/// <param name="Protocol">Configured transport.</param>
/// <param name="RequirementText">Required or optional.</param>
/// <param name="StateText">Localized runtime state.</param>
/// <param name="ConfidenceText">Evidence boundary: produced, local write, peer, or receiver-confirmed.</param>
/// <param name="ActivityText">Byte and reconnect evidence.</param>
/// <param name="ErrorText">Explained error detail when present.</param>
public sealed record PlayoutRuntimeOutputItemViewModel(string VariantName, string EndpointName, string Protocol, string RequirementText, string StateText, string ConfidenceText, string ActivityText, string ErrorText, string Tone, string EncoderText = null)
{
    /// <summary>Projects exact variant/endpoint runtime evidence.</summary>
    public static PlayoutRuntimeOutputItemViewModel FromDto(PlayoutOutputVariantRuntimeDto variant, PlayoutOutputEndpointRuntimeDto endpoint, string variantName, string endpointName, string protocol, string requirementText)
    {
        // Unknown or missing endpoint states read as Stopped; Failed reuses the channel-level
        // error label.
        var stateText = endpoint.State switch { "Writing" => Localization.Get("playoutOutputRuntimeWriting", "Sending"), "Connecting" => Localization.Get("playoutOutputRuntimeConnecting", "Connecting"), "Reconnecting" => Localization.Get("playoutOutputRuntimeReconnecting", "Reconnecting"), "Failed" => Localization.Get("playoutChannelFailed", "Error"), _ => Localization.Get("playoutOutputRuntimeStopped", "Stopped") };
        // Confidence labels run from strongest (receiver confirmed) to weakest (produced only);
        // any other value says there is no delivery evidence at all.
        var confidenceText = endpoint.Confidence switch { "Receiver" => Localization.Get("playoutOutputConfidenceReceiver", "Confirmed by receiver"), "Peer" => Localization.Get("playoutOutputConfidencePeer", "Peer connected"), "LocalWrite" => Localization.Get("playoutOutputConfidenceLocal", "Sent by this computer"), "Produced" => Localization.Get("playoutOutputConfidenceProduced", "Produced locally; delivery not confirmed"), _ => Localization.Get("playoutOutputConfidenceNone", "No delivery evidence") };
        // The format pattern comes from translations, so a translated string must keep both
        // placeholders, e.g. "1,234,567 bytes · reconnects: 2".
        var activity = string.Format(Localization.Get("playoutOutputRuntimeActivity", "{0:N0} bytes · reconnects: {1}"), endpoint.BytesWritten, endpoint.ReconnectCount);
        // An endpoint that is not writing, connecting or failed is Muted only when its whole
        // variant is stopped; otherwise it shows Info, marking an idle endpoint inside a running
        // variant.
        var tone = endpoint.State switch { "Writing" => "Healthy", "Connecting" or "Reconnecting" => "Warning", "Failed" => "Critical", _ => variant.State == "Stopped" ? "Muted" : "Info" };
        return new PlayoutRuntimeOutputItemViewModel(variantName, endpointName, protocol, requirementText, stateText, confidenceText, activity, PlayoutExitCodeText.Explain(endpoint.ErrorDetail), tone, PlayoutWorkspaceViewModel.EncoderText(variant));
    }
}
