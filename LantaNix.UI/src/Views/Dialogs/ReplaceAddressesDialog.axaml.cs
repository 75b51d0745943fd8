using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LantaNix.UI;
using LantaNix.UI.Services;

namespace LantaNix.UI.Views.Dialogs;

/// <summary>
/// "Replace in addresses" across all the modules of a group at once: a preview per module×field
/// (**masked** before and after), a "restart the running modules" checkbox (ticked by default) and
/// <b>a single</b> confirmation. Does NOT change anything: <see cref="Apply_Click"/> only hands the
/// current changes over in <see cref="Plan"/> and closes.
/// </summary>
public partial class ReplaceAddressesDialog : Window
{
    private readonly Func<string, string, IReadOnlyList<AddressReplacement.Change>>? _plan;

    public IReadOnlyList<AddressReplacement.Change>? Plan { get; private set; }

    /// <summary>Whether the modules that change should be restarted now (ticked by default).</summary>
    public bool RestartRunning => RestartBox.IsChecked == true;

    private IReadOnlyList<AddressReplacement.Change> _current = Array.Empty<AddressReplacement.Change>();

    /// <summary>For XAML.</summary>
    public ReplaceAddressesDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// <paramref name="plan"/>: a change calculation for the search and replacement text
    /// — it is re-run as the user types. A <c>null</c> stays in design mode (empty).
    /// </summary>
    public ReplaceAddressesDialog(string groupName, Func<string, string, IReadOnlyList<AddressReplacement.Change>>? plan) : this()
    {
        _plan = plan;
        Title = string.Format(Localization.Get("replaceTitle", "Replace in addresses — {0}"), groupName);
        // Runs once before any typing so the preview, summary and Apply state match the empty
        // boxes; with empty search text the summary stays blank.
        Refresh();
    }

    private void Query_TextChanged(object? sender, TextChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Without a calculation (XAML or design use) the preview stays empty and Apply stays
        // disabled, as set in the markup.
        if (_plan is null) return;
        string pattern = FindBox.Text ?? "";
        // Both boxes feed one call, so editing either the search or the replacement recomputes the
        // whole list; _current is what Apply hands over.
        _current = _plan(pattern, ReplaceBox.Text ?? "");
        PreviewList.ItemsSource = _current.Select(c => new ReplaceAddressRow(
            c.Module.Name + " · " + FieldLabel(c.Field) + (c.Count > 1 ? $" ×{c.Count}" : ""),
            c.MaskedBefore, c.MaskedAfter, c.IsHidden)).ToList();
        // Only summarize once there's a search.
        SummaryText.Text = pattern.Length == 0
            ? ""
            : _current.Count == 0
                ? Localization.Get("replaceNothing", "No matches.")
                : string.Format(Localization.Get("replaceSummary", "Will change: {0} module(s), {1} field(s), {2} replacement(s)."),
                    _current.Select(c => c.Module).Distinct().Count(), _current.Count, _current.Sum(c => c.Count));
        ApplyButton.IsEnabled = _current.Count > 0;
    }

    /// <summary>
    /// Matched case-insensitively; a field name not listed here is shown as it stands.
    /// </summary>
    internal static string FieldLabel(string field) => field.ToLowerInvariant() switch
    {
        "inputstreamlink" or "inputurl" or "camerartsplink" or "externalaudiosource" => Localization.Get("replaceFieldInput", "Input"),
        "outputstreamlink" or "streamoutputlink" or "outputurl" or "streamoutput" => Localization.Get("replaceFieldOutput", "Output"),
        "outputs" => Localization.Get("replaceFieldOutputs", "Outputs"),
        "profiles" => Localization.Get("replaceFieldProfiles", "Profiles"),
        "processingappconfig" or "customargs" => Localization.Get("replaceFieldArgs", "Parameters"),
        "recordfolder" => Localization.Get("replaceFieldFolder", "Recording folder"),
        "webhookserver" => Localization.Get("replaceFieldWebhook", "Webhook"),
        "backupconfig" => Localization.Get("replaceFieldBackup", "Backup configuration"),
        "previewurl" => Localization.Get("replaceFieldPreview", "Preview address"),
        _ => field,
    };

    private void Apply_Click(object? sender, RoutedEventArgs e)
    {
        // Plan stays null on Cancel or on closing the window, so a null Plan means "do nothing";
        // only Apply sets it, and Apply is enabled only while _current is non-empty.
        Plan = _current;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
