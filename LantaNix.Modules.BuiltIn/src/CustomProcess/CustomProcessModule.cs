/*
 * Runs an external program, FFmpeg by default, with arguments resolved from a config setting, with
 * no webhook control. The constructor layers the deserialized JSON, then the legacy "app" and
 * "config" keys, then the module model's config entries, then the FFmpeg path and "Default
 * config". The base class then asks for the executable path and the arguments.
 */
using System;
using System.IO;
using System.Text.Json;
using LantaNix.Core.Abstractions;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Crypto;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.CustomProcess;

public sealed class CustomProcessModule : ModuleBase
{
    private readonly CustomProcessModel _config;
    private readonly IAppService _appService;

    public CustomProcessModule(ModuleModel model, JsonElement? data, IServiceProvider services)
        : base(model, services)
    {
        _appService = (IAppService)services.GetService(typeof(IAppService))!;

        // Uses camelCase names with case-insensitive matching, so both "processingAppPath" and
        // "ProcessingAppPath" bind.
        _config = data.HasValue
            ? JsonSerializer.Deserialize<CustomProcessModel>(data.Value.GetRawText(), new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true
            }) ?? new CustomProcessModel()
            : new CustomProcessModel();

        if (data.HasValue)
        {
            ApplyLegacyV2DataFallback(data.Value);
        }

        ApplyExtraConfig();

        if (string.IsNullOrEmpty(_config.ProcessingAppPath))
        {
            _config.ProcessingAppPath = _appService.FfmpegPath;
        }

        // After this step the config is never empty. GenerateArguments therefore checks only for
        // "Default config", and Serialize writes that value out explicitly.
        if (string.IsNullOrEmpty(_config.ProcessingAppConfig))
        {
            _config.ProcessingAppConfig = "Default config";
        }
    }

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
    }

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
    }

    protected override string? GetExecutablePath()
    {
        return _config.ProcessingAppPath;
    }

    /// <summary>
    /// Order: "Default config" gives the built-in default; an existing file gives its decrypted
    /// text, or throws if that fails; a missing absolute path or .ffc name throws. Anything else is
    /// returned unchanged, for example "-i a.mp4 b.mkv".
    /// </summary>
    protected override string GenerateArguments()
    {

        var config = _config.ProcessingAppConfig;

        if (config == "Default config")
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

        // Stops a mistyped file path from being passed to the program as literal arguments.
        if (Path.IsPathFullyQualified(config) || config.EndsWith(".ffc", StringComparison.OrdinalIgnoreCase))
        {
            throw new FileNotFoundException("Process configuration file was not found.", config);
        }

        return config;
    }

    /// <summary>
    /// Writes the config with camelCase names, which the constructor's options read back.
    /// </summary>
    public override JsonElement Serialize()
    {
        return JsonSerializer.SerializeToElement(_config, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }
}
