using LantaNix.Playout.Contracts.Host;

namespace LantaNix.UI.ViewModels;

/// <summary>The live input editor's authentication and extra-certificate state.</summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    /// <summary>
    /// No selected option counts as None.
    /// </summary>
    private string SelectedLiveAuthenticationMode => SelectedLiveInputAuthentication?.Id ?? "None";

    /// <summary>
    /// Nothing can be typed while an explicitly empty value or removal is chosen.
    /// </summary>
    public bool CanTypeLiveInputAuthenticationValue => !LiveInputAuthenticationEmptyValue && !LiveInputRemoveAuthentication;
    public bool IsLiveAuthenticationUsernameVisible => SelectedLiveAuthenticationMode == "UsernamePassword";
    public bool IsLiveAuthenticationParameterVisible => SelectedLiveAuthenticationMode == "QueryParameter";
    public bool IsLiveAuthenticationCookieVisible => SelectedLiveAuthenticationMode == "Cookie";
    /// <summary>
    /// The value box stays hidden for None and while removal is chosen.
    /// </summary>
    public bool IsLiveAuthenticationValueVisible => SelectedLiveAuthenticationMode != "None" && !LiveInputRemoveAuthentication;
    public bool LiveInputHasStoredAuthentication => SelectedLiveInput?.HasAuthentication == true;

    private void ClearLiveAuthenticationDraft()
    {
        LiveInputAuthenticationUsername = string.Empty;
        LiveInputAuthenticationValue = string.Empty;
        LiveInputAuthenticationParameterName = string.Empty;
        LiveInputAuthenticationCookiePath = string.Empty;
        LiveInputAuthenticationEmptyValue = false;
    }

    private void NotifyLiveAuthenticationProperties()
    {
        OnPropertyChanged(nameof(CanTypeLiveInputAuthenticationValue));
        OnPropertyChanged(nameof(IsLiveAuthenticationUsernameVisible));
        OnPropertyChanged(nameof(IsLiveAuthenticationParameterVisible));
        OnPropertyChanged(nameof(IsLiveAuthenticationCookieVisible));
        OnPropertyChanged(nameof(IsLiveAuthenticationValueVisible));
        OnPropertyChanged(nameof(LiveInputHasStoredAuthentication));
    }

    /// <summary>Puts the authentication editor back to the selected input's stored mode, with no draft.</summary>
    private void ResetLiveAuthenticationEditor()
    {
        // The flag stays up while the mode and draft are reset and comes down in finally, even if
        // a setter throws. Dependent properties are announced once, afterwards.
        _rebuildingLiveAuthentication = true;
        try
        {
            var stored = SelectedLiveInput?.AuthenticationMode ?? "None";
            SelectedLiveInputAuthentication = LiveInputAuthenticationOptions.FirstOrDefault(option => option.Id == stored)
                ?? LiveInputAuthenticationOptions[0];
            ClearLiveAuthenticationDraft();
            LiveInputRemoveAuthentication = false;
        }
        finally
        {
            _rebuildingLiveAuthentication = false;
        }
        NotifyLiveAuthenticationProperties();
    }

    /// <summary>
    /// Removal wins; a mode of None or an untouched value changes nothing, so the stored secret
    /// stays. An explicitly empty value is sent as an empty secret.
    /// </summary>
    private PlayoutLiveInputProtectedEditsRequest? BuildLiveInputAuthenticationEdits()
    {
        // Removal ignores any mode or draft that was typed.
        if (LiveInputRemoveAuthentication)
            return new PlayoutLiveInputProtectedEditsRequest(null, true, null, false, null, false);
        var mode = SelectedLiveAuthenticationMode;
        // Returning null leaves the stored secret untouched. An empty value counts only when the
        // empty-value flag is set.
        if (mode == "None" || (LiveInputAuthenticationValue.Length == 0 && !LiveInputAuthenticationEmptyValue))
            return null;
        // Only the field that belongs to the chosen mode is sent, and the others are null. The
        // value is sent untrimmed, while the username and parameter name are trimmed.
        return new PlayoutLiveInputProtectedEditsRequest(
            new PlayoutLiveInputAuthenticationFields(
                mode,
                LiveInputAuthenticationValue,
                mode == "UsernamePassword" ? LiveInputAuthenticationUsername.Trim() : null,
                mode == "QueryParameter" ? LiveInputAuthenticationParameterName.Trim() : null,
                mode == "Cookie" ? EmptyToNull(LiveInputAuthenticationCookiePath) : null),
            false, null, false, null, false);
    }

    private void ValidateLiveAuthenticationEditor()
    {
        // Without an authentication edit there is nothing to check.
        if (BuildLiveInputAuthenticationEdits()?.Authentication is not { } fields) return;
        // Cookie mode has no required field beyond the value.
        var (missing, focus) = fields.Mode switch
        {
            "UsernamePassword" when string.IsNullOrEmpty(fields.Username) => (true, "LiveInputAuthenticationUsernameBox"),
            "QueryParameter" when string.IsNullOrEmpty(fields.ParameterName) => (true, "LiveInputAuthenticationParameterBox"),
            _ => (false, string.Empty),
        };
        if (!missing) return;
        // The missing box is focused before the throw. The caller receives an ArgumentException
        // carrying the localized message.
        LiveInputFieldFocusRequested?.Invoke(focus);
        throw new ArgumentException(Localization.Get("playoutLiveAuthenticationIncomplete", "Fill in every field of the chosen sign-in."));
    }

    public bool LiveInputHasStoredCertificateAuthorities => SelectedLiveInput?.HasCertificateAuthorities == true;

    /// <summary>
    /// The capability counts only for the channel it was read for and only for a protocol the host
    /// listed.
    /// </summary>
    public bool IsLiveInputCertificateProtocolSupported =>
        SupportsLiveInputCertificateAuthorities
        && _liveInputCertificateChannelId == ActiveChannel?.Id
        && SelectedLiveInputProtocol?.Id is { } protocol
        && _liveInputCertificateProtocols.Contains(protocol);

    /// <summary>The certificate part of the editor shows for protocols the host can verify, or when stored ones would need a word.</summary>
    public bool IsLiveInputCertificateVisible =>
        IsLiveInputEditorOpen && (IsLiveInputCertificateProtocolSupported || LiveInputHasStoredCertificateAuthorities);

    public bool CanChooseLiveInputCertificateAuthorities =>
        IsLiveInputCertificateVisible && IsLiveInputCertificateProtocolSupported && IsHostReady
        && !IsReadingLiveInputCertificateAuthorities && !LiveInputSaveOutcomeUnknown && !LiveInputSaveConfirmedNeedsReview;

    /// <summary>
    /// Removal is possible while a draft exists, or while stored authorities are not already marked
    /// for removal.
    /// </summary>
    public bool CanRemoveLiveInputCertificateAuthorities =>
        IsLiveInputCertificateVisible && !IsReadingLiveInputCertificateAuthorities
        && (_liveInputCertificateDraft is not null || (LiveInputHasStoredCertificateAuthorities && !_removeLiveInputCertificateAuthorities));

    public bool CanUndoLiveInputCertificateChange =>
        !IsReadingLiveInputCertificateAuthorities && (_liveInputCertificateDraft is not null || _removeLiveInputCertificateAuthorities);

    /// <summary>Stored authorities are dropped when the chosen protocol cannot carry them.</summary>
    public bool WillRemoveLiveInputCertificatesOnProtocolChange =>
        LiveInputHasStoredCertificateAuthorities && SupportsLiveInputCertificateAuthorities
        && SelectedLiveInputProtocol?.Id is { } protocol && !_liveInputCertificateProtocols.Contains(protocol);

    public string LiveInputCertificateStatusText =>
        _liveInputCertificateDraft is { } draft
            ? string.Format(Localization.Get("playoutLiveCaSelected", "{0} certificate(s) selected, not saved yet"), draft.CertificateCount)
            : _removeLiveInputCertificateAuthorities
                ? Localization.Get("playoutLiveCaRemoving", "Extra certificates will be removed on save")
                : LiveInputHasStoredCertificateAuthorities
                    ? string.Format(Localization.Get("playoutLiveCaStored", "{0} extra certificate(s) stored"), SelectedLiveInput?.CertificateAuthorityCount ?? 0)
                    : Localization.Get("playoutLiveCaNone", "No extra certificates");

    private void ApplyLiveInputCertificateCapability(PlayoutLiveInputWorkspaceSnapshot snapshot)
    {
        _liveInputCertificateChannelId = ActiveChannel?.Id;
        _liveInputCertificateProtocols = new HashSet<string>(snapshot.CertificateAuthorityProtocols ?? [], StringComparer.Ordinal);
        SupportsLiveInputCertificateAuthorities = snapshot.SupportsCertificateAuthorities;
        NotifyLiveInputCertificateProperties();
    }

    /// <summary>Any read still running for an earlier selection is cancelled and will find itself stale.</summary>
    private void InvalidateLiveInputCertificateSelection()
    {
        // The generation is raised before cancelling, so a read that finishes in between still
        // sees itself as stale. Exchange lets only one caller cancel and dispose.
        _liveInputCertificateSelectionGeneration++;
        var cancellation = Interlocked.Exchange(ref _liveInputCertificateSelectionCancellation, null);
        cancellation?.Cancel();
        cancellation?.Dispose();
        IsReadingLiveInputCertificateAuthorities = false;
    }

    /// <summary>A new host or a lost one: what it said it supports no longer holds.</summary>
    private void InvalidateLiveInputCertificateHost()
    {
        // The epoch lets results from an earlier host connection be recognized as stale.
        _liveInputCertificateHostEpoch++;
        _liveInputCertificateProtocols = new HashSet<string>(StringComparer.Ordinal);
        SupportsLiveInputCertificateAuthorities = false;
        InvalidateLiveInputCertificateSelection();
        NotifyLiveInputCertificateProperties();
    }

    private void OnLiveInputCertificateChannelChanged(string? channelId)
    {
        if (_liveInputCertificateChannelId == channelId) return;
        // The capability read for the old channel no longer applies until it is read again for the
        // new one.
        _liveInputCertificateChannelId = null;
        SupportsLiveInputCertificateAuthorities = false;
        ResetLiveInputCertificateEditor();
    }

    private void ResetLiveInputCertificateEditor()
    {
        InvalidateLiveInputCertificateSelection();
        _liveInputCertificateDraft = null;
        _removeLiveInputCertificateAuthorities = false;
        NotifyLiveInputCertificateProperties();
    }

    private void NotifyLiveInputCertificateProperties()
    {
        OnPropertyChanged(nameof(LiveInputHasStoredCertificateAuthorities));
        OnPropertyChanged(nameof(IsLiveInputCertificateProtocolSupported));
        OnPropertyChanged(nameof(IsLiveInputCertificateVisible));
        OnPropertyChanged(nameof(CanChooseLiveInputCertificateAuthorities));
        OnPropertyChanged(nameof(CanRemoveLiveInputCertificateAuthorities));
        OnPropertyChanged(nameof(CanUndoLiveInputCertificateChange));
        OnPropertyChanged(nameof(WillRemoveLiveInputCertificatesOnProtocolChange));
        OnPropertyChanged(nameof(LiveInputCertificateStatusText));
    }
}
