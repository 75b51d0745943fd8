/*
 * Holds the application's fixed values in one place: per-tier caps, log severity levels, timing
 * for monitoring, retry, saving, backups and statistics, data and update locations, and the
 * default text patterns for managed process output. All of these are compile-time consts except
 * AppVersion and the arrays, which are static readonly and built once, when the class is first
 * used.
 */
namespace LantaNix.Core.Abstractions;

public static class Constants
{
    public const string TermsVersion = "2026-11-01";
    public const string SentryDsn = "https://examplePublicKey@o0.ingest.sentry.io/0";
    /// <summary>
    /// Levels rise with severity from 0 to 5, so a numeric comparison such as level &gt;=
    /// LogLevelWarning selects warnings, errors and fatal entries.
    /// </summary>
    public const int LogLevelTrace = 0;
    public const int LogLevelDebug = 1;
    public const int LogLevelInformation = 2;
    public const int LogLevelWarning = 3;
    public const int LogLevelError = 4;
    public const int LogLevelFatal = 5;

    /// <summary>
    /// Each tier allows more modules than the one before it, from 3 on the free tier up to 500 on
    /// enterprise.
    /// </summary>
    public const int ModulesCountFreeLimit = 3;
    public const int ModulesCountBasicLimit = 100;
    public const int ModulesCountProLimit = 250;
    public const int ModulesCountEnterpriseLimit = 500;

    // Playout channel caps. Playout modules count against the same per-tier module cap
    // as Transcoder/Receiver/ASI, but have their own hard ceiling even for Enterprise.
    public const int PlayoutChannelsEnterpriseLimit = 16;
    /// <summary>
    /// Each tier's playout ceiling stays at or below its module cap, for example 2 channels against
    /// 100 modules on Basic.
    /// </summary>
    public const int PlayoutChannelsFreeLimit = 1;
    public const int PlayoutChannelsBasicLimit = 2;
    public const int PlayoutChannelsProLimit = 4;

    /// <summary>
    /// These are ffmpeg-style arguments: -re reads the lavfi test source at its native rate, the
    /// output is 20 fps MPEG-TS over UDP to loopback, and a pkt_size of 1316 equals seven 188-byte
    /// transport stream packets.
    /// </summary>
    public const string DefaultTranscodingAppConfig = "-re -f lavfi -i testsrc -r 20 -f mpegts udp://127.0.0.1:1111?pkt_size=1316";

    /// <summary>
    /// BackupSettings sets KeepDays to 30 and IntervalMinutes to 5 with its own literals, so
    /// editing these constants or BackupIntervalDefaultMinutes does not change those starting
    /// values.
    /// </summary>
    public const int MinBackupKeepDays = 3;
    public const int MinBackupIntervalMinutes = 1;

    public const int ErrorWindowSeconds = 120;
    public const int StabilityResetMinutes = 5;
    /// <summary>
    /// Six sustained ten-second buckets span 60 seconds, and the 30000 ms warmup equals three
    /// buckets.
    /// </summary>
    public const int DiscontinuityBucketMs = 10 * 1000;
    public const int DiscontinuityRatePerBucket = 10;
    public const int DiscontinuitySustainedBuckets = 6;
    public const int DiscontinuityWarmupMs = 30 * 1000;
    /// <summary>
    /// Shifting the 2000 ms base left by the maximum of 5 gives 64000 ms, which is above the 60000
    /// ms cap.
    /// </summary>
    public const int BackoffBaseMs = 2000;
    public const int BackoffMaxShift = 5;
    public const int BackoffCapMs = 60000;
    public const int AutoSaveIntervalMs = 5000;
    public const int BackupIntervalDefaultMinutes = 5;
    public const int LogCleanupIntervalHours = 1;
    /// <summary>
    /// Sampling every 1000 ms and dumping every 30000 ms gives 30 samples per dump, and 72 hours of
    /// retention is three days.
    /// </summary>
    public const int StatsSamplingIntervalMs = 1000;
    public const int StatsDumpIntervalMs = 30000;
    public const int StatsRetentionHours = 72;
    public const int ModuleMetricsSamplingIntervalMs = 5000;
    public const int HubClientNameMaxLength = 128;
    public const string SingleInstanceMutexId = "4cc298ad-e015-4fec-89cb-0b868ff288c3";
    public const string ConfigEncryptionKey = "changeme";
    public const int ProcessLogRetentionDays = 30;
    public const int ProcessLogFlushIntervalMs = 2000;
    public const string ProcessLogsDir = "process-logs";
    public const string ProcessLogsModulesFile = "modules.json";

    public const string WindowsDataPath = @"C:\Transcoder";
    public const string UnixDataDir = ".lantanix";

    public const string UpdateFeedUrl = "https://updates.example/transcoder/";
    public const string UpdateFeedUrlVariable = "LANTANIX_UPDATE_URL";
    public const string UpdateChannelWindows = "win-x64";
    public const string UpdateChannelWindowsPlayout = "win-x64-playout";
    private static string ResolveAppVersion()
    {
        var version = typeof(Constants).Assembly.GetName().Version;
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }
    public static readonly string AppVersion = ResolveAppVersion();

    public static readonly string[] ManagedProcessNames = { "ffmpeg", "ffprobe", "srt-live-transmit", "nginx" };
    public static readonly string[] DefaultErrorPatterns =
    {
        "Connection refused",
        "Connection timed out",
        "No route to host",
        "Network is unreachable",
        "Connection reset by peer",
        "Broken pipe",
        "End of file",
        "Invalid data found when processing input",
        "Server returned 404 Not Found",
        "Server returned 403 Forbidden",
        "Server returned 401 Unauthorized",
        "I/O error",
        "Error while decoding",
        "Error while filtering",
        "Cannot allocate memory",
        "No such file or directory",
        "Protocol not found",
        "Operation not permitted",
        "Conversion failed",
        "av_interleaved_write_frame",
        "Already publishing",
        "Connection setup failure",
        "size mismatch",
    };

    /// <summary>
    /// "Past duration", "DTS discontinuity" and "Non-monotonous DTS" also appear in
    /// DefaultWarningPatterns, so those texts belong to both lists.
    /// </summary>
    public static readonly string[] StreamFloodPatterns =
    {
        "timestamp discontinuity",
        "DTS discontinuity",
        "Non-monotonous DTS",
        "Past duration",
        "too full",
        "invalid dropping",
        "decode_slice_header error",
        "missing picture",
        "non-existing PPS",
        "non-existing SPS",
    };

    public static readonly string[] DefaultWarningPatterns =
    {
        "deprecated",
        "discarding",
        "discarded",
        "Past duration",
        "DTS discontinuity",
        "Non-monotonous DTS",
        "Queue input is backward",
        "out of range for mov/mp4",
        "dropping frame",
        "max delay reached",
        "too many",
        "reducing to",
        "Discarding ID3 tags",
        "Last message repeated",
        "concealing errors",
        "Invalid return value",
        "Aviavi duration corrected",
        "overread",
        "buffer underflow",
        "Application provided invalid",
        "Timestamps are unset in a packet",
    };
}
