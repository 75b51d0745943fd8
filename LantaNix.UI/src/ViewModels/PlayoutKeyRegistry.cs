/*
 * Maps playout keyboard shortcuts to commands on the workspace view model, and builds the grouped
 * reference list shown by the F1 key map. Each PlayoutKeyBinding pairs a key and an exact modifier
 * set with a scope and a delegate that picks the command from the view model. Resolve looks the
 * binding up through Find, then applies gates in a fixed order: active workspace, the Help bypass,
 * open dialogs, then the scope's own condition. DescribeForMap walks the same Bindings list, so
 * list order decides both which duplicate Find returns and how headers group in the map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia.Input;

namespace LantaNix.UI.ViewModels;

/// <summary>
/// Resolve runs at key time, not once, so a binding can choose a command from current state (H
/// picks resume or hold) or return null to do nothing (R without a live source). IsTransport marks
/// the keys that the Air gate blocks while the transport is inert.
/// </summary>
public sealed record PlayoutKeyBinding(
    Key Key,
    KeyModifiers Modifiers,
    PlayoutKeyScope Scope,
    string DescriptionKey,
    string DescriptionFallback,
    System.Func<PlayoutWorkspaceViewModel, ICommand?> Resolve,
    object? Parameter = null,
    bool IsTransport = false)
{
    /// <summary>
    /// Builds the label in a fixed Ctrl, Shift, Alt order whatever the flags' order, and other
    /// modifier flags add nothing. For example, Key.Up with Control gives "Ctrl+↑", and F9 with no
    /// modifiers falls through to ToString and gives "F9".
    /// </summary>
    public string KeysText
    {
        get
        {
            List<string> parts = new(3);
            if (this.Modifiers.HasFlag(KeyModifiers.Control)) parts.Add("Ctrl");
            if (this.Modifiers.HasFlag(KeyModifiers.Shift)) parts.Add("Shift");
            if (this.Modifiers.HasFlag(KeyModifiers.Alt)) parts.Add("Alt");
            parts.Add(this.Key switch
            {
                Key.Up => "↑",
                Key.Down => "↓",
                Key.Enter => "Enter",
                Key.Insert => "Insert",
                Key.Delete => "Delete",
                _ => this.Key.ToString(),
            });
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Recomputed on every read, so the text follows whatever Localization.Get returns at that
    /// moment for the key and its fallback.
    /// </summary>
    public string Description => Localization.Get(this.DescriptionKey, this.DescriptionFallback);
}

/// <summary>
/// Header rows carry the scope title in Description and an empty KeysText.
/// </summary>
public sealed record PlayoutKeyMapEntry(string KeysText, string Description, bool IsHeader);

public static class PlayoutKeyRegistry
{
    /// <summary>
    /// Order matters: Find takes the first match, and DescribeForMap starts a new header each time
    /// the scope changes between neighbouring entries. The four preset bindings share one command
    /// and differ only in Parameter, 0 to 3.
    /// </summary>
    public static IReadOnlyList<PlayoutKeyBinding> Bindings { get; } =
    [
        new(Key.F1, KeyModifiers.None, PlayoutKeyScope.Help, "playoutKeyboardMapToggle", "Show or hide this list", vm => vm.ShowKeyboardMapCommand),
        new(Key.T, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyboardTakeNow", "Put the next item on air now, no dialog", vm => vm.TakeNextNowCommand, IsTransport: true),
        new(Key.T, KeyModifiers.Shift, PlayoutKeyScope.Air, "playoutKeyboardTakeWithNote", "Take with a note written first", vm => vm.BeginTakeNextCommand, IsTransport: true),
        new(Key.S, KeyModifiers.None, PlayoutKeyScope.Air, "playoutControlSkip", "Skip", vm => vm.BeginSkipNextCommand, IsTransport: true),
        new(Key.H, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyboardHoldResume", "Hold, or resume when held", vm => vm.IsChannelHeld ? vm.ResumeChannelCommand : vm.HoldChannelCommand, IsTransport: true),
        new(Key.F2, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyFreeze", "Freeze on the last frame", vm => vm.ShowChannelSlateCommand, IsTransport: true),
        new(Key.R, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyboardReturnToLive", "Bring the live source back after a fallback", vm => vm.CanReturnToLive ? vm.ReturnToLiveCommand : null, IsTransport: true),
        new(Key.A, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyboardAcknowledge", "Acknowledge the first open alert", vm => vm.AcknowledgeFirstAlertCommand, IsTransport: true),
        new(Key.N, KeyModifiers.None, PlayoutKeyScope.Air, "playoutKeyboardNextProblem", "Go to the next item with a problem", vm => vm.GoToNextScheduleProblemCommand),
        new(Key.Enter, KeyModifiers.None, PlayoutKeyScope.PlanningTable, "playoutKeyEnter", "Open the selected item", vm => vm.OpenSelectedScheduleRowCommand),
        new(Key.Insert, KeyModifiers.None, PlayoutKeyScope.PlanningTable, "playoutKeyInsert", "Add an item after the selected one", vm => vm.AddScheduleEventAfterSelectionCommand),
        new(Key.Delete, KeyModifiers.None, PlayoutKeyScope.PlanningTable, "playoutKeyDelete", "Delete the selected items (asks first)", vm => vm.BeginDeleteScheduleSelectionCommand),
        new(Key.Up, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyMoveUp", "Move the selected item earlier", vm => vm.MoveSelectedScheduleEventEarlierCommand),
        new(Key.Down, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyMoveDown", "Move the selected item later", vm => vm.MoveSelectedScheduleEventLaterCommand),
        new(Key.C, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyCopy", "Copy the selected items", vm => vm.CopyScheduleSelectionCommand),
        new(Key.V, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyPaste", "Paste after the selected item", vm => vm.PasteScheduleSelectionCommand),
        new(Key.D, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyDuplicate", "Duplicate the selected items", vm => vm.DuplicateScheduleSelectionCommand),
        new(Key.Z, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyUndo", "Undo the last schedule change", vm => vm.UndoScheduleEditCommand),
        new(Key.Y, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyRedo", "Redo the undone change", vm => vm.RedoScheduleEditCommand),
        new(Key.S, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeySaveState", "Show when the draft was last saved", vm => vm.ShowScheduleSaveStateCommand),
        new(Key.P, KeyModifiers.Control, PlayoutKeyScope.Planning, "playoutKeyPublish", "Publish the day", vm => vm.BeginPublishScheduleCommand),
        new(Key.F5, KeyModifiers.None, PlayoutKeyScope.Planning, "playoutKeyValidate", "Check the day", vm => vm.ValidateScheduleCommand),
        new(Key.F8, KeyModifiers.None, PlayoutKeyScope.Graphics, "playoutKeyLogo", "Logo layers on or off", vm => vm.ToggleLogoLayersCommand),
        new(Key.F9, KeyModifiers.None, PlayoutKeyScope.Graphics, "playoutKeyPreset1", "Insert branding preset 1", vm => vm.InsertBrandingPresetAtCommand, Parameter: 0),
        new(Key.F10, KeyModifiers.None, PlayoutKeyScope.Graphics, "playoutKeyPreset2", "Insert branding preset 2", vm => vm.InsertBrandingPresetAtCommand, Parameter: 1),
        new(Key.F11, KeyModifiers.None, PlayoutKeyScope.Graphics, "playoutKeyPreset3", "Insert branding preset 3", vm => vm.InsertBrandingPresetAtCommand, Parameter: 2),
        new(Key.F12, KeyModifiers.None, PlayoutKeyScope.Graphics, "playoutKeyPreset4", "Insert branding preset 4", vm => vm.InsertBrandingPresetAtCommand, Parameter: 3),
    ];

    /// <summary>
    /// Modifiers must match exactly, so Ctrl+Shift+T matches nothing rather than falling back to
    /// Shift+T. Returns null when no binding matches.
    /// </summary>
    public static PlayoutKeyBinding? Find(Key key, KeyModifiers modifiers) =>
        Bindings.FirstOrDefault(binding => binding.Key == key && binding.Modifiers == modifiers);

    /// <summary>
    /// Returns (null, null) whenever the key is unknown or blocked. An allowed binding can still
    /// yield a null command when its delegate declines, as R does when CanReturnToLive is false.
    /// </summary>
    public static (ICommand? Command, object? Parameter) Resolve(
        PlayoutWorkspaceViewModel viewModel,
        Key key,
        KeyModifiers modifiers,
        bool focusInScheduleTable,
        bool workspaceActive)
    {
        System.ArgumentNullException.ThrowIfNull(viewModel);

        if (!workspaceActive)
        {
            return (null, null);
        }

        PlayoutKeyBinding? binding = Find(key, modifiers);
        if (binding is null)
        {
            return (null, null);
        }

        // Help is on everywhere; it never changes the day or the air, so nothing
        // needs to stand between it and the person who asked for it.
        if (binding.Scope == PlayoutKeyScope.Help)
        {
            return (binding.Resolve(viewModel), binding.Parameter);
        }

        // Checked after Help so that F1 still works with a dialog open, and before the scope gates
        // so that no other shortcut acts behind a dialog.
        if (viewModel.IsAnyDialogOpen)
        {
            return (null, null);
        }

        // Air bindings that are not transport keys, such as N, pass even when the transport is
        // inert. PlanningTable keys also need focus inside the schedule table, so Enter, Insert
        // and Delete do nothing elsewhere in the schedule section.
        bool allowed = binding.Scope switch
        {
            PlayoutKeyScope.Air => !binding.IsTransport || !viewModel.IsTransportInert,
            PlayoutKeyScope.Planning => viewModel.IsScheduleSection,
            PlayoutKeyScope.PlanningTable => viewModel.IsScheduleSection && focusInScheduleTable,
            PlayoutKeyScope.Graphics => viewModel.ActiveChannel is not null,
            _ => true,
        };
        if (!allowed)
        {
            return (null, null);
        }

        return (binding.Resolve(viewModel), binding.Parameter);
    }

    /// <summary>
    /// Traced over the current list, this yields the Help header and F1; the On air header and T
    /// through N; the Planning header and Enter through F5; then the Branding header and F8 through
    /// F12.
    /// </summary>
    public static IReadOnlyList<PlayoutKeyMapEntry> DescribeForMap()
    {
        List<PlayoutKeyMapEntry> entries = [];
        PlayoutKeyScope? lastScope = null;
        foreach (PlayoutKeyBinding binding in Bindings)
        {
            // The sub-table belongs with Planning in the reference list.
            PlayoutKeyScope scope = binding.Scope == PlayoutKeyScope.PlanningTable ? PlayoutKeyScope.Planning : binding.Scope;
            // lastScope starts as null, so the first binding always opens a header. Only the
            // previous scope is remembered, so a scope that came back later in the list after
            // another scope would get a second header.
            if (scope != lastScope)
            {
                lastScope = scope;
                entries.Add(new PlayoutKeyMapEntry(string.Empty, ScopeText(scope), IsHeader: true));
            }

            entries.Add(new PlayoutKeyMapEntry(binding.KeysText, binding.Description, IsHeader: false));
        }

        return entries;
    }

    /// <summary>
    /// PlanningTable never reaches here from DescribeForMap, and both it and Planning fall through
    /// to the default planning title.
    /// </summary>
    private static string ScopeText(PlayoutKeyScope scope) => scope switch
    {
        PlayoutKeyScope.Help => Localization.Get("playoutKeyScopeHelp", "Help"),
        PlayoutKeyScope.Air => Localization.Get("playoutKeyScopeAir", "On air"),
        PlayoutKeyScope.Graphics => Localization.Get("playoutKeyScopeGraphics", "Branding"),
        _ => Localization.Get("playoutKeyScopePlanning", "Planning the day"),
    };
}
