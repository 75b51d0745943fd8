namespace LantaNix.Playout.Application.Media;

/// <summary>The file a quality check needs cannot be read; Code is the reply's failure code.</summary>
public sealed class MediaQcSourceUnavailableException(string message, Exception? inner = null) : IOException(message, inner)
{
    public string Code => "media.qc.source_unavailable";
}
