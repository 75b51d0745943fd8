/*
 * Maps a fixed list of ModuleModel property names to their reflected properties, so template code
 * can snapshot those settings as JSON (Capture), check incoming JSON (Validate) and write it onto
 * a module (Apply). Validate checks each value against its property's type plus limits tied to
 * particular names. Apply runs Validate over the whole dictionary before setting anything, so any
 * rejected entry leaves the module unchanged. Validate reports its rejections as
 * TranscoderTemplateException with code "invalid-control" and the offending name.
 */
using System.Globalization;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using LantaNix.Modules.Sdk;

namespace LantaNix.Modules.BuiltIn.Transcoder.Templates;

public static class TranscoderTemplateControls
{
    /// <summary>
    /// Every name must match a public instance property of ModuleModel exactly, since the lookup
    /// below uses GetProperty with no null check.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        "IsRestart", "EnableBackoffDelay", "CheckMinFPS", "CheckSpeed", "CheckFreezes",
        "EnableDiscontinuityCheck", "EnableBackup", "FailoverAfterRestarts", "AutoReturnToPrimary",
        "ProcessStartDelay", "ProcessExistCheckStartDelay", "ErrorCheckStartDelay", "FreezesCheckStartDelay",
        "MaxNumberOfErrors", "MinFPS", "MaxNumberOfMinFps", "MinSpeed", "MaxNumberOfMinSpeed",
        "MaxNumberOfFreezes", "MaxNumberOfRestarts", "HealthWarmupSeconds", "BackupSoftware", "BackupConfig", "NetworkTimeout",
        "ScheduledRestartEnabled", "ScheduledRestartEveryValue", "ScheduledRestartEveryUnit", "ScheduledRestartDaysOfWeek", "ScheduledRestartDaysOfMonth", "ScheduledRestartAt",
        "UseGlobalErrorPatterns", "LocalErrorPatterns", "EnableStreamAnalysis", "AnalysisStartDelay",
        "AnalysisCheckBlackFrames", "MaxBlackFrameViolations", "BlackFrameDuration", "AnalysisCheckSilence",
        "MaxSilenceViolations", "SilenceDuration", "SilenceNoiseThreshold", "AnalysisCheckFreeze",
        "MaxFreezeViolations", "AnalysisCheckVolume", "MaxVolumeViolations", "MinVolumeLUFS",
        "AnalysisRestartOnProblems", "EnableScte35Detection"
    ];

    /// <summary>
    /// Ordinal comparison makes names case-sensitive, so "isRestart" is not found and is rejected.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> Properties =
        Names.ToDictionary(name => name, name => typeof(ModuleModel).GetProperty(name)!, StringComparer.Ordinal);

    /// <summary>
    /// Each value is serialized with the property's declared type, so a bool true becomes JSON
    /// true. The keys are exactly the listed names.
    /// </summary>
    public static Dictionary<string, JsonElement> Capture(ModuleModel module) =>
        Properties.ToDictionary(pair => pair.Key, pair => JsonSerializer.SerializeToElement(pair.Value.GetValue(module), pair.Value.PropertyType), StringComparer.Ordinal);

    public static void Validate(IReadOnlyDictionary<string, JsonElement> values)
    {
        // The dictionary may hold any subset of the names; only the entries present are checked.
        foreach (var (name, value) in values)
        {
            if (!Properties.TryGetValue(name, out var property))
                throw new TranscoderTemplateException("invalid-control", name);
            try
            {
                // GetBoolean accepts only JSON true or false and throws InvalidOperationException
                // otherwise, which the catch below converts.
                if (property.PropertyType == typeof(bool)) _ = value.GetBoolean();
                else if (property.PropertyType == typeof(int))
                {
                    // GetInt32 throws FormatException for fractions or values outside the int
                    // range, and InvalidOperationException for non-numbers.
                    var number = value.GetInt32();
                    // SilenceNoiseThreshold must lie in -200..0 inclusive (-60 passes, 5 fails);
                    // every other int must be zero or more.
                    if (name == "SilenceNoiseThreshold" ? number is < -200 or > 0 : number < 0) throw new TranscoderTemplateException("invalid-control", name);
                    // A cap of 1,000,000 on the restart interval count.
                    if (name == "ScheduledRestartEveryValue" && number > 1_000_000) throw new TranscoderTemplateException("invalid-control", name);
                }
                else if (property.PropertyType == typeof(double))
                {
                    var number = value.GetDouble();
                    // NaN and infinities are rejected. MinVolumeLUFS must lie in -200..0 and
                    // MinSpeed in 0..100, and every other double must be zero or more.
                    if (!double.IsFinite(number) || (name == "MinVolumeLUFS" ? number is < -200 or > 0 : number < 0) || (name == "MinSpeed" && number > 100)) throw new TranscoderTemplateException("invalid-control", name);
                }
                else if (property.PropertyType == typeof(string))
                {
                    var text = value.GetString();
                    // JSON null yields a null text and is rejected, so a string property cannot be
                    // set to null. Text is capped at 100,000 characters and may hold no NUL.
                    if (text is null || text.Length > 100_000 || text.Contains('\0')) throw new TranscoderTemplateException("invalid-control", name);
                    // The unit must be one of these four lowercase words; "Hours" fails.
                    if (name == "ScheduledRestartEveryUnit" && text is not ("seconds" or "minutes" or "hours" or "days")) throw new TranscoderTemplateException("invalid-control", name);
                    // An empty string is allowed; otherwise the text must be exact two-digit
                    // 24-hour "HH:mm", so "03:30" passes and "3:30" fails.
                    if (name == "ScheduledRestartAt" && text.Length > 0 && !TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new TranscoderTemplateException("invalid-control", name);
                    if ((name is "ScheduledRestartDaysOfWeek" or "ScheduledRestartDaysOfMonth") && text.Length > 0)
                    {
                        // Days of week run 0..6 and days of month 1..31.
                        var min = name == "ScheduledRestartDaysOfWeek" ? 0 : 1;
                        var max = min == 0 ? 6 : 31;
                        // Entries are trimmed, so "1, 15,31" passes for days of month, while "0"
                        // or "1,,2" fails there because an empty entry does not parse.
                        if (text.Split(',', StringSplitOptions.TrimEntries).Any(part => !int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var day) || day < min || day > max))
                            throw new TranscoderTemplateException("invalid-control", name);
                    }
                }
                else
                {
                    // Any other property type is treated as a list of strings: a JSON array of at
                    // most 1000 items.
                    if (value.ValueKind is not JsonValueKind.Array || value.GetArrayLength() > 1000)
                        throw new TranscoderTemplateException("invalid-control", name);
                    foreach (var item in value.EnumerateArray())
                    {
                        // Each item must be a JSON string of at most 4000 characters.
                        if (item.ValueKind is not JsonValueKind.String || item.GetString() is not { Length: <= 4000 })
                            throw new TranscoderTemplateException("invalid-control", name);
                    }
                }
            }
            catch (InvalidOperationException) { throw new TranscoderTemplateException("invalid-control", name); }
            catch (FormatException) { throw new TranscoderTemplateException("invalid-control", name); }
        }
    }

    public static void Apply(ModuleModel module, IReadOnlyDictionary<string, JsonElement> values)
    {
        // Validation runs over every entry before any property is set.
        Validate(values);
        foreach (var (name, element) in values)
        {
            var property = Properties[name];
            // The existing pattern collection is cleared and refilled rather than replaced by a
            // new instance.
            if (name == "LocalErrorPatterns")
            {
                module.LocalErrorPatterns.Clear();
                foreach (var item in element.EnumerateArray()) module.LocalErrorPatterns.Add(item.GetString()!);
                continue;
            }
            // The element is deserialized into the declared type, so JSON 3 becomes an int for
            // MaxNumberOfErrors.
            property.SetValue(module, JsonSerializer.Deserialize(element, property.PropertyType));
        }
    }
}
