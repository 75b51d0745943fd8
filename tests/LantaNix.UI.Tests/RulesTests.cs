/*
 * Tests the rules behind the editor and dialogs: ffmpeg command validation and completion, address
 * replacement with undo, group cloning, export and import, form field validation, and main-window
 * decisions. Most tests call static helpers directly on ModuleModel instances built in memory.
 * Only the completion test needs the headless Avalonia runtime, because it edits a real
 * TextEditor.
 */
using Avalonia.Headless.XUnit;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Editor;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;

namespace LantaNix.UI.Tests;

public class EditorTests
{
    /// <summary>
    /// Each row is a command with one known problem, paired with the message key and severity it
    /// must produce. HasErrors follows the severity, so a row that only has a warning must not
    /// count as an error.
    /// </summary>
    [Theory]
    [InlineData("", "configValidEmpty", FfmpegConfigValidator.Severity.Error)]
    [InlineData("-i \"udp://1.2.3.4:1 -f mpegts udp://h:2", "configValidUnpairedQuotes", FfmpegConfigValidator.Severity.Error)]
    [InlineData("-f lavfi -i testsrc -f mpegts udp://h:2 '", "configValidUnpairedSingleQuotes", FfmpegConfigValidator.Severity.Warning)]
    [InlineData("-re -c:v libx264 -f mpegts udp://h:2", "configValidNoInput", FfmpegConfigValidator.Severity.Warning)]
    [InlineData("-i in.mkv -c:v libx264", "configValidNoOutput", FfmpegConfigValidator.Severity.Warning)]
    [InlineData("-i udp://h:1 -c copy -vf yadif -f mpegts udp://h:2", "configValidCopyFilterConflict", FfmpegConfigValidator.Severity.Error)]
    public void Validator_reports_the_problem_with_its_severity(string config, string key, FfmpegConfigValidator.Severity severity)
    {
        var result = FfmpegConfigValidator.Validate(config);

        Assert.Contains(result.Issues, i => i.MessageKey == key && i.Severity == severity);
        Assert.Equal(severity == FfmpegConfigValidator.Severity.Error, result.HasErrors);
    }

    [Fact]
    public void Validator_accepts_a_complete_command()
    {
        // A command with input, codec and output, including a query string on the UDP URL, yields
        // neither errors nor warnings.
        var result = FfmpegConfigValidator.Validate("-re -f lavfi -i testsrc -c:v libx264 -f mpegts udp://127.0.0.1:1111?pkt_size=1316");

        Assert.False(result.HasErrors);
        Assert.False(result.HasWarnings);
    }

    [AvaloniaFact]
    public void Completion_replaces_the_typed_segment_and_ranks_inputs_first()
    {
        var editor = new AvaloniaEdit.TextEditor { Text = "-re -i" };
        var input = new FfmpegCompletionData("-i", "input", "input");
        var other = new FfmpegCompletionData("-y", "overwrite", "general");

        // Completing "-i" over the typed "-i" at offset 4 leaves the text as it was.
        input.Complete(editor.TextArea, new AvaloniaEdit.Document.TextSegment { StartOffset = 4, Length = 2 }, EventArgs.Empty);

        Assert.Equal("-re -i", editor.Text);
        // Completing "-y" over the first three characters replaces "-re", which gives "-y -i".
        other.Complete(editor.TextArea, new AvaloniaEdit.Document.TextSegment { StartOffset = 0, Length = 3 }, EventArgs.Empty);
        Assert.Equal("-y -i", editor.Text);
        // Items in the input category rank above general ones.
        Assert.True(input.Priority > other.Priority);
    }
}

public class AddressReplacementTests
{
    private static ModuleModel Module(string type, params (string Key, string Value)[] config)
    {
        var module = new ModuleModel { Type = type, Name = type };
        foreach (var (key, value) in config) module.SetConfig(key, value);
        return module;
    }

    [Fact]
    public void Plan_apply_and_undo_touch_only_address_fields()
    {
        // The address also appears in a path and a passphrase, but only InputStreamLink and
        // Profiles are rewritten.
        var transcoder = Module("transcoder",
            ("InputStreamLink", "udp://10.0.0.5:1234"),
            ("ProcessingAppPath", "/opt/10.0.0.5/ffmpeg"),
            ("Passphrase", "10.0.0.5"),
            ("Profiles", "[{\"url\":\"srt://10.0.0.5:9000\",\"fps\":25},{\"url\":\"rtmp://10.0.0.5/live\"}]"));
        // No change is planned for a group module, even though its link matches.
        var group = Module("group", ("InputStreamLink", "udp://10.0.0.5:1"));

        var plan = AddressReplacement.Plan([transcoder, group], "10.0.0.5", "10.0.0.9");

        Assert.Equal(["InputStreamLink", "Profiles"], plan.Select(c => c.Field).OrderBy(f => f));
        // The Profiles change counts two replacements, one for each URL in the JSON.
        Assert.Equal(2, plan.Single(c => c.Field == "Profiles").Count);

        // Apply returns the reverse changes that Undo takes.
        var reverse = AddressReplacement.Apply(plan);
        Assert.Equal("udp://10.0.0.9:1234", transcoder.GetConfig("InputStreamLink", ""));
        Assert.Contains("srt://10.0.0.9:9000", transcoder.GetConfig("Profiles", ""));
        // Other profile properties survive the rewrite.
        Assert.Contains("\"fps\":25", transcoder.GetConfig("Profiles", ""));
        Assert.Equal("10.0.0.5", transcoder.GetConfig("Passphrase", ""));

        // A field edited after the replacement is left alone by undo.
        transcoder.SetConfig("InputStreamLink", "udp://edited:1");
        // Undo restores only fields that still hold what Apply wrote. The edited link is skipped,
        // so only Profiles is returned and reverted.
        var undone = AddressReplacement.Undo(reverse);

        Assert.Equal(["Profiles"], undone.Select(c => c.Field));
        Assert.Equal("udp://edited:1", transcoder.GetConfig("InputStreamLink", ""));
        Assert.Contains("srt://10.0.0.5:9000", transcoder.GetConfig("Profiles", ""));
    }

    [Fact]
    public void Nothing_is_planned_for_an_empty_or_identical_search()
    {
        var module = Module("transcoder", ("InputStreamLink", "udp://a:1"));

        // An empty search and a replacement identical to the search both plan nothing.
        Assert.Empty(AddressReplacement.Plan([module], "", "b"));
        Assert.Empty(AddressReplacement.Plan([module], "a", "a"));
    }
}

public class GroupTransferTests
{
    private static (ModuleModel Group, ModuleModel[] Children) SampleGroup()
    {
        var group = new ModuleModel { Type = "group", Name = "Studio" };
        var a = new ModuleModel { Type = "transcoder", Name = "A", GroupId = group.Id, IsAutostart = true, Status = "active" };
        a.SetConfig("InputStreamLink", "udp://127.0.0.1:1");
        var b = new ModuleModel { Type = "web radio", Name = "B", GroupId = group.Id };
        // Here ChildModuleIds, not Children, ties the two members to the group.
        group.ChildModuleIds.Add(a.Id);
        group.ChildModuleIds.Add(b.Id);
        return (group, [a, b]);
    }

    [Fact]
    public void Clone_makes_a_fresh_stopped_group_with_its_own_children()
    {
        var (group, children) = SampleGroup();

        // A nested group is passed along with the children. The clone reports three entries.
        var batch = GroupTransfer.Clone(group, children.Append(new ModuleModel { Type = "group", Name = "Nested" }), " (copy)");

        Assert.NotNull(batch.Group);
        Assert.Equal("Studio (copy)", batch.Group!.Name);
        Assert.NotEqual(group.Id, batch.Group.Id);
        Assert.Equal(3, batch.EntryCount);
        // Every copy gets a new id and the new group's id, a stopped status and autostart off,
        // even though A was active and set to autostart.
        Assert.All(batch.Modules, m =>
        {
            Assert.Equal(batch.Group.Id, m.GroupId);
            Assert.Equal("stopped", m.Status);
            Assert.False(m.IsAutostart);
            Assert.DoesNotContain(m.Id, children.Select(c => c.Id));
        });
        // The new group's child list holds the copies' ids in order.
        Assert.Equal(batch.Modules.Select(m => m.Id), batch.Group.ChildModuleIds);
        // Configuration values are carried into the copies.
        Assert.Equal("udp://127.0.0.1:1", batch.Modules[0].GetConfig("InputStreamLink", ""));
    }

    [Fact]
    public void Export_and_parse_round_trip_a_group_and_accept_a_single_module()
    {
        var (group, children) = SampleGroup();

        // Export followed by Parse with a suffix gives a group with the suffixed name and its
        // members in their original order.
        var batch = GroupTransfer.Parse(GroupTransfer.Export(group, children), " (imported)");

        Assert.Equal("Studio (imported)", batch!.Group!.Name);
        Assert.Equal(["A", "B"], batch.Modules.Select(m => m.Name));

        // A single serialized module parses as a batch with no group, renamed with the suffix and
        // with GroupId cleared.
        var single = GroupTransfer.Parse(System.Text.Json.JsonSerializer.Serialize(ItemsViewModel.SerializeModule(children[0])), " (imported)");
        Assert.Null(single!.Group);
        Assert.Equal("A (imported)", single.Modules.Single().Name);
        Assert.Equal("", single.Modules.Single().GroupId);

        // A group serialized alone, without its members, parses to null.
        Assert.Null(GroupTransfer.Parse(System.Text.Json.JsonSerializer.Serialize(ItemsViewModel.SerializeModule(group)), " (imported)"));
    }
}

public class FormValidationTests
{
    /// <summary>
    /// Validate returns null for a valid value. Ports run 1..65535, clock times stop at 23:59, days
    /// run 0..6, frame rates may be fractions such as 30000/1001, latency is trimmed, and an empty
    /// value passes.
    /// </summary>
    [Theory]
    [InlineData(FormFieldRule.Port, "8080", true)]
    [InlineData(FormFieldRule.Port, "0", false)]
    [InlineData(FormFieldRule.Port, "65536", false)]
    [InlineData(FormFieldRule.Bitrate, "128k", true)]
    [InlineData(FormFieldRule.Bitrate, "fast", false)]
    [InlineData(FormFieldRule.FrameRate, "30000/1001", true)]
    [InlineData(FormFieldRule.FrameRate, "-5", false)]
    [InlineData(FormFieldRule.AudioTrack, "auto", true)]
    [InlineData(FormFieldRule.AudioTrack, "-1", false)]
    [InlineData(FormFieldRule.ClockTime, "23:59", true)]
    [InlineData(FormFieldRule.ClockTime, "24:00", false)]
    [InlineData(FormFieldRule.DaysOfWeekList, "0,6", true)]
    [InlineData(FormFieldRule.DaysOfWeekList, "1,7", false)]
    [InlineData(FormFieldRule.StreamDestination, "rtmp://host/live", true)]
    [InlineData(FormFieldRule.StreamDestination, "host/live", false)]
    [InlineData(FormFieldRule.Latency, " 200 ", true)]
    [InlineData(FormFieldRule.Port, "", true)]
    public void Validate_flags_only_values_outside_the_rule(FormFieldRule rule, string value, bool valid)
    {
        Assert.Equal(valid, FormFieldValidation.Validate(rule, value) is null);
    }

    [Fact]
    public void Known_field_names_carry_their_rule()
    {
        // A known field name such as ZmqPortBox carries a rule, while unknown names and null map
        // to None.
        Assert.Equal(FormFieldRule.Port, FormFieldValidation.KnownRuleFor("ZmqPortBox"));
        Assert.Equal(FormFieldRule.None, FormFieldValidation.KnownRuleFor("SomethingElse"));
        Assert.Equal(FormFieldRule.None, FormFieldValidation.KnownRuleFor(null));
    }
}

public class MainViewModelRuleTests
{
    [Fact]
    public void Update_is_refused_while_modules_run_and_allowed_when_none_do()
    {
        var playout = new PlayoutWorkspaceViewModel();

        // The second argument is the running module count: 2 blocks the update with code
        // update.modules_running, and 0 allows it.
        var running = MainViewModel.EvaluateKnownMaintenanceState(playout, 2);
        var idle = MainViewModel.EvaluateKnownMaintenanceState(playout, 0);

        Assert.False(running.CanApply);
        Assert.Equal("update.modules_running", running.BlockingCode);
        Assert.True(idle.CanApply);
    }

    [Fact]
    public void Notices_follow_the_terms_version_the_licence_and_the_reminder_list()
    {
        // A missing or older accepted terms value shows the notice, and a later one does not.
        Assert.True(MainViewModel.ShouldShowTermsNotice(null));
        Assert.True(MainViewModel.ShouldShowTermsNotice("2025-01-01"));
        Assert.False(MainViewModel.ShouldShowTermsNotice("2026-11-01"));

        // The banner shows only while the second flag is clear.
        Assert.True(MainViewModel.ShouldShowBanner(true, false));
        Assert.False(MainViewModel.ShouldShowBanner(true, true));

        // No names give an empty reminder. A single name is quoted, and several names are joined
        // with ", ".
        Assert.Equal("", MainViewModel.FormatAutostartReminder([]));
        Assert.Contains("\"A\"", MainViewModel.FormatAutostartReminder(["A"]));
        Assert.Contains("A, B", MainViewModel.FormatAutostartReminder(["A", "B"]));
    }
}
