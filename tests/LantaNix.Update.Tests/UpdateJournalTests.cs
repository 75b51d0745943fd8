/*
 * Round-trips the update operation journal. Write records prepared, committed and applying through
 * UpdateOperationJournal, using a short-lived sleep process as the updater.
 * InterruptedUpdateRecovery then reads the JSON-lines file back and validates it against the
 * operation id and installation root. Damaged copies, made by editing the parsed lines and
 * rewriting the file, must be refused with InvalidDataException or JsonException. Request also
 * supplies the request that DetachedUpdateOwnerTests builds its lines from.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using LantaNix.Update;
using Velopack;

namespace LantaNix.Update.Tests;

public sealed class UpdateJournalTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("lantanix-journal-").FullName;

    internal static DetachedUpdateRequest Request(string root) => new(
        1, root, "LantaNix-2.0.0-full.nupkg", 1234, new string('a', 64), new string('b', 64),
        "LantaNix", "2.0.0", "win-x64", 1, 638000000000000000, TerminateAlreadyValidatedOwner: false);

    /// <summary>Writes a journal through the updater's own writer: prepared, committed, applying (+ extra states).</summary>
    private (Guid Id, string Path, int UpdaterPid) Write(params string[] after)
    {
        // A real process supplies the updater for the applying record; the finally block kills it
        // even if writing throws.
        using var updater = Process.Start("sleep", "30");
        try
        {
            using var journal = new UpdateOperationJournal(_root, Request(_root));
            journal.Append("prepared");
            journal.Append("committed");
            journal.Append("applying", updater);
            foreach (var state in after)
                journal.Append(state, failure: state == "failed" ? new IOException() : null);
            // The journal file name is built from the operation id in N format.
            return (journal.OperationId, Path.Combine(_root, $"lantanix-update-{journal.OperationId:N}.jsonl"), updater.Id);
        }
        finally
        {
            updater.Kill();
        }
    }

    private static async Task<InterruptedUpdateRecovery.Record[]> Read(string path)
    {
        await using var stream = File.OpenRead(path);
        return await InterruptedUpdateRecovery.ReadJournalAsync(stream, CancellationToken.None);
    }

    [Fact]
    public async Task Journal_written_by_the_owner_is_read_back_by_recovery()
    {
        var (id, path, updaterPid) = Write();

        var records = await Read(path);
        InterruptedUpdateRecovery.ValidateRecords(records, id, _root);

        Assert.Equal(["prepared", "committed", "applying"], records.Select(r => r.State));
        // Every record is expected to carry this test process as the owner.
        Assert.All(records, r => Assert.Equal((_root, "2.0.0", Environment.ProcessId), (r.InstallationRoot, r.Version, r.OwnerProcessId)));
        Assert.Equal(updaterPid, records[2].UpdaterProcessId);
        Assert.Null(records[0].UpdaterProcessId);
    }

    [Theory]
    [InlineData("failed")]
    [InlineData("verified", "failed")]
    public async Task Recovery_accepts_each_recorded_ending(params string[] after)
    {
        var (id, path, _) = Write(after);
        InterruptedUpdateRecovery.ValidateRecords(await Read(path), id, _root);
    }

    public enum Damage { TwoRecords, UnknownField, DuplicateField, SkippedState, OtherPackage, UpdaterOutsideLaunch, UpdaterIsOwner }

    [Theory]
    [InlineData(Damage.TwoRecords)]
    [InlineData(Damage.UnknownField)]
    [InlineData(Damage.DuplicateField)]
    [InlineData(Damage.SkippedState)]
    [InlineData(Damage.OtherPackage)]
    [InlineData(Damage.UpdaterOutsideLaunch)]
    [InlineData(Damage.UpdaterIsOwner)]
    public async Task Recovery_refuses_an_interrupted_journal_it_cannot_trust(Damage damage)
    {
        var (id, path, _) = Write();
        // Splitting on newline leaves an empty element after the trailing newline, which [..^1]
        // drops before each line is parsed.
        var lines = File.ReadAllText(path).Split('\n')[..^1].Select(l => JsonNode.Parse(l)!.AsObject()).ToList();
        switch (damage)
        {
            // Drops the applying record, so only two remain.
            case Damage.TwoRecords: lines.RemoveAt(2); break;
            case Damage.UnknownField: lines[1]["Extra"] = 1; break;
            // Makes the second record repeat prepared, so committed is skipped.
            case Damage.SkippedState: lines[1]["State"] = "prepared"; break;
            case Damage.OtherPackage: lines[1]["PackageSha256"] = new string('c', 64); break;
            // Gives updater fields to the prepared record, before any updater was launched.
            case Damage.UpdaterOutsideLaunch: lines[0]["UpdaterProcessId"] = 42; lines[0]["UpdaterStartTimeUtcTicks"] = 42L; break;
            // Makes the updater the same process as the owner.
            case Damage.UpdaterIsOwner: lines[2]["UpdaterProcessId"] = Environment.ProcessId; break;
        }
        var text = string.Concat(lines.Select(l => l.ToJsonString() + "\n"));
        // JsonObject cannot hold duplicate keys, so the duplicate is spliced into the text; this
        // relies on each line starting with SchemaVersion 2.
        if (damage == Damage.DuplicateField) text = text.Replace("{\"SchemaVersion\":2,", "{\"SchemaVersion\":2,\"SchemaVersion\":2,");
        File.WriteAllText(path, text, new UTF8Encoding(false));

        var refused = await Record.ExceptionAsync(async () =>
            InterruptedUpdateRecovery.ValidateRecords(await Read(path), id, _root));
        // Either exception type counts as a refusal; the message shows the exception, or
        // "accepted" if nothing was thrown.
        Assert.True(refused is InvalidDataException or System.Text.Json.JsonException, refused?.ToString() ?? "accepted");
    }

    [Fact]
    public async Task Recovery_needs_a_full_release()
    {
        var delta = new VelopackAsset { Type = VelopackAssetType.Delta, PackageId = "LantaNix", FileName = "LantaNix-2.0.0-delta.nupkg" };
        // A delta asset is refused as recovery input.
        await Assert.ThrowsAsync<InvalidDataException>(() => InterruptedUpdateRecovery.RecoverAsync(_root, Guid.NewGuid(), delta, "win-x64"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
