/*
 * Tests that transcoder settings captured as a template survive a file-backed library and can be
 * applied to another transcoder with an undo record. They also cover export, import and recovery
 * of a damaged library file. Each test gets its own temporary directory as the store root, which
 * is deleted on dispose. Every store write passes the ETag from the last read, so a write with a
 * stale ETag is refused and the library keeps what it had.
 */
using LantaNix.Modules.BuiltIn.Transcoder.Templates;

namespace LantaNix.Modules.Tests;

public class TranscoderTemplateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-templates-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Builds a transcoder module model with only the input link and the profiles JSON array set;
    /// profiles default to an empty array.
    /// </summary>
    private static LantaNix.Modules.Sdk.ModuleModel Transcoder(string input, string profiles = "[]")
        => ModuleHost.NewModel("transcoder", new Dictionary<string, string> { ["InputStreamLink"] = input, ["Profiles"] = profiles });

    /// <summary>
    /// Passes only if the action throws TranscoderTemplateException with exactly this Code; the
    /// action's result is never used.
    /// </summary>
    private static void Refused<T>(string code, Func<T> action)
        => Assert.Equal(code, Assert.Throws<TranscoderTemplateException>(() => action()).Code);

    [Fact]
    public void A_template_saved_from_one_transcoder_applies_to_another_and_undoes()
    {
        var source = Transcoder("srt://127.0.0.1:9000", """[{"id":"a","name":"HD","url":"udp://127.0.0.1:5000","resolution":"1280x720"}]""");
        // The name has spaces around it, and the stored template comes back trimmed. Addresses are
        // included, so the target later receives the source's input link.
        var template = TranscoderTemplateApplication.Capture(source, " HD relay ", "", includeAddresses: true, includeControls: false);
        var store = new TranscoderTemplateStore(_root);
        var saved = store.Save(template, store.Read().ETag);
        Refused("library-changed", () => store.Save(template with { Name = "Other" }, "stale"));
        // Reading through a fresh store over the same root shows the template reached disk, and
        // the single entry shows that the refused save added nothing.
        var stored = Assert.Single(new TranscoderTemplateStore(_root).Read().File.Templates);
        Assert.Equal(saved.ETag, store.Read().ETag);
        Assert.Equal("HD relay", stored.Name);

        var target = Transcoder("udp://127.0.0.1:6000");
        var plan = TranscoderTemplateApplication.Prepare(target, stored,
            new TranscoderTemplateApplyOptions { KeepCurrentAddresses = false }, new TranscoderTemplateHardwareInventory());
        Assert.Empty(plan.MissingFields);
        // Apply returns the undo record. The plan was prepared from the target's earlier state, so
        // applying the same plan again is refused as module-changed.
        var undo = TranscoderTemplateApplication.Apply(target, plan)!;
        Assert.Equal("srt://127.0.0.1:9000", target.GetConfig("InputStreamLink"));
        var output = Assert.Single(TranscoderTemplateSnapshot.Capture(target).Profiles());
        Assert.Equal(("HD", "udp://127.0.0.1:5000", "1280x720"), (output.Name, output.Url, output.Resolution));
        Refused("module-changed", () => TranscoderTemplateApplication.Apply(target, plan));

        // Undo puts back both the target's original input link and its empty profile list.
        TranscoderTemplateApplication.Undo(target, undo);
        Assert.Equal("udp://127.0.0.1:6000", target.GetConfig("InputStreamLink"));
        Assert.Empty(TranscoderTemplateSnapshot.Capture(target).Profiles());
    }

    [Fact]
    public void Export_without_addresses_imports_as_a_copy_and_a_damaged_library_recovers()
    {
        var store = new TranscoderTemplateStore(_root);
        var template = TranscoderTemplateApplication.Capture(
            Transcoder("srt://127.0.0.1:9000", """[{"id":"a","url":"udp://127.0.0.1:5000"}]"""), "HD", "", true, false);
        var library = store.Save(template, store.Read().ETag);

        // Exporting without addresses blanks the input link and each output profile URL in the
        // exported JSON, as the parsed file shows.
        var exported = store.Export([template.Id], includeAddresses: false, library.ETag);
        var file = TranscoderTemplateJson.Parse(exported);
        Assert.Equal(("", ""), (file.Templates[0].Settings.InputStreamLink, file.Templates[0].Outputs[0].Profile.Url));
        // Importing the same template in copy mode adds it under a new id instead of replacing it,
        // so two distinct ids remain.
        library = store.Import(exported, library.ETag, TranscoderTemplateImportMode.Copies);
        Assert.Equal(2, library.File.Templates.Select(t => t.Id).Distinct().Count());

        // After the file is corrupted, reads fail as invalid-file while a valid backup is still
        // reported. The recovered library holds only the first template, so the backup was taken
        // before the import.
        File.WriteAllText(Path.Combine(_root, "transcoder-templates.json"), "{ broken");
        Refused("invalid-file", store.Read);
        Assert.True(store.HasValidBackup);
        store.Recover();
        Assert.Equal(template.Id, Assert.Single(store.Read().File.Templates).Id);
    }
}
