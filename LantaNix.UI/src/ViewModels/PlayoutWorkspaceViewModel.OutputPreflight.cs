/*
 * Declares bindable fields for preflight result flags and status, open flags for the variant and
 * endpoint editors and their delete confirmations, the selected variant and endpoint, and the
 * variant editor's form inputs. The toolkit generator exposes each field as a public property that
 * raises change notifications, so views bind to these generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Holds the output-variant editor, endpoint editor, and preflight binding state.
/// </summary>
public sealed partial class PlayoutWorkspaceViewModel
{
    [ObservableProperty]
    private bool _hasOutputVariants;

    [ObservableProperty]
    private bool _hasAvailableOutputEncoders;

    [ObservableProperty]
    private bool _hasOutputPreflightResult;

    [ObservableProperty]
    private bool _hasOutputPreflightIssues;

    [ObservableProperty]
    private bool _canOutputStart;

    [ObservableProperty]
    private bool _isOutputPreflightRunning;

    /// <summary>
    /// The status text and its tone start as empty strings instead of null, so bindings show
    /// nothing until a value is set.
    /// </summary>
    [ObservableProperty]
    private string _outputPreflightStatusText = string.Empty;

    [ObservableProperty]
    private string _outputPreflightTone = string.Empty;

    [ObservableProperty]
    private bool _isOutputVariantEditorOpen;

    [ObservableProperty]
    private bool _isOutputVariantDeleteConfirmationOpen;

    [ObservableProperty]
    private bool _isOutputEndpointEditorOpen;

    [ObservableProperty]
    private bool _isOutputEndpointDeleteConfirmationOpen;

    /// <summary>
    /// Null means no variant is selected. The same holds for the endpoint below.
    /// </summary>
    [ObservableProperty]
    private PlayoutOutputVariantViewModel? _selectedOutputVariant;

    [ObservableProperty]
    private PlayoutOutputEndpointViewModel? _selectedOutputEndpoint;

    [ObservableProperty]
    private string _outputVariantName = string.Empty;

    [ObservableProperty]
    private bool _outputVariantEnabled;

    [ObservableProperty]
    private PlayoutFormatOption? _selectedOutputFormat;

    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputVideoCodec;

    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputEncoder;

    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputEncoderDevice;

    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputRateControl;

    /// <summary>
    /// The bit rates are nullable decimals, so an empty numeric field stays null instead of
    /// becoming zero. The names give the unit as kilobits per second.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputVideoBitRateKbps;

    [ObservableProperty]
    private decimal? _outputMaximumVideoBitRateKbps;

    /// <summary>
    /// The GOP length is counted in frames and is nullable like the bit rates above.
    /// </summary>
    [ObservableProperty]
    private decimal? _outputGopFrames;

    [ObservableProperty]
    private PlayoutOutputOption? _selectedOutputAudioCodec;
}
