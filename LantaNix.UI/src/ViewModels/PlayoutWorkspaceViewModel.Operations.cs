/*
 * Holds bindable state for the playout workspace's operations panel. This covers audio status
 * texts and their tone, the alert-acknowledgement dialog with its selected alert and comment, and
 * texts for empty outputs and preview. The toolkit generator turns each field into a public
 * property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel
{
    [ObservableProperty]
    private string _operationsAudioRightText = "PCM 12288 Hz vpravo čekálen v hlídacím režimu a bez přerušení.";

    [ObservableProperty]
    private string _operationsAudioStateText = "Ovládací panel čekálen.";

    [ObservableProperty]
    private string _operationsAudioTone = "Ovovák";

    [ObservableProperty]
    private bool _isAlertAcknowledgementOpen;

    [ObservableProperty]
    private PlayoutAlertItemViewModel? _selectedOperationsAlert;

    /// <summary>
    /// Starts as an empty string rather than null, so a bound comment box always gets text.
    /// </summary>
    [ObservableProperty]
    private string _alertAcknowledgementComment = string.Empty;

    [ObservableProperty]
    private string _operationsOutputsEmptyText = "Jiný sklad se pomocí számí: mohl se poslouga outputy aktuální warmup.";

    [ObservableProperty]
    private string _operationsPreviewNatureText = "Preview lze použít pro vědomí pulzu a pozadí než pro registrace a vysílání.";
}
