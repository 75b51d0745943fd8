/*
 * Moves groups of modules into the module list, copies and exports them, and runs one notice bar
 * for group operations. A batch is checked against the licence and the module limit before
 * anything is inserted, so it goes in whole or not at all. Address replacement is planned, applied
 * and kept as one undo record, and the notice's button later leads either to the
 * ReplaceAddressesRequested event or to that undo. A separate method reserves the RTMP server and
 * playout for an update under _moduleAdmissionGate, checking ownership again after each await.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LantaNix.UI.Services;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // Adds a group with its modules, or only the modules when the batch has no group.
        // Returns null when everything was added, or the localised reason why not.
        #region Public Methods

        public string? TryAddBatch(GroupTransfer.Batch batch)
        {
            // Only a batch that carries a group needs authentication; a batch of bare modules
            // skips this check.
            if (batch.Group != null && !_authService.IsAuthenticated)
                return Localization.Get("groupNeedsLicence", "Groups are available with an activated licence.");

            // All checks run before any insertion, so on failure the list is unchanged and the
            // first disallowed module is named.
            var notAllowed = batch.Modules.FirstOrDefault(m => !_authService.IsModuleTypeAllowed(m.Type));
            if (notAllowed != null)
                return string.Format(Localization.Get("groupModuleTypeNeedsLicence",
                    "Not added: \"{0}\" is a module type your licence does not include."), notAllowed.Name);

            var limit = _authService.GetModuleLimit();
            // Licence-blocked modules do not use up places. Example: limit 10 with 7 unblocked
            // modules gives free 3, so a batch with EntryCount 4 is refused. Math.Max keeps free
            // at 0 rather than negative when the list already exceeds the limit.
            var free = Math.Max(0, limit - Items.Modules.Count(m => !m.IsLicenseBlocked));
            if (batch.EntryCount > free)
                return string.Format(Localization.Get("groupOverLimit",
                    "Not added: it needs {0} places in the module list and your licence has {1} free of {2}."),
                    batch.EntryCount, free, limit);

            // The group entry is added ahead of its modules.
            if (batch.Group != null)
                Items.Modules.Add(batch.Group);
            foreach (var module in batch.Modules)
                Items.Modules.Add(module);
            // ModuleCount is set from the full list, so the group entry counts too.
            Items.ModuleCount = Items.Modules.Count;
            UpdateActiveCount();
            return null;
        }

        // Duplicates a group with copies of its modules; a successful copy is announced.
        public string? DuplicateGroup(ModuleModel group)
        {
            // The copy suffix is localised and handed to Clone, which forms the copy's name with
            // it.
            var batch = GroupTransfer.Clone(group, ChildrenOf(group),
                Localization.Get("groupCopySuffix", " (copy)"));
            var error = TryAddBatch(batch);
            if (error != null)
            {
                // The error goes to the notice bar and is also returned to the caller.
                ShowGroupNotice(error);
                return error;
            }
            _loggerService.Info(group.Name,
                $"Group duplicated as \"{batch.Group!.Name}\" with {batch.Modules.Count} module(s)");
            // The notice refers to the new group, so its replace action works on the copies and
            // not on the original.
            AnnounceCopies(batch.Group);
            return null;
        }

        // Copies keep the original's outputs, so the notice offers to replace their addresses.
        public void AnnounceCopies(ModuleModel group)
        {
            ShowGroupNotice(
                string.Format(Localization.Get("groupCopiesStopped",
                    "\"{0}\" is added. Its modules are stopped and will not start by themselves: their outputs are the original's."), group.Name),
                GroupNoticeAction.ReplaceAddresses, group);
        }

        public string? ExportGroup(ModuleModel group) => GroupTransfer.Export(group, ChildrenOf(group));

        public IReadOnlyList<AddressReplacement.Change> PlanAddressReplacement(
            ModuleModel group, string find, string replace) => AddressReplacement.Plan(ChildrenOf(group), find, replace);

        public async Task ApplyAddressReplacementAsync(ModuleModel group,
            IReadOnlyList<AddressReplacement.Change> plan, bool restartRunning)
        {
            // An empty plan returns before the undo record is touched, so an earlier undo stays
            // available.
            if (plan.Count == 0)
                return;
            // Only one undo record is kept; each apply replaces the one before it.
            _lastReplacementUndo = AddressReplacement.Apply(plan);
            _lastReplacementRestarted = restartRunning;
            // Distinct is needed because one module can have several changed fields and must be
            // counted and restarted once.
            var changed = plan.Select(c => c.Module).Distinct().ToList();
            _loggerService.Info(group.Name, $"Replaced text in {plan.Count} field(s) of {changed.Count} module(s)");
            ShowGroupNotice(
                string.Format(Localization.Get("groupReplaced", "Replaced in {0} module(s), {1} field(s)."),
                    changed.Count, plan.Count),
                GroupNoticeAction.UndoReplacement, group);
            // Restarts run after the notice is shown, and only for modules whose Status is not
            // "stopped".
            if (restartRunning)
                foreach (var m in changed.Where(m => m.Status != "stopped"))
                    await RestartModule(m);
        }

        // Raised when the user asks to replace the addresses in a group's modules.
        public event Action<ModuleModel>? ReplaceAddressesRequested;

        public void ShowGroupNotice(string text, GroupNoticeAction action = GroupNoticeAction.None, ModuleModel? group = null)
        {
            // These fields are what RunGroupNoticeAction reads when the button is pressed.
            _groupNoticeAction = action;
            _groupNoticeGroup = group;
            GroupNoticeText = text;
            GroupNoticeActionText = action switch
            {
                GroupNoticeAction.ReplaceAddresses => Localization.Get("groupReplaceMenu", "Replace in addresses…"),
                GroupNoticeAction.UndoReplacement => Localization.Get("groupUndo", "Undo"),
                _ => ""
            };
            HasGroupNoticeAction = action != GroupNoticeAction.None;
            IsGroupNoticeVisible = true;
        }
        #endregion

        #region Commands
        [RelayCommand]
        private async Task RunGroupNoticeAction()
        {
            // Action and group are read into locals first because DismissGroupNotice clears both
            // fields.
            var action = _groupNoticeAction;
            var group = _groupNoticeGroup;
            DismissGroupNotice();
            if (action == GroupNoticeAction.ReplaceAddresses && group != null)
            {
                ReplaceAddressesRequested?.Invoke(group);
                return;
            }
            // The undo record is read from the field, not from the notice, so it is always the
            // latest apply.
            var undo = _lastReplacementUndo;
            if (action != GroupNoticeAction.UndoReplacement || undo == null)
                return;
            var done = AddressReplacement.Undo(undo);
            // Clearing the record lets one replacement be undone at most once.
            _lastReplacementUndo = null;
            _loggerService.Info(group?.Name ?? "App", $"Replacement undone in {done.Count} of {undo.Count} field(s)");
            // Fields edited by hand since apply are not restored, and the message says so.
            if (done.Count < undo.Count)
                ShowGroupNotice(string.Format(Localization.Get("groupUndoPartial",
                    "Undone in {0} of {1} fields; the rest were edited by hand since and keep the edit."),
                    done.Count, undo.Count));
            // The restart choice comes from the last apply, and only modules whose fields were
            // actually restored are restarted.
            if (_lastReplacementRestarted)
                foreach (var m in done.Select(c => c.Module).Distinct().Where(m => m.Status != "stopped").ToList())
                    await RestartModule(m);
        }

        [RelayCommand]
        private void DismissGroupNotice()
        {
            // The notice text is left as it is; only visibility and the action are reset.
            IsGroupNoticeVisible = false;
            HasGroupNoticeAction = false;
            _groupNoticeAction = GroupNoticeAction.None;
            _groupNoticeGroup = null;
        }
        #endregion
        // Reserves the RTMP server and, when required, stops playout for an update. The reservation is handed
        // out only while no shutdown has started and the RTMP server and playout are still the reserved ones.
        internal async Task<(MaintenanceVerdict Verdict, IDisposable? Reservation)> PrepareUpdateHandoffAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LocalUpdateReservation reservation;
            // Holding _moduleAdmissionGate makes the state check and the storing of the
            // reservation one step with respect to other code that takes this gate.
            lock (_moduleAdmissionGate)
            {
                var verdict = EvaluateLocalMaintenanceState();
                if (!verdict.CanApply)
                    return (verdict, null);
                RTMPViewModel rtmp = RtmpVm; IDisposable rtmpReservation;
                // Only IOException and ObjectDisposedException become a blocked verdict; other
                // exceptions propagate.
                try { rtmpReservation = rtmp.ReserveForUpdate(); }
                catch (Exception exception) when (exception is IOException or ObjectDisposedException)
                { return (new MaintenanceVerdict(false, "update.blocked", "The RTMP server could not be reserved for updating."), null); }
                reservation = new LocalUpdateReservation(this, rtmp, Playout, rtmpReservation);
                // Storing the reservation lets later checks tell whether it has been replaced
                // since.
                _updateReservation = reservation;
            }
            // accepted stays false on every exit except success, including cancellation and
            // exceptions, so finally disposes the reservation on all of those paths.
            var accepted = false;
            try
            {
                var verdict = MaintenanceVerdict.Allowed;
                if (_requiresPlayoutUpdateReadiness)
                {
                    // A null result means the broadcast monitor is busy and no refresh reservation
                    // was taken.
                    var monitorRefresh = await reservation.PlayoutViewModel.ReserveUpdateRefreshAsync(cancellationToken);
                    if (monitorRefresh == null)
                        return (new MaintenanceVerdict(false, "update.blocked", "The broadcast monitor is busy; retry updating later."), null);
                    reservation.RefreshReservation = monitorRefresh;
                    // The await may have let shutdown begin or another reservation take over, so
                    // both are checked again before playout is stopped.
                    lock (_moduleAdmissionGate)
                        if (_moduleShutdownStarted || !ReferenceEquals(_updateReservation, reservation))
                            return (new MaintenanceVerdict(false, "update.blocked", "Application shutdown is in progress."), null);
                    verdict = await reservation.PlayoutViewModel.StopForUpdateAsync(cancellationToken);
                }
                // A cancellation that arrives while playout is stopping still ends the handoff and
                // disposes the reservation.
                cancellationToken.ThrowIfCancellationRequested();
                if (!verdict.CanApply)
                    return (verdict, null);
                lock (_moduleAdmissionGate)
                {
                    // The last check also compares the RTMP and playout view models with the
                    // reserved ones, so a reservation is never handed out for objects that have
                    // since been replaced.
                    if (_moduleShutdownStarted || !ReferenceEquals(_updateReservation, reservation) ||
                        !ReferenceEquals(RtmpVm, reservation.RtmpViewModel) || !ReferenceEquals(Playout, reservation.PlayoutViewModel))
                        return (new MaintenanceVerdict(false, "update.blocked", "Application ownership changed during update preparation."), null);
                    accepted = true;
                    return (MaintenanceVerdict.Allowed, reservation);
                }
            }
            finally
            {
                // The caller owns the reservation only on success; on every other path it is
                // disposed here.
                if (!accepted)
                    reservation.Dispose();
            }
        }
    }
}
