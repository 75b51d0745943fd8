/*
 * View model for the transcoder template dialog. It opens against an editor and a template store,
 * and loads the user's saved templates together with the built-in catalog. It then moves between
 * Browse, Manage, Save, Import, Export, Confirm and Error modes by setting Mode. When the
 * selection changes, the output-mapping and device rows are rebuilt and an apply plan is prepared.
 * Edits in the save form recapture and revalidate the template. Store and editor work runs through
 * Run, which rejects overlapping calls via IsBusy and turns exceptions into Feedback text. Ask
 * parks a pending action in Confirm mode until Confirm or CancelConfirmation. Undo records are
 * kept per module instance, so one apply per module can be reversed later.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Services;
using LantaNix.Modules.BuiltIn;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.BuiltIn.Transcoder.Templates;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Views.Components.Modules;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace LantaNix.UI.ViewModels;

public sealed partial class TranscoderTemplatesViewModel : ObservableObject
{
    private TranscoderView? _editor;
    private ModuleModel? _module;
    /// <summary>
    /// Keyed by reference identity, so distinct module objects never share an undo record even if
    /// they compare equal. Apply overwrites the entry and UndoCore removes it, so only the most
    /// recent apply per module can be undone.
    /// </summary>
    private readonly Dictionary<ModuleModel, TranscoderTemplateUndo> _undo = new(ReferenceEqualityComparer.Instance);
    private TranscoderTemplateStore? _store;
    private IFileDialogService? _files;
    private Func<bool>? _targetExists;
    private TranscoderTemplateLibrary? _library;
    /// <summary>
    /// Empty until OpenAsync supplies an inventory or asks the editor for one.
    /// </summary>
    private TranscoderTemplateHardwareInventory _inventory = new();
    /// <summary>
    /// Set by UpdatePreview in Browse mode and reset to null when preparation throws; Apply does
    /// nothing without it.
    /// </summary>
    private TranscoderTemplatePlan? _plan;
    private readonly List<TranscoderTemplateEntry> _entries = [];
    /// <summary>
    /// The entry being renamed, copied or updated; null when kind is "new".
    /// </summary>
    private TranscoderTemplateEntry? _saveSource;
    /// <summary>
    /// Holds the chosen file's bytes between ChooseImport and Import, and is cleared after a
    /// successful import.
    /// </summary>
    private byte[]? _importBytes;
    /// <summary>
    /// One of "new", "update", "rename" or "copy". It decides how CaptureTemplate builds the
    /// template and which label SaveAction shows.
    /// </summary>
    private string _saveKind = "new";
    /// <summary>
    /// Pending action stored by Ask and run by Confirm.
    /// </summary>
    private Func<Task>? _confirmed;
    /// <summary>
    /// Mode to restore when a confirmation is cancelled.
    /// </summary>
    private TranscoderTemplateDialogMode _returnMode;
    /// <summary>
    /// While true, UpdatePreview returns at once, so any refresh triggered while BuildRows refills
    /// the row collections is skipped; OnSelectedChanged calls UpdatePreview once the rows are
    /// complete.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Serialized save-form state taken at the end of BeginSave; Close and Back compare SaveState
    /// against it to decide whether to ask before discarding edits.
    /// </summary>
    private string _saveBaseline = "";

    [ObservableProperty] public partial bool IsOpen { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial TranscoderTemplateDialogMode Mode { get; set; }
    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial bool ShowBuiltins { get; set; }
    [ObservableProperty] public partial TranscoderTemplateEntry? Selected { get; set; }
    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial string Description { get; set; } = "";
    [ObservableProperty] public partial bool SaveAddresses { get; set; }
    [ObservableProperty] public partial bool SaveControls { get; set; }
    [ObservableProperty] public partial bool KeepCurrentAddresses { get; set; } = true;
    [ObservableProperty] public partial bool ExportAddresses { get; set; }
    [ObservableProperty] public partial TranscoderTemplateChoice? CaptureMode { get; set; }
    [ObservableProperty] public partial TranscoderTemplateChoice? ApplyRawMode { get; set; }
    [ObservableProperty] public partial TranscoderTemplateChoice? ImportMode { get; set; }
    [ObservableProperty] public partial string Feedback { get; set; } = "";
    [ObservableProperty] public partial string Preview { get; set; } = "";
    [ObservableProperty] public partial string Readiness { get; set; } = "";
    [ObservableProperty] public partial string Confirmation { get; set; } = "";
    [ObservableProperty] public partial bool CanApply { get; set; }
    [ObservableProperty] public partial bool CanSave { get; set; }
    [ObservableProperty] public partial bool CanRecover { get; set; }
    [ObservableProperty] public partial bool HasRawSource { get; set; }
    public ObservableCollection<TranscoderTemplateMappingRow> Mappings { get; } = [];
    public ObservableCollection<TranscoderTemplateDeviceRow> DeviceRows { get; } = [];
    public ObservableCollection<TranscoderTemplatePreviewSection> PreviewSections { get; } = [];
    public IReadOnlyList<TranscoderTemplateChoice> RawModes { get; private set; } = [];
    public IReadOnlyList<TranscoderTemplateChoice> ImportModes { get; private set; } = [];
    /// <summary>
    /// Drives the editor's undo availability for the given module instance.
    /// </summary>
    public bool HasUndoFor(ModuleModel module) => _undo.ContainsKey(module);
    /// <summary>
    /// The structured sections are hidden in Import mode, where Preview holds only the list of
    /// imported template names.
    /// </summary>
    public bool ShowStructuredPreview => ShowPreview && !IsImport;
    /// <summary>
    /// Shows either built-ins or user templates, never both, then keeps entries whose name or
    /// description contains the trimmed search text, ignoring case. An empty or blank search
    /// matches every entry, because Contains("") is true; "news" matches a template named "Evening
    /// NEWS".
    /// </summary>
    public IEnumerable<TranscoderTemplateEntry> Entries => _entries.Where(entry => entry.IsBuiltin == ShowBuiltins &&
        (entry.Name.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase) ||
         entry.Description.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase)));
    public bool HasEntries => Entries.Any();
    public bool IsLibrary => Mode is TranscoderTemplateDialogMode.Browse or TranscoderTemplateDialogMode.Manage;
    public bool IsManage => Mode == TranscoderTemplateDialogMode.Manage;
    public bool IsSave => Mode == TranscoderTemplateDialogMode.Save;
    public bool IsImport => Mode == TranscoderTemplateDialogMode.Import;
    public bool IsExport => Mode == TranscoderTemplateDialogMode.Export;
    public bool IsConfirm => Mode == TranscoderTemplateDialogMode.Confirm;
    public bool IsError => Mode == TranscoderTemplateDialogMode.Error;
    public bool IsBrowse => Mode == TranscoderTemplateDialogMode.Browse;
    public bool HasSelection => Selected != null;
    public bool CanEditSelected => Selected is { IsBuiltin: false };
    public bool SelectedHasAddresses => Selected?.Value.IncludesAddresses == true;
    /// <summary>
    /// With no selection the lifted comparison null &gt; 0 is false, so this reads false.
    /// </summary>
    public bool SelectedHasRaw => Selected?.Value.Settings.CustomArgs.Length > 0;
    public bool ShowApplySettings => IsBrowse && HasSelection;
    public bool HasReadiness => ShowApplySettings && Readiness.Length > 0;
    /// <summary>
    /// Mappings only matter when current addresses are kept, and they are hidden for a template
    /// with a raw command unless the user chose form mode.
    /// </summary>
    public bool ShowMappings => ShowApplySettings && KeepCurrentAddresses && (!SelectedHasRaw || ApplyRawMode?.Id == "form");
    public bool ShowDevices => ShowApplySettings && (!SelectedHasRaw || ApplyRawMode?.Id == "form");
    public bool ShowPreview => !IsConfirm && !IsError && Preview.Length > 0;
    public bool ShowBack => IsSave || IsImport || IsExport;
    public bool ShowReload => IsLibrary || IsError;
    /// <summary>
    /// Rename and copy reuse the stored template as is, so the capture options are hidden for them.
    /// </summary>
    public bool ShowSaveOptions => _saveKind is "new" or "update";
    /// <summary>
    /// Text keys are built from the mode name, e.g. Browse gives "TitleBrowse" and "HintBrowse".
    /// </summary>
    public string Title => TranscoderTemplateText.Get("Title" + Mode);
    public string Hint => TranscoderTemplateText.Get("Hint" + Mode);
    public string SaveAction => TranscoderTemplateText.Get(_saveKind == "update" ? "Update" : "Save");

    /// <summary>
    /// Ignored while the dialog is already open. It resets the dialog state, then does the loading
    /// inside Run with opening set, so any failure lands in Error mode with its message. The action
    /// picks the first screen: undo right away, the save form, or the Manage or Browse library with
    /// its first entry selected.
    /// </summary>
    public async Task OpenAsync(TranscoderView editor, TranscoderTemplateAction action,
        TranscoderTemplateStore store, IFileDialogService? files = null, Func<bool>? targetExists = null,
        TranscoderTemplateHardwareInventory? inventory = null)
    {
        if (IsOpen) return;
        _editor = editor;
        _module = editor.TemplateModule;
        _store = store;
        _files = files;
        _targetExists = targetExists;
        Feedback = ""; Search = "";
        ShowBuiltins = false;
        KeepCurrentAddresses = true; ExportAddresses = false; CanRecover = false;
        IsOpen = true;
        RawModes = [new("form", TranscoderTemplateText.Get("FormMode")), new("raw", TranscoderTemplateText.Get("RawMode"))];
        ImportModes = [new("copies", TranscoderTemplateText.Get("ImportCopies")),
            new("update", TranscoderTemplateText.Get("ImportUpdate"))];
        // RawModes and ImportModes are plain properties, so their change is raised by hand.
        OnPropertyChanged(nameof(RawModes)); OnPropertyChanged(nameof(ImportModes));
        await Run(async () =>
        {
            // Flushed before the inventory and library are read, so later captures and previews
            // see the editor's latest edits in the module.
            await editor.FlushTemplateDraftAsync();
            _inventory = inventory ?? editor.TemplateInventory();
            await ReloadLibrary();
            editor.SetTemplateUndoAvailable(HasUndoFor(_module!));
            // On success the undo path closes the dialog; if it throws, Run shows the error in
            // Error mode.
            if (action == TranscoderTemplateAction.Undo) await UndoCore();
            else if (action == TranscoderTemplateAction.Save) BeginSave("new");
            else
            {
                Mode = action == TranscoderTemplateAction.Manage ? TranscoderTemplateDialogMode.Manage
                    : TranscoderTemplateDialogMode.Browse;
                SelectFirst();
            }
        }, opening: true);
    }

    /// <summary>
    /// Reads the store on a worker thread. User templates come first, flagged as not built-in;
    /// catalog templates follow, flagged as built-in, with their name and description passed
    /// through Localization, both in the template copy and in the entry's display fields. The
    /// previous list is discarded each time.
    /// </summary>
    private async Task ReloadLibrary()
    {
        _library = await Task.Run(() => _store!.Read());
        _entries.Clear();
        _entries.AddRange(_library.File.Templates.Select(template =>
            new TranscoderTemplateEntry(template, false, template.Name, template.Description)));
        _entries.AddRange(TranscoderTemplateCatalog.Create().Select(item =>
            new TranscoderTemplateEntry(item.Template with
            {
                Name = Localization.Get(item.NameKey, item.Template.Name),
                Description = Localization.Get(item.DescriptionKey)
            }, true, Localization.Get(item.NameKey, item.Template.Name), Localization.Get(item.DescriptionKey))));
        // Entries is a computed view over _entries, so listeners are told to re-read it.
        RefreshEntries();
    }

    /// <summary>
    /// Switches to the user-template tab and selects its first visible entry.
    /// </summary>
    [RelayCommand] private void Mine() { ShowBuiltins = false; SelectFirst(); }
    /// <summary>
    /// Switches to the built-in tab and selects its first visible entry.
    /// </summary>
    [RelayCommand] private void Ready() { ShowBuiltins = true; SelectFirst(); }
    /// <summary>
    /// Rereads the store and returns to Browse mode with the first entry selected; it is also the
    /// way out of Error mode.
    /// </summary>
    [RelayCommand] private async Task Reload()
    {
        await Run(async () =>
        {
            await ReloadLibrary();
            Mode = TranscoderTemplateDialogMode.Browse;
            SelectFirst();
        });
    }
    [RelayCommand] private void NewTemplate() => BeginSave("new");
    /// <summary>
    /// Built-in templates cannot be renamed or updated; copying is allowed for any selection.
    /// </summary>
    [RelayCommand] private void Rename() { if (CanEditSelected) BeginSave("rename"); }
    [RelayCommand] private void Copy() { if (Selected != null) BeginSave("copy"); }
    [RelayCommand] private void Update() { if (CanEditSelected) BeginSave("update"); }

    /// <summary>
    /// Fills the save form for the given kind. Names over 80 characters are cut to 80. A copy keeps
    /// at most 65 characters and adds a space and the copy suffix, so an 80-character name becomes
    /// 65 characters plus the suffix. When the module has a raw CustomArgs command, CaptureMode is
    /// left unset so the user must pick form or raw; otherwise form is preselected.
    /// </summary>
    private void BeginSave(string kind)
    {
        _saveKind = kind;
        _saveSource = kind == "new" ? null : Selected;
        HasRawSource = _module?.GetConfig("CustomArgs") is { Length: > 0 };
        Name = kind == "new" ? _module?.Name ?? "" : _saveSource?.Name ?? "";
        if (Name.Length > 80) Name = Name[..80];
        if (kind == "copy") Name = Name[..Math.Min(Name.Length, 65)] + " " + TranscoderTemplateText.Get("CopySuffix");
        Description = kind == "new" ? "" : _saveSource?.Description ?? "";
        SaveAddresses = kind == "update" && _saveSource?.Value.IncludesAddresses == true;
        SaveControls = kind == "update" && _saveSource?.Value.IncludesControls == true;
        CaptureMode = HasRawSource ? null : RawModes[0];
        // Mode becomes Save only after the fields are filled, so (unless the dialog was already in
        // Save mode) the change handlers' UpdateSave calls return early. The baseline is then
        // taken and one UpdateSave validates the finished form.
        Feedback = ""; Mode = TranscoderTemplateDialogMode.Save; _saveBaseline = SaveState(); UpdateSave();
        OnPropertyChanged(nameof(ShowSaveOptions)); OnPropertyChanged(nameof(SaveAction));
    }

    /// <summary>
    /// Rename and copy start from a copy of the stored template with the new name and description
    /// trimmed. A copy gets a fresh 32-hex-digit id and revision 1, while a rename keeps both.
    /// Other kinds capture the module's current state with the chosen options and device
    /// preferences. An update then takes the source's id, revision and creation time, so it
    /// replaces the existing template rather than adding one.
    /// </summary>
    private TranscoderTemplate CaptureTemplate()
    {
        if (_module == null) throw new TranscoderTemplateException("module-gone");
        if (_saveKind is "rename" or "copy")
        {
            var entry = _saveSource ?? throw new TranscoderTemplateException("not-found");
            return TranscoderTemplateJson.Copy(entry.Value) with
            {
                Id = _saveKind == "copy" ? Guid.NewGuid().ToString("N") : entry.Value.Id,
                Revision = _saveKind == "copy" ? 1L : entry.Value.Revision,
                Name = Name.Trim(), Description = Description.Trim()
            };
        }
        // An unset or unknown choice passes null to Capture.
        TranscoderTemplateCaptureMode? raw = CaptureMode?.Id switch { "form" => TranscoderTemplateCaptureMode.Form,
            "raw" => TranscoderTemplateCaptureMode.Raw, _ => null };
        var captured = TranscoderTemplateApplication.Capture(_module, Name, Description, SaveAddresses, SaveControls, raw,
            _editor!.TemplateDevicePreferences(_inventory));
        if (_saveKind == "update" && _saveSource is { } source)
        {
            return captured with { Id = source.Value.Id, Revision = source.Value.Revision, CreatedAt = source.Value.CreatedAt };
        }
        return captured;
    }

    /// <summary>
    /// Only runs in Save mode. Any failure in capture, validation or the name check disables Save,
    /// shows the error text and clears the structured preview.
    /// </summary>
    private void UpdateSave()
    {
        if (!IsSave) return;
        try
        {
            var value = CaptureTemplate();
            TranscoderTemplateValidation.Validate(value);
            // Names must be unique among user templates, ignoring case, but a template's own id is
            // skipped. Renaming "News" to "news" therefore passes, while saving a new "news" next
            // to an existing "News" fails with duplicate-name; built-in names are never checked.
            if (_entries.Any(entry => !entry.IsBuiltin && entry.Value.Id != value.Id &&
                string.Equals(entry.Name, value.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                throw new TranscoderTemplateException("duplicate-name");
            CanSave = true; Feedback = ""; Preview = Describe(value);
            SetPreviewSections(value);
        }
        catch (Exception ex) { CanSave = false; Feedback = TranscoderTemplateText.Error(ex); PreviewSections.Clear(); }
    }

    [RelayCommand] private async Task Save()
    {
        // Updating overwrites a stored template, so it goes through the confirmation step first
        // and Confirm then runs SaveCore inside Run.
        if (_saveKind == "update") { Ask(TranscoderTemplateText.Get("UpdateConfirm"), SaveCore); return; }
        await Run(SaveCore);
    }
    private async Task SaveCore()
    {
        // Checked again because SaveCore can be reached from Confirm after the form has changed.
        if (!CanSave || _library == null) return;
        EnsureTarget();
        // Captured anew rather than reusing the preview value, so the saved template reflects the
        // module at the moment of saving.
        var captured = CaptureTemplate();
        // Passes the library ETag from the last read; the store's result replaces _library.
        _library = await Task.Run(() => _store!.Save(captured, _library.ETag));
        _editor!.ShowTemplateMessage(string.Format(TranscoderTemplateText.Get("Saved"), captured.Name));
        IsOpen = false;
    }

    /// <summary>
    /// Works only with the plan left by the last UpdatePreview. The target is checked again before
    /// anything changes, the returned undo record replaces any earlier one for this module, and the
    /// editor reloads its values before the dialog closes.
    /// </summary>
    [RelayCommand] private async Task Apply()
    {
        await Run(async () =>
        {
            if (!CanApply || _plan == null) return;
            EnsureTarget();
            var undo = TranscoderTemplateApplication.Apply(_module!, _plan, _targetExists);
            _undo[_module!] = undo;
            await _editor!.ReloadTemplateValuesAsync();
            _editor.SetTemplateUndoAvailable(true);
            IsOpen = false;
        });
    }

    /// <summary>
    /// Throws nothing-to-undo when this module has no recorded apply. The template name is read
    /// from the module config before Undo runs, so the message uses the value present while the
    /// applied template is still in place.
    /// </summary>
    private async Task UndoCore()
    {
        EnsureTarget();
        if (!_undo.TryGetValue(_module!, out var undo)) throw new TranscoderTemplateException("nothing-to-undo");
        string name = _module!.GetConfig("__transcoderTemplate.name");
        TranscoderTemplateApplication.Undo(_module, undo); _undo.Remove(_module);
        await _editor!.ReloadTemplateValuesAsync(); _editor.SetTemplateUndoAvailable(false);
        _editor.ShowTemplateMessage(string.Format(TranscoderTemplateText.Get("Undone"), name)); IsOpen = false;
    }

    /// <summary>
    /// The selection and ETag are captured now, not when the user confirms, so the delete targets
    /// the entry that was named in the question. After deleting it reloads and stays in Manage
    /// mode.
    /// </summary>
    [RelayCommand] private void Delete()
    {
        if (!CanEditSelected || _library == null) return;
        var selected = Selected!; var tag = _library.ETag;
        Ask(string.Format(TranscoderTemplateText.Get("DeleteConfirm"), selected.Name), async () =>
        {
            _library = await Task.Run(() => _store!.Delete(selected.Value.Id, tag)); await ReloadLibrary(); Mode = TranscoderTemplateDialogMode.Manage; SelectFirst();
        });
    }

    /// <summary>
    /// A cancelled picker returns quietly. Files over 8 MiB (8,388,608 bytes) are rejected before
    /// reading, and the bytes are parsed before switching to Import mode, so a file that fails to
    /// parse never reaches Import. The preview lists the names of the templates in the file.
    /// </summary>
    [RelayCommand] private async Task ChooseImport()
    {
        await Run(async () =>
        {
            if (_files == null) throw new TranscoderTemplateException("picker-unavailable");
            var path = await _files.OpenFileAsync(TranscoderTemplateText.Get("Import"), "JSON", "*.json");
            if (path == null) return;
            if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new TranscoderTemplateException("file-too-large");
            _importBytes = await File.ReadAllBytesAsync(path);
            var parsed = TranscoderTemplateJson.Parse(_importBytes);
            Preview = string.Join(Environment.NewLine, parsed.Templates.Select(template => template.Name));
            ImportMode = ImportModes[0]; Mode = TranscoderTemplateDialogMode.Import;
            Feedback = string.Format(TranscoderTemplateText.Get("ImportCount"), parsed.Templates.Count);
        });
    }

    /// <summary>
    /// Any choice other than "update", including none, imports as copies. After a successful import
    /// it switches to the user tab in Manage mode.
    /// </summary>
    [RelayCommand] private async Task Import()
    {
        await Run(async () =>
        {
            if (_importBytes == null || _library == null) return;
            var mode = ImportMode?.Id == "update" ? TranscoderTemplateImportMode.UpdateById : TranscoderTemplateImportMode.Copies;
            _library = await Task.Run(() => _store!.Import(_importBytes, _library.ETag, mode));
            _importBytes = null;
            await ReloadLibrary(); ShowBuiltins = false; Mode = TranscoderTemplateDialogMode.Manage;
            SelectFirst(); Feedback = TranscoderTemplateText.Get("Imported");
        });
    }

    [RelayCommand] private void BeginExport()
    {
        // Only user templates can be exported.
        if (!CanEditSelected) return;
        ExportAddresses = false; Mode = TranscoderTemplateDialogMode.Export; Preview = Describe(Selected!.Value);
    }
    /// <summary>
    /// The export bytes are built before the save dialog opens. Characters invalid in file names
    /// are replaced by '_', so "A/B" gives the suggested name "A_B.json". The data is written to a
    /// uniquely named temporary file beside the target and moved over it with overwrite, and the
    /// finally block removes the temporary file if the move did not happen. A cancelled save dialog
    /// leaves the mode unchanged.
    /// </summary>
    [RelayCommand] private async Task Export()
    {
        await Run(async () =>
        {
            if (Selected == null || _files == null) throw new TranscoderTemplateException("picker-unavailable");
            byte[] bytes = await Task.Run(() => _store!.Export([Selected.Value.Id], ExportAddresses, _library?.ETag));
            string stem = new(Selected.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string? path = await _files.SaveFileAsync(TranscoderTemplateText.Get("Export"), stem + ".json", "JSON", "*.json");
            if (path == null) return;
            string staged = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try { await File.WriteAllBytesAsync(staged, bytes); File.Move(staged, path, true); }
            finally { if (File.Exists(staged)) File.Delete(staged); }
            Mode = TranscoderTemplateDialogMode.Manage; Feedback = TranscoderTemplateText.Get("Exported");
        });
    }

    [RelayCommand] private async Task Recover()
    {
        // Asks the store to recover, then reloads and returns to Browse; CanRecover is cleared
        // only when all of this succeeds.
        await Run(async () => { await Task.Run(() => _store!.Recover()); await ReloadLibrary(); CanRecover = false; Mode = TranscoderTemplateDialogMode.Browse; SelectFirst(); });
    }

    /// <summary>
    /// Ignored while an operation runs. In Confirm mode it only cancels the question, and an edited
    /// save form asks before closing.
    /// </summary>
    [RelayCommand] private void Close()
    {
        if (IsBusy) return;
        if (IsConfirm) { CancelConfirmation(); return; }
        if (IsSave && SaveState() != _saveBaseline) Ask(TranscoderTemplateText.Get("DiscardConfirm"), () => { IsOpen = false; return Task.CompletedTask; });
        else IsOpen = false;
    }
    /// <summary>
    /// If the pending action throws, Run shows the error and Mode stays Confirm, because only the
    /// action itself moves the dialog on.
    /// </summary>
    [RelayCommand] private async Task Confirm() => await Run(() => _confirmed?.Invoke() ?? Task.CompletedTask);
    [RelayCommand] private void CancelConfirmation() { Mode = _returnMode; _confirmed = null; Feedback = ""; }
    [RelayCommand] private void Back()
    {
        if (IsSave && SaveState() != _saveBaseline)
        { Ask(TranscoderTemplateText.Get("DiscardConfirm"), () => { BackToLibrary(); return Task.CompletedTask; }); return; }
        BackToLibrary();
    }
    private void BackToLibrary() { Mode = TranscoderTemplateDialogMode.Manage; Feedback = ""; UpdatePreview(); }
    /// <summary>
    /// Remembers the current mode so CancelConfirmation can return to it.
    /// </summary>
    private void Ask(string text, Func<Task> action) { _returnMode = Mode; Confirmation = text; _confirmed = action; Mode = TranscoderTemplateDialogMode.Confirm; }

    /// <summary>
    /// A call made while another is running is dropped, not queued. Feedback is cleared first and
    /// replaced by the error text on failure. When opening, a failure switches to Error mode.
    /// CanRecover is recomputed on every failure: it is true only for a template exception other
    /// than unsupported-version when the store reports a valid backup.
    /// </summary>
    private async Task Run(Func<Task> action, bool opening = false)
    {
        if (IsBusy) return;
        IsBusy = true; Feedback = "";
        try { await action(); }
        catch (Exception ex)
        {
            Feedback = TranscoderTemplateText.Error(ex);
            if (opening) Mode = TranscoderTemplateDialogMode.Error;
            CanRecover = ex is TranscoderTemplateException { Code: not "unsupported-version" } && _store?.HasValidBackup == true;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Throws module-gone when there is no module, when the editor now shows a different module, or
    /// when the existence callback returns false; with no callback that last check is skipped.
    /// </summary>
    private void EnsureTarget()
    {
        if (_module == null || _editor?.TemplateModule != _module ||
            _targetExists?.Invoke() == false) throw new TranscoderTemplateException("module-gone");
    }

    private void RefreshEntries()
    { OnPropertyChanged(nameof(Entries)); OnPropertyChanged(nameof(HasEntries)); }
    private void SelectFirst() => Selected = Entries.FirstOrDefault();
    /// <summary>
    /// Snapshot of the editable save fields, used only for the unsaved-changes comparison.
    /// </summary>
    private string SaveState() => JsonSerializer.Serialize(new { Name, Description, SaveAddresses, SaveControls, Mode = CaptureMode?.Id });

    /// <summary>
    /// Rebuilds every row for the selected template. There is one mapping row and one device row
    /// per template output, then the decoder row, then the shared encoder row, which depends on the
    /// output rows added before it. Each mapping row offers "new output" (empty id) followed by the
    /// module's current outputs. A suggested mapping is preselected; if the module has no outputs,
    /// "new output" is chosen; otherwise the row starts unselected.
    /// </summary>
    private void BuildRows()
    {
        _updating = true;
        try
        {
            Mappings.Clear(); DeviceRows.Clear();
            if (Selected == null || _module == null) return;
            var snapshot = TranscoderTemplateSnapshot.Capture(_module);
            var outputs = snapshot.Profiles();
            var suggestions = TranscoderTemplateApplication.SuggestMappings(snapshot, Selected.Value);
            var choices = new[] { new TranscoderTemplateChoice("", TranscoderTemplateText.Get("NewOutput")) }
                .Concat(outputs.Select((p, i) => new TranscoderTemplateChoice(p.Id,
                    TranscoderTemplateText.OutputName(p.Name, i) + " · " + TranscoderTemplateText.Address(p.Url)))).ToArray();
            foreach (var output in Selected.Value.Outputs)
            {
                var row = new TranscoderTemplateMappingRow { Id = output.Id,
                    Name = TranscoderTemplateText.OutputName(output.Profile.Name, Selected.Value.Outputs.IndexOf(output)) + " · " + output.Profile.Resolution,
                    Choices = choices };
                if (suggestions.TryGetValue(output.Id, out string? id)) row.Selected = choices.First(choice => choice.Id == id);
                else if (outputs.Count == 0) row.Selected = choices[0];
                row.Changed += UpdatePreview;
                Mappings.Add(row);
                AddOutputDeviceRow(output);
            }
            AddDecoderRow();
            AddGlobalEncoderRow();
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Lists codecs in catalog order, limited to those in the inventory. Software and non-NVENC
    /// hardware codecs get a single option with no device. NVENC codecs get an automatic option
    /// plus one option per inventory device of the matching backend. A saved device selector is
    /// kept only when the output's codec uses NVENC.
    /// </summary>
    private void AddOutputDeviceRow(TranscoderTemplateOutput output)
    {
        var choices = new List<TranscoderTemplateDeviceOption>();
        foreach (string codec in VideoCodecCatalog.DisplayNames.Where(_inventory.AvailableCodecs.Contains))
        {
            if (!VideoCodecCatalog.IsHardware(codec))
            {
                choices.Add(new(codec, "", codec));
                continue;
            }
            if (VideoCodecCatalog.BackendOf(codec) != VideoCodecCatalog.EncoderBackend.Nvenc)
            {
                choices.Add(new(codec, "", codec));
                continue;
            }
            choices.Add(new(codec, "", codec + " · " + TranscoderTemplateText.Get("AutoDevice")));
            choices.AddRange(_inventory.Devices.Where(device => device.Backend == TranscoderTemplateHardware.Backend(codec))
                .Select(device => new TranscoderTemplateDeviceOption(codec, device.Selector,
                    codec + " · " + device.DisplayName + " [" + device.Selector + "]")));
        }
        string saved = TranscoderTemplateHardware.Backend(output.Profile.VideoCodec) == "nvenc" ? output.Profile.EncoderDevice : "";
        AddDeviceRow(output.Id, TranscoderTemplateText.OutputName(output.Profile.Name, Selected!.Value.Outputs.IndexOf(output)),
            output.Profile.VideoCodec, saved, choices);
    }

    /// <summary>
    /// Each decoder method gets an automatic option, with "none" shown as the CPU decoder. Methods
    /// other than "none" and "auto" also get one option per inventory device of the matching
    /// decoder backend.
    /// </summary>
    private void AddDecoderRow()
    {
        var choices = new List<TranscoderTemplateDeviceOption>();
        foreach (string method in _inventory.AvailableDecoders)
        {
            string caption = method == "none" ? TranscoderTemplateText.Get("CpuDecoder") : method;
            choices.Add(new(method, "", caption + " · " + TranscoderTemplateText.Get("AutoDevice")));
            if (method is not ("none" or "auto"))
                choices.AddRange(_inventory.Devices.Where(device => device.Backend == TranscoderTemplateHardware.DecoderBackend(method))
                    .Select(device => new TranscoderTemplateDeviceOption(method, device.Selector,
                        caption + " · " + device.DisplayName + " [" + device.Selector + "]")));
        }
        AddDeviceRow("decoder", TranscoderTemplateText.Get("Decoder"), Selected!.Value.Settings.HwAccel,
            Selected.Value.Settings.HwAccelDevice, choices);
    }

    /// <summary>
    /// Gathers the output rows whose chosen codec is hardware and does not name its own device:
    /// either a non-NVENC backend, or NVENC left on automatic. If there are none, no shared encoder
    /// row is added. Otherwise the first such codec defines the row. Its devices are limited to
    /// selectors that the inventory also lists under the backend of every collected choice, so with
    /// outputs on two backends only selectors present under both are offered.
    /// </summary>
    private void AddGlobalEncoderRow()
    {
        string selector = Selected!.Value.Settings.EncoderDevice;
        var requiredChoices = DeviceRows.Where(row => row.Role is not ("decoder" or "encoder")).Select(row => row.Selected)
            .Where(choice => choice != null && VideoCodecCatalog.IsHardware(choice.Codec) &&
                (TranscoderTemplateHardware.Backend(choice.Codec) != "nvenc" || choice.Selector.Length == 0)).ToArray();
        string? codec = requiredChoices.FirstOrDefault()?.Codec;
        if (codec == null) return;
        var choices = new List<TranscoderTemplateDeviceOption> { new(codec, "", TranscoderTemplateText.Get("AutoDevice")) };
        choices.AddRange(_inventory.Devices.Where(device => device.Backend == TranscoderTemplateHardware.Backend(codec) &&
            requiredChoices.All(choice => _inventory.Devices.Any(candidate =>
                candidate.Backend == TranscoderTemplateHardware.Backend(choice.Codec) && candidate.Selector == device.Selector)))
            .Select(device => new TranscoderTemplateDeviceOption(codec, device.Selector, device.DisplayName + " [" + device.Selector + "]")));
        AddDeviceRow("encoder", TranscoderTemplateText.Get("DefaultEncoder"), codec, selector, choices);
    }

    /// <summary>
    /// Called when an output device choice changes. It replaces the shared encoder row and carries
    /// over the previous choice when it was available and the new row still offers the same codec
    /// and selector.
    /// </summary>
    private void RefreshGlobalEncoderRow()
    {
        var row = DeviceRows.FirstOrDefault(row => row.Role == "encoder");
        var saved = row?.Selected;
        if (row != null) DeviceRows.Remove(row);
        AddGlobalEncoderRow();
        var replacement = DeviceRows.FirstOrDefault(row => row.Role == "encoder");
        if (replacement != null && saved is { Available: true })
            replacement.Selected = replacement.Choices.FirstOrDefault(choice => choice.Codec == saved.Codec && choice.Selector == saved.Selector)
                ?? replacement.Selected;
    }

    /// <summary>
    /// An empty selector preselects the automatic option for the codec. A non-empty selector is
    /// resolved through the template's saved device for this role: inventory devices are matched on
    /// backend and display name, and only a single match is used, so zero or several matches leave
    /// the row unresolved. An unresolved row, including one whose codec is missing from the
    /// inventory, gets a "choice required" placeholder built with a false flag and inserted first;
    /// UpdatePreview forwards only choices whose Available is true.
    /// </summary>
    private void AddDeviceRow(string role, string label, string codec, string selector,
        List<TranscoderTemplateDeviceOption> choices)
    {
        TranscoderTemplateDeviceOption? selected = selector.Length == 0
            ? choices.FirstOrDefault(choice => choice.Codec == codec && choice.Selector == "") : null;
        if (selector.Length > 0)
        {
            if (Selected!.Value.Devices.FirstOrDefault(device => device.Role == role) is { } saved)
            {
                var matching = _inventory.Devices.Where(device =>
                    device.Backend == saved.Backend && device.DisplayName == saved.DisplayName).ToArray();
                if (matching.Length == 1)
                    selected = choices.FirstOrDefault(choice => choice.Codec == codec && choice.Selector == matching[0].Selector);
            }
        }
        if (selected == null)
        {
            selected = new(codec, selector, codec + " · " + TranscoderTemplateText.Get("DeviceChoiceRequired"), false);
            choices.Insert(0, selected);
        }
        var row = new TranscoderTemplateDeviceRow { Role = role, Name = label, Choices = choices, Selected = selected };
        // Output rows feed the shared encoder row's requirements, so changing one rebuilds that
        // row before the preview is refreshed.
        row.Changed += () => { if (role is not ("decoder" or "encoder")) RefreshGlobalEncoderRow(); UpdatePreview(); };
        DeviceRows.Add(row);
    }

    /// <summary>
    /// The description and sections are refreshed in every mode, but a plan is prepared only in
    /// Browse. Mapping and available device choices become apply options, Prepare builds the plan,
    /// and the preview gains the resulting input address, output addresses and the before and after
    /// output counts.
    /// </summary>
    private void UpdatePreview()
    {
        if (_updating) return;
        if (Selected == null || _module == null)
        { CanApply = false; Preview = ""; PreviewSections.Clear(); return; }
        Preview = Describe(Selected.Value); SetPreviewSections(Selected.Value);
        if (!IsBrowse) { CanApply = false; Readiness = ""; return; }
        try
        {
            var options = new TranscoderTemplateApplyOptions
            {
                KeepCurrentAddresses = KeepCurrentAddresses, UseSavedRawCommand = ApplyRawMode?.Id == "raw",
                UseFormSettingsInstead = ApplyRawMode?.Id == "form"
            };
            foreach (var row in Mappings)
                if (row.Selected != null) options.OutputMappings[row.Id] = row.Selected.Id;
            foreach (var row in DeviceRows)
            {
                var choice = row.Selected;
                if (choice is { Available: true })
                    options.DeviceChoices[row.Role] = new TranscoderTemplateDeviceChoice(choice.Codec, choice.Selector);
            }
            _plan = TranscoderTemplateApplication.Prepare(_module, Selected.Value, options, _inventory);
            SetPreviewSections(Selected.Value, _plan);
            CanApply = true;
            // Missing fields are turned into readable text: "input" and "outputs" map to labels,
            // "output:#2" becomes the Output label followed by 2, and any other field loses its
            // first seven characters.
            Readiness = _plan.MissingFields.Count == 0 ? TranscoderTemplateText.Get("Ready")
                : TranscoderTemplateText.Get("FillAddresses") + " " + string.Join(", ", _plan.MissingFields.Select(field => field switch
                {
                    "input" => TranscoderTemplateText.Get("Input"), "outputs" => TranscoderTemplateText.Get("Output"),
                    _ when field.StartsWith("output:#", StringComparison.Ordinal) => TranscoderTemplateText.Get("Output") + " " + field[8..],
                    _ => field[7..]
                }));
            // Profiles are read from a snapshot built from the planned config and the pre-apply
            // controls, giving the outputs as they would be after applying.
            var after = new TranscoderTemplateSnapshot(_module.Id, _plan.Extra, _plan.Before.Controls, _module.Status).Profiles();
            Preview += Environment.NewLine + Environment.NewLine + TranscoderTemplateText.Get("Result") + ":" + Environment.NewLine
                + TranscoderTemplateText.Get("Input") + ": " + TranscoderTemplateText.Address(_plan.Extra!.GetValueOrDefault("InputStreamLink")) + Environment.NewLine
                + string.Join(Environment.NewLine, after.Select(p => p.Name + ": " + TranscoderTemplateText.Address(p.Url))) + Environment.NewLine
                + string.Format(TranscoderTemplateText.Get("OutputCount"), _plan.Before.Profiles().Count, after.Count);
            if (_module.Status != "stopped") Readiness += " " + TranscoderTemplateText.Get("RunningHint");
            // When the planned config carries a raw command, the readiness text is replaced
            // outright by the raw-ready message, so the list of missing fields is not shown.
            if (!string.IsNullOrEmpty(_plan.Extra!.GetValueOrDefault("CustomArgs")))
                Readiness = TranscoderTemplateText.Get("RawReady") + (_module.Status != "stopped" ? " " + TranscoderTemplateText.Get("RunningHint") : "");
            Feedback = "";
        }
        catch (Exception ex)
        {
            // A failed preparation clears the plan, so Apply cannot act on a stale one.
            _plan = null; CanApply = false; Readiness = TranscoderTemplateText.Error(ex);
        }
    }

    /// <summary>
    /// The plan, when given, lets the sections show the applied result instead of the stored
    /// template alone.
    /// </summary>
    private void SetPreviewSections(TranscoderTemplate value, TranscoderTemplatePlan? plan = null)
    {
        PreviewSections.Clear();
        foreach (var section in TranscoderTemplatePreview.Build(value, plan)) PreviewSections.Add(section);
    }

    /// <summary>
    /// Plain-text summary with one line per output. Quality mode shows the quality level and other
    /// rate modes show the bitrate. A raw command is never printed; only a note that one exists is
    /// added.
    /// </summary>
    private static string Describe(TranscoderTemplate template) => template.Name + Environment.NewLine + template.Description + Environment.NewLine +
        TranscoderTemplateText.Get("Input") + ": " + Caption(template.Settings.InputStreamType) + " · " +
        TranscoderTemplateText.Get("Latency") + " " + template.Settings.StreamLatency + " ms" + Environment.NewLine +
        TranscoderTemplateText.Get("Decoder") + ": " + (template.Settings.HwAccel == "none" ? "CPU" : Caption(template.Settings.HwAccel)) + " · " +
        TranscoderTemplateText.Get("Deinterlace") + ": " + Caption(template.Settings.Deinterlace) + Environment.NewLine +
        TranscoderTemplateText.Get("Denoise") + ": " + TranscoderTemplateText.Get(template.Settings.EnableDenoise ? "On" : "Off") + " · " +
        TranscoderTemplateText.Get("AudioTrack") + ": " + Caption(template.Settings.AudioTrack) + Environment.NewLine +
        string.Join(Environment.NewLine, template.Outputs.Select(output => output.Profile.Name + ": " + output.Profile.Resolution +
            " · " + Caption(output.Profile.VideoCodec) + " · " +
            (output.Profile.RateMode == "quality" ? TranscoderTemplateText.Get("Quality") + " " + output.Profile.QualityLevel : output.Profile.VideoBitrate) + " · " +
            Caption(output.Profile.Fps) + " " + TranscoderTemplateText.Get("Fps") + " · " + output.Profile.AudioCodec + " " + output.Profile.AudioBitrate + " · " +
            Caption(output.Profile.Container) + (output.Profile.Enabled ? "" : " · " + TranscoderTemplateText.Get("Disabled")))) + Environment.NewLine +
        TranscoderTemplateText.Get(template.IncludesAddresses ? "AddressesIncluded" : "AddressesOmitted") + Environment.NewLine +
        TranscoderTemplateText.Get(template.IncludesControls ? "ControlsIncluded" : "ControlsOmitted") +
        (template.Settings.CustomArgs.Length > 0 ? Environment.NewLine + TranscoderTemplateText.Get("RawCommandHidden") : "");

    /// <summary>
    /// Matching ignores case, so "AUTO" and "auto" both give the Auto label; words not listed here
    /// go through OptionLabels.
    /// </summary>
    private static string Caption(string text) => text.ToLowerInvariant() switch
    {
        "auto" => TranscoderTemplateText.Get("Auto"), "disable" => TranscoderTemplateText.Get("Off"),
        "source" => TranscoderTemplateText.Get("Source"), "none" => TranscoderTemplateText.Get("NoVideo"),
        "copy" => TranscoderTemplateText.Get("Passthrough"), _ => OptionLabels.Text(text)
    };

    /// <summary>
    /// Every derived flag that depends on Mode is raised here. Entering Browse or Manage also
    /// refreshes the preview, which prepares a plan only in Browse.
    /// </summary>
    partial void OnModeChanged(TranscoderTemplateDialogMode value)
    {
        foreach (string property in new[] { nameof(IsLibrary), nameof(IsManage), nameof(IsSave), nameof(IsImport), nameof(IsExport),
            nameof(IsConfirm), nameof(IsError), nameof(IsBrowse), nameof(Title), nameof(Hint), nameof(ShowMappings), nameof(ShowDevices),
            nameof(ShowPreview), nameof(ShowBack), nameof(ShowStructuredPreview) })
            OnPropertyChanged(property);
        OnPropertyChanged(nameof(ShowReload)); OnPropertyChanged(nameof(ShowApplySettings)); OnPropertyChanged(nameof(HasReadiness));
        if (IsLibrary) UpdatePreview();
    }

    partial void OnSearchChanged(string value)
    {
        RefreshEntries();
        // Keeps the current selection while it is still visible, otherwise moves to the first
        // match or to none.
        if (!Entries.Contains(Selected)) SelectFirst();
    }

    /// <summary>
    /// Does not reselect; Mine and Ready call SelectFirst themselves.
    /// </summary>
    partial void OnShowBuiltinsChanged(bool value) => RefreshEntries();

    /// <summary>
    /// A template without stored addresses forces KeepCurrentAddresses back to true, and the raw or
    /// form choice is reset for each new selection. The rows are rebuilt before the preview,
    /// because UpdatePreview reads them to build the plan.
    /// </summary>
    partial void OnSelectedChanged(TranscoderTemplateEntry? value)
    {
        OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(CanEditSelected));
        OnPropertyChanged(nameof(ShowApplySettings)); OnPropertyChanged(nameof(HasReadiness));
        OnPropertyChanged(nameof(SelectedHasAddresses)); OnPropertyChanged(nameof(SelectedHasRaw));
        OnPropertyChanged(nameof(ShowMappings)); OnPropertyChanged(nameof(ShowDevices));
        if (value?.Value.IncludesAddresses != true) KeepCurrentAddresses = true;
        ApplyRawMode = null;
        BuildRows();
        UpdatePreview();
    }

    /// <summary>
    /// Each edit in the save form recaptures and revalidates the template.
    /// </summary>
    partial void OnNameChanged(string value) => UpdateSave();
    partial void OnDescriptionChanged(string value) => UpdateSave();
    partial void OnSaveAddressesChanged(bool value) => UpdateSave();
    partial void OnSaveControlsChanged(bool value) => UpdateSave();

    /// <summary>
    /// Keeping or replacing addresses changes whether mappings apply, so the plan is prepared
    /// again.
    /// </summary>
    partial void OnKeepCurrentAddressesChanged(bool value)
    { OnPropertyChanged(nameof(ShowMappings)); UpdatePreview(); }

    partial void OnCaptureModeChanged(TranscoderTemplateChoice? value) => UpdateSave();

    /// <summary>
    /// Choosing raw or form changes which rows count and which command the plan uses.
    /// </summary>
    partial void OnApplyRawModeChanged(TranscoderTemplateChoice? value)
    { OnPropertyChanged(nameof(ShowMappings)); OnPropertyChanged(nameof(ShowDevices)); UpdatePreview(); }

    /// <summary>
    /// ShowPreview and ShowStructuredPreview depend on the preview text being non-empty.
    /// </summary>
    partial void OnPreviewChanged(string value)
    { OnPropertyChanged(nameof(ShowPreview)); OnPropertyChanged(nameof(ShowStructuredPreview)); }

    /// <summary>
    /// HasReadiness depends on the readiness text being non-empty.
    /// </summary>
    partial void OnReadinessChanged(string value) => OnPropertyChanged(nameof(HasReadiness));
}
