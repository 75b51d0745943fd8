/*
 * Declares bindable state for redundancy settings, export, operations metrics, maintenance,
 * support bundles and host shutdown confirmation. Each field is turned by the CommunityToolkit
 * source generator into a public property that raises change notifications. This part of the
 * partial class holds no logic itself.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutWorkspaceViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each [ObservableProperty] field yields a public property named in PascalCase, so
    /// redundancyIntervalSeconds becomes RedundancyIntervalSeconds, and its setter raises
    /// notifications only when the new value differs from the current one.
    /// </summary>
    [ObservableProperty]
    private string redundancyIntervalSeconds;

    [ObservableProperty]
    private string redundancyKey;

    [ObservableProperty]
    private bool redundancyHasStoredKey;
    [ObservableProperty] private bool redundancyRemoveKey;

    [ObservableProperty]
    private bool redundancySecretStorageAvailable;
    [ObservableProperty] private string redundancyStatusText;
    [ObservableProperty] private bool isRedundancyStatusError;
    [ObservableProperty] private string redundancyReadinessText;
    [ObservableProperty] private bool isRedundancyReady;

    [ObservableProperty] private string exportFromDate;
    [ObservableProperty] private string exportToDate;
    /// <summary>
    /// These nullable dates start as null, as do the string fields here, since none of them has an
    /// initializer.
    /// </summary>
    [ObservableProperty] private DateTime? exportFromDateValue;
    [ObservableProperty] private DateTime? exportToDateValue;
    [ObservableProperty] private PlayoutNamedOption selectedExportFormat;
    /// <summary>
    /// Starts true, like hasOperationsMetrics, while the other bool fields start false.
    /// </summary>
    [ObservableProperty] private bool exportAdvertisingOnly = true;
    [ObservableProperty] private bool isExporting;
    [ObservableProperty] private string exportStatusText;
    [ObservableProperty] private bool isExportStatusError;
    [ObservableProperty] private string metricsTimingText;
    [ObservableProperty] private string metricsLatenessText;
    [ObservableProperty] private string metricsFallbackText;
    [ObservableProperty] private string metricsDeliveryText;
    /// <summary>
    /// Setting ExportSummaryText also raises a change for HasExportPreview, so bindings to it are
    /// read again rather than keeping a stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasExportPreview))]
    private string exportSummaryText;
    [ObservableProperty] private bool hasOperationsMetrics = true;
    [ObservableProperty] private bool isJournalDegraded;
    [ObservableProperty] private string journalDegradedText;
    [ObservableProperty] private string maintenanceStatusText;
    [ObservableProperty] private bool isMaintenanceStatusError;
    [ObservableProperty] private bool isMaintenanceBusy;
    [ObservableProperty] private string selectedBackupPath;
    [ObservableProperty] private string supportBundleStatusText;
    [ObservableProperty] private bool isSupportBundleStatusError;
    [ObservableProperty] private bool isSupportBundleBusy;
    [ObservableProperty] private bool isHostShutdownConfirmationOpen;
}
