/*
 * Checks module groups through MainViewModel, first on a host using the real unactivated
 * AuthService and then on one given ActivatedAuth. On the first host, adding a group and importing
 * a group batch are both refused. On the second, a group gathers two custom-process modules,
 * starts and stops together and is exported and imported as a copy. The copy's addresses are then
 * replaced and undone, and the copy is removed along with its module.
 */
using Avalonia.Headless.XUnit;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Tests;

/// <summary>Groups through the main view model: behind the licence, then with a licence the test hands in.</summary>
public class ModuleGroupTests
{
    /// <summary>
    /// Output goes to ffmpeg's null muxer, so nothing is written to disk, and the process runs for
    /// up to 120 s until it is stopped.
    /// </summary>
    private const string Encode = "-hide_banner -re -f lavfi -i testsrc=size=160x120:rate=10 -t 120 -f null -";

    [AvaloniaFact]
    public async Task Groups_are_gated_then_gather_start_stop_export_and_import_their_modules()
    {
        // The free host is disposed at the end of this block, before the licensed host is built,
        // so the two never run side by side.
        await using (var free = new DesktopModuleHost())
        {
            Assert.Null(free.Vm.Items.AddGroup());
            // TryAddBatch returns a message when it refuses and null when it accepts.
            Assert.Equal("Groups are available with an activated licence.",
                free.Vm.TryAddBatch(new GroupTransfer.Batch(new ModuleModel { Type = "group", Name = "G" }, [])));
        }

        await using var host = new DesktopModuleHost(new ActivatedAuth());
        var vm = host.Vm;
        var group = vm.Items.AddGroup()!;
        // Only a gets an input address, and the ffmpeg command never reads it; it exists for the
        // later address replacement to find.
        var a = host.Add("custom process", ("ProcessingAppPath", "/usr/bin/ffmpeg"), ("ProcessingAppConfig", Encode),
            ("InputStreamLink", "udp://127.0.0.1:5000"));
        var b = host.Add("custom process", ("ProcessingAppPath", "/usr/bin/ffmpeg"), ("ProcessingAppConfig", Encode));
        vm.Items.MoveToGroup(a, group);
        vm.Items.MoveToGroup(b, group);
        // ChildModuleIds keeps the order in which the modules were moved in.
        Assert.Equal([a.Id, b.Id], group.ChildModuleIds);
        Assert.Equal([group], vm.Items.RootAndGroups);

        await vm.StartGroupCommand.ExecuteAsync(group);
        Assert.All([a, b], m => Assert.Equal("active", m.Status));
        // b leaves the group while it is still running.
        vm.Items.MoveToRoot(b);
        await vm.StopGroupCommand.ExecuteAsync(group);
        // StopGroup stops only the group's current members, so b keeps running.
        Assert.Equal(("stopped", "active"), (a.Status, b.Status));
        Assert.Equal([group, b], vm.Items.RootAndGroups);

        // Export and import: a stopped copy of the group with its own module.
        var batch = GroupTransfer.Parse(vm.ExportGroup(group)!, " (imported)")!;
        // b has left, so the export holds the group with a alone, which is why the import yields a
        // single child.
        Assert.Null(vm.TryAddBatch(batch));
        var imported = batch.Group!;
        var copy = Assert.Single(vm.Items.GetGroupChildren(imported.Id));
        Assert.NotEqual(a.Id, copy.Id);

        // Replace in addresses touches the copy only, and the notice's undo takes it back.
        var plan = vm.PlanAddressReplacement(imported, "127.0.0.1:5000", "127.0.0.1:5002");
        await vm.ApplyAddressReplacementAsync(imported, plan, restartRunning: false);
        // The tuple shows the copy changed while the original a kept its address.
        Assert.Equal(("udp://127.0.0.1:5002", "udp://127.0.0.1:5000"), (copy.GetConfig("InputStreamLink", ""), a.GetConfig("InputStreamLink", "")));
        // The notice's action reverts the replacement that was just applied.
        await vm.RunGroupNoticeActionCommand.ExecuteAsync(null);
        Assert.Equal("udp://127.0.0.1:5000", copy.GetConfig("InputStreamLink", ""));

        await vm.RemoveGroupWithModulesCommand.ExecuteAsync(imported);
        Assert.DoesNotContain(copy, vm.Items.Modules);
        // b is the only module still running; stopping it brings the active count to zero, which
        // shows that removing the group left nothing else running.
        await vm.StopModuleCommand.ExecuteAsync(b);
        Assert.Equal(0, vm.ActiveModuleCount);
    }

    /// <summary>
    /// Reports an activated Pro licence with every feature allowed and a limit of 250, while
    /// playout stays denied.
    /// </summary>
    private sealed class ActivatedAuth : IAuthService
    {
        public bool IsAuthenticated => true;
        public LicenseTier Tier => LicenseTier.Pro;
        public string MachineId => "TEST-MACHINE";
        public event Action? IsAuthenticatedChanged { add { } remove { } }
        public bool Authenticate(string code) => true;
        public void Deactivate() { }
        public void Reload() { }
        public bool IsModuleTypeAllowed(string moduleType) => true;
        public int GetModuleLimit() => 250;
        public bool IsFeatureAllowed(string feature) => true;
        public PlayoutAccess GetPlayoutAccess() => PlayoutAccess.Denied;
    }
}
