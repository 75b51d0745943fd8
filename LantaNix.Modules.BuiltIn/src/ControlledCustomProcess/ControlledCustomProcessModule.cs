/*
 * Runs an external program with arguments taken from a default, a config file or a literal string,
 * and can poll a webhook URL to start or stop that program. The constructor builds the
 * configuration in layers: the deserialized JSON first, then legacy v2 keys, then the module
 * model's config entries, then the app's FFmpeg path. Each layer fills only fields that are still
 * empty, or a frequency still at 30. StartAsync starts the base process and then a background
 * polling loop. StopAsync cancels and briefly awaits that loop before stopping the base process.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Crypto;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.ControlledCustomProcess;

public sealed class ControlledCustomProcessModule : ModuleBase
{
    private readonly ControlledCustomProcessModel _config;
    private readonly IAppService _appService;
    /// <summary>
    /// The polling loop's cancellation source and task. Both are null while no loop runs.
    /// </summary>
    private CancellationTokenSource? _pollingCts;
    private Task? _pollingTask;
    /// <summary>
    /// One client is shared by all polls. The 10-second timeout caps each webhook request.
    /// </summary>
    private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public ControlledCustomProcessModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        // Property names match case-insensitively. A JSON null payload deserializes to null, which
        // falls back to defaults.
        _config = data.HasValue
            ? JsonSerializer.Deserialize<ControlledCustomProcessModel>(data.Value.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ControlledCustomProcessModel()
            : new ControlledCustomProcessModel();

        if (data.HasValue)
        {
            ApplyLegacyV2DataFallback(data.Value);
        }

        ApplyExtraConfig();

        // This runs after both fallbacks, so the FFmpeg path is used only when none of the JSON,
        // legacy keys or model config named a program.
        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = _appService.FfmpegPath;
        }
    }

    /// <summary>
    /// Fills still-empty fields from the v2 keys. A missing key leaves the field as "".
    /// </summary>
    private void ApplyLegacyV2DataFallback(JsonElement data)
    {

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = LegacyV2DataFallback.TryGetString(data, "app") ?? "";
        }

        if (string.IsNullOrEmpty(_config.ProcessingAppConfig))
        {
            _config.ProcessingAppConfig = LegacyV2DataFallback.TryGetString(data, "config") ?? "";
        }

        if (string.IsNullOrEmpty(_config.WebhookServer))
        {
            _config.WebhookServer = LegacyV2DataFallback.TryGetString(data, "webhookServer") ?? "";
        }

        if (string.IsNullOrEmpty(_config.WebhookTriggerParam))
        {
            _config.WebhookTriggerParam = LegacyV2DataFallback.TryGetString(data, "webhookTriggerParam") ?? "";
        }

        // The default 30 cannot be told apart from an unset value, so it is looked up again here.
        if (_config.WebhookFrequency == 30)
        {

            var legacyWebhookFreq = LegacyV2DataFallback.TryGetInt(data, "webhookFrequency");
            if (legacyWebhookFreq.HasValue)
            {
                _config.WebhookFrequency = legacyWebhookFreq.Value;
            }
        }
    }

    /// <summary>
    /// Last configuration layer. It reads named entries from the module model's config, again only
    /// into fields that are still empty.
    /// </summary>
    private void ApplyExtraConfig()
    {
        var model = Model;

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = model.GetConfig("ProcessingAppPath", "");
        }
        if (string.IsNullOrEmpty(_config.ProcessingAppConfig))
        {
            _config.ProcessingAppConfig = model.GetConfig("ProcessingAppConfig", "");
        }
        if (string.IsNullOrEmpty(_config.WebhookServer))
        {
            _config.WebhookServer = model.GetConfig("WebhookServer", "");
        }
        if (string.IsNullOrEmpty(_config.WebhookTriggerParam))
        {
            _config.WebhookTriggerParam = model.GetConfig("WebhookTriggerParam", "");
        }
        // The frequency is taken only when the entry parses within min 1 and max 86,400. For
        // example, "0" or "abc" leaves it at 30.
        if (_config.WebhookFrequency == 30 &&
            ConfigurationValueParser.TryInt(
                model.GetConfig("WebhookFrequency", ""),
                min: 1,
                max: 86_400,
                out var webhookFrequency))
        {
            _config.WebhookFrequency = webhookFrequency;
        }
    }

    protected override string? GetExecutablePath()
    {
        return _config.ProcessingAppPath;
    }

    /// <summary>
    /// The config is resolved in this order: empty or "Default config" gives the built-in default;
    /// an existing file gives its decrypted contents; a missing fully qualified path or .ffc name
    /// throws; anything else is passed verbatim. For example, "-i a.mp4 b.mkv" is returned as-is.
    /// </summary>
    protected override string GenerateArguments()
    {

        var config = _config.ProcessingAppConfig;

        if (string.IsNullOrEmpty(config) || config == "Default config")
        {
            return Constants.DefaultTranscodingAppConfig;
        }

        if (File.Exists(config))
        {
            var args = ConfigDecryptor.ReadConfigFile(config);
            if (args == null)
            {
                throw new InvalidOperationException($"Cannot read or decrypt process configuration file: {config}");
            }

            return args;
        }

        // Without this check, a mistyped file path would be handed to the program as raw
        // arguments.
        if (Path.IsPathFullyQualified(config) || config.EndsWith(".ffc", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException("Process configuration file was not found.", config);
        }

        return config;
    }

    public override async Task StartAsync(CancellationToken ct = default)
    {
        await base.StartAsync(ct);
        WithLiveResources(() =>
        {
            // A loop starts only if none is running or the last one has finished, and both webhook
            // settings are non-blank. Repeated starts therefore do not stack loops.
            if ((_pollingTask == null || _pollingTask.IsCompleted) &&
                !string.IsNullOrWhiteSpace(_config.WebhookServer) &&
                !string.IsNullOrWhiteSpace(_config.WebhookTriggerParam))
            {
                // PeriodicTimer rejects periods of zero or less, so the value is clamped. For
                // example, -5 becomes 1 second.
                var intervalSec = Math.Max(1, _config.WebhookFrequency);
                _pollingCts = new CancellationTokenSource();
                _pollingTask = PollWebhookAsync(intervalSec, _pollingCts.Token);
                _logger?.Info(Model.Name, $"Webhook polling started: {MaskSecrets(_config.WebhookServer)} every {intervalSec}s");
            }
        });
    }

    public override async Task StopAsync(CancellationToken ct = default)
    {
        CancellationTokenSource? pollingCts = _pollingCts;
        Task? pollingTask = _pollingTask;

        // The fields are cleared first so that a later StartAsync sees no running loop and creates
        // a fresh pair.
        _pollingCts = null;
        _pollingTask = null;
        pollingCts?.Cancel();

        if (pollingTask != null)
        {
            try
            {

                // Waits at most 2 seconds for the loop to see cancellation. The base stop below
                // runs whether or not the loop has ended.
                await pollingTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None);
            }
            catch (TimeoutException)
            {
                _logger?.Warning(Model.Name, "Webhook polling did not stop within 2 seconds.");
            }
            catch (OperationCanceledException)
            {

            }
        }

        // Disposed only after the wait, since the loop may still be using its token until then.
        pollingCts?.Dispose();
        await base.StopAsync(ct);
    }

    private async Task PollWebhookAsync(int intervalSeconds, CancellationToken ct)
    {
        // The first check comes after one full interval, because PeriodicTimer waits before its
        // first tick.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(intervalSeconds));

        try
        {
            // Cancellation ends the loop through the catch below. CheckWebhookAsync handles its
            // own errors, so a failed poll does not end polling.
            while (await timer.WaitForNextTickAsync(ct))
            {
                await CheckWebhookAsync(ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {

        }
    }

    /// <summary>
    /// Fetches JSON and reads the trigger property. For example, with trigger "run", {"run": true}
    /// starts a stopped process, {"run": "false"} stops an active one, and a missing property
    /// changes nothing.
    /// </summary>
    private async Task CheckWebhookAsync(CancellationToken ct)
    {
        try
        {
            var response = await _httpClient.GetStringAsync(_config.WebhookServer, ct);

            using var json = JsonDocument.Parse(response);

            if (json.RootElement.TryGetProperty(_config.WebhookTriggerParam, out var value))
            {

                // Only JSON true or the string "true" in any letter case counts as start. Any
                // other value, such as 1 or "yes", counts as stop.
                var shouldStart = value.ValueKind == JsonValueKind.True ||
                                 (value.ValueKind == JsonValueKind.String &&
                                  string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase));

                if (shouldStart && Model.Status == "stopped")
                {
                    _logger?.Info(Model.Name, "Webhook trigger: starting process");
                    // This calls the base start directly rather than this class's override, so a
                    // webhook-driven start does not try to launch another polling loop.
                    await base.StartAsync();
                }
                else if (!shouldStart && Model.Status == "active")
                {
                    _logger?.Info(Model.Name, "Webhook trigger: stopping process");
                    await base.StopAsync(ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {

        }
        catch (Exception ex)
        {

            // Network failures, timeouts, malformed JSON and non-object roots land here. They are
            // logged at debug level and polling continues.
            _logger?.Debug(Model.Name, $"Webhook polling error: {ex.Message}");
        }
    }

    public override JsonElement Serialize()
    {
        return JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Interlocked.Exchange takes the source out once, so only one caller cancels and disposes it.
    /// An already disposed source is ignored.
    /// </summary>
    protected override void DisposeModuleResources()
    {
        var cts = Interlocked.Exchange(ref _pollingCts, null);

        try
        {
            cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        cts?.Dispose();
        _httpClient.Dispose();
    }
}
