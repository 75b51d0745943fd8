/*
 * Checks that AuthService refuses each licence code the tests try, whether typed in or stored in
 * config.json, and leaves the program on the Free tier. Setup gives each test a temporary folder,
 * a store and a logger whose bus gathers the refusal log messages into Refusals. The tests then
 * count those messages across construction, Reload and Deactivate.
 */
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Events;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;

namespace LantaNix.Core.Tests;

public class AuthServiceTests
{
    private sealed class Setup : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly List<string> Refusals = new();
        public readonly JsonConfigurationStore Store;
        public readonly LoggerService Logger;

        public Setup()
        {
            Store = new JsonConfigurationStore(Dir.Path);
            var bus = new EventBus();
            // Only messages with this prefix are collected, so other log output cannot change the
            // counts asserted below.
            bus.Subscribe<LogMessageEvent>(e => { if (e.Message.StartsWith("Licence code refused")) Refusals.Add(e.Message); });
            Logger = new LoggerService(bus, Dir.File("logs"));
        }

        /// <summary>
        /// Every call builds a new AuthService over the same store, so a later instance reads what
        /// an earlier one saved.
        /// </summary>
        public AuthService Create() => new(Store, new HardwareIdService(), Logger);

        public void Dispose()
        {
            // The logger is disposed before the folder that holds its log files is removed.
            Logger.Dispose();
            Dir.Dispose();
        }
    }

    [Fact]
    public void An_activation_attempt_is_refused_with_the_codes_message_and_the_program_stays_free()
    {
        using var s = new Setup();
        var auth = s.Create();
        var changes = 0;
        auth.IsAuthenticatedChanged += () => changes++;

        // A padded code and a whitespace-only string both return false.
        Assert.False(auth.Authenticate("  LNX-PRO-0000-1111  "));
        Assert.False(auth.Authenticate("   "));

        Assert.False(auth.IsAuthenticated);
        Assert.Equal(LicenseTier.Free, auth.Tier);
        // The event never fires, because the authenticated state never changed.
        Assert.Equal(0, changes);
        // Assert.Single shows two calls but one refusal message, so the whitespace-only input logs
        // no refusal.
        Assert.Contains("The licence key could not be activated.", Assert.Single(s.Refusals));
        Assert.False(s.Store.LoadSettings().License.IsActivated);
    }

    [Fact]
    public void A_settings_file_that_says_activated_goes_through_the_same_refusal_on_load_and_reload()
    {
        using var s = new Setup();
        var machineId = new HardwareIdService().GetMachineId();
        // The stored claim carries this machine's own id, so the test shows that a matching
        // machine still does not get the stored code accepted.
        File.WriteAllText(s.Dir.File("config.json"), $$"""
            {"settings":{"isAuthenticated":true,
              "license":{"activationCode":"STORED-CODE","isActivated":true,"machineId":"{{machineId}}","tier":3 } } }
            """);

        var auth = s.Create();
        Assert.False(auth.IsAuthenticated);
        Assert.Equal(LicenseTier.Free, auth.Tier);
        Assert.Equal(Constants.ModulesCountFreeLimit, auth.GetModuleLimit());
        // The one refusal so far comes from the constructor reading the stored code.
        Assert.Single(s.Refusals);

        var changes = 0;
        auth.IsAuthenticatedChanged += () => changes++;
        auth.Reload();
        // Reload raises IsAuthenticatedChanged once even though IsAuthenticated is false both
        // before and after.
        Assert.Equal(1, changes);
        Assert.False(auth.IsAuthenticated);
        // Reload checks the stored code again, adding the second refusal.
        Assert.Equal(2, s.Refusals.Count);

        // Deactivating drops the stored claim, so the next load has no code to check.
        auth.Deactivate();
        var license = s.Store.LoadSettings().License;
        Assert.False(license.IsActivated);
        Assert.Equal("", license.ActivationCode);
        // Deactivate clears the code and the flag but keeps the machine id.
        Assert.Equal(machineId, license.MachineId);
        s.Create();
        // The count stays at 2, so a new instance with an empty code logs no refusal.
        Assert.Equal(2, s.Refusals.Count);
    }

    [Fact]
    public void The_free_tier_has_three_modules_no_groups_or_paid_features_and_one_free_playout_channel()
    {
        using var s = new Setup();
        var auth = s.Create();

        // Three is the value that the stored-claim test checks as Constants.ModulesCountFreeLimit.
        Assert.Equal(3, auth.GetModuleLimit());
        Assert.True(auth.IsModuleTypeAllowed("transcoder"));
        Assert.False(auth.IsModuleTypeAllowed("group"));
        foreach (var feature in new[] { "groups", "webhooks", "telegram", "remote_backup", "statistics" })
            Assert.False(auth.IsFeatureAllowed(feature), feature);

        // Playout stays allowed on the free edition, capped at the free channel limit.
        var playout = auth.GetPlayoutAccess();
        Assert.True(playout.IsAllowed);
        Assert.True(playout.IsFreeEdition);
        Assert.Equal(Constants.PlayoutChannelsFreeLimit, playout.MaxChannels);
    }
}
