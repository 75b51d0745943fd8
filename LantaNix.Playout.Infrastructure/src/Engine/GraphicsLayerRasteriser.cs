/*
 * Rasterises graphics layers into BGRA pixel blocks by running FFmpeg once per picture and reading
 * raw frames from its standard output. RasteriseAsync chooses a path by the layer's data type.
 * Text and age ratings go through TextAsync, then DrawAsync, then Crop, and Place then sets their
 * position from the anchor. Crawls build their own full-width band in CrawlAsync, and logos are
 * decoded at the layer's height in LogoAsync. Every FFmpeg run goes through RunAsync, which reads
 * both output streams while the process runs and kills it on cancellation.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using LantaNix.Playout.Domain.Media;
using LantaNix.Playout.Domain.Schedule;
using LantaNix.Playout.Domain.Channels;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>A rasterised layer: BGRA pixels, row stride Width × 4, placed at X, Y on the frame.</summary>
public sealed record RasterisedLayer(byte[] Bgra, int Width, int Height, int X, int Y);

/// <summary>
/// Turns graphics layers into pixels with the pinned FFmpeg: text, crawls, clock glyphs and age
/// ratings through drawtext on a transparent canvas (cropped to what was drawn), logos by decoding
/// the image scaled to the layer's height. Anchors and margins place the result on the frame.
/// </summary>
public sealed partial class GraphicsLayerRasteriser
{
    /// <summary>
    /// Upper bound on the width of the text and crawl canvases; glyphs that fall past it are simply
    /// not on the canvas.
    /// </summary>
    private const int MaximumStripWidth = 16_384;
    private readonly string _ffmpegPath;
    private readonly SystemFontCatalog _fonts;

    public GraphicsLayerRasteriser(string ffmpegPath, SystemFontCatalog? fonts = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ffmpegPath);
        // Resolved once here, so a later change of the working directory does not change which
        // executable starts.
        _ffmpegPath = Path.GetFullPath(ffmpegPath);
        _fonts = fonts ?? new SystemFontCatalog();
    }

    public async Task<RasterisedLayer> RasteriseAsync(ExecutionPlanGraphicsLayer layer, ChannelFormat format,
        DateTimeOffset now, string? channelTimeZoneId, CancellationToken cancellationToken, string? renderedText = null)
    {
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(format);
        switch (layer.Data)
        {
            case TextLayerData text:
            {
                // Size in pixels from a percentage of the frame height, e.g. 5% of 1080 gives 54.
                var fontSize = Percent(format.Height, text.FontSizePercent);
                // A caller-supplied renderedText is used as it stands and skips field expansion.
                var raster = await TextAsync(renderedText ?? GraphicsTextFields.Expand(text.Text, now, 0, null, channelTimeZoneId),
                    text.FontFamily, fontSize, text.ForegroundColour, text.BackgroundColour, format.Width, cancellationToken);
                return Place(raster, text.Anchor, text.MarginX, text.MarginY, format);
            }
            case CrawlLayerData crawl:
                // Not passed to Place: CrawlAsync sets the band's position itself.
                return await CrawlAsync(renderedText ?? crawl.Text, crawl, format, cancellationToken);
            case AgeRatingLayerData rating:
            {
                var label = rating.Effective.Label();
                if (string.IsNullOrWhiteSpace(label))
                    throw new GraphicsLayerException("graphics.age_rating.unrated", "The programme has no stated age rating.");
                // The label's font is two thirds of the badge height, e.g. 10% of 1080 is 108,
                // giving 72 px text.
                var raster = await TextAsync(label, rating.FontFamily, Percent(format.Height, rating.EffectiveHeightPercent) * 2 / 3,
                    rating.ForegroundColour, rating.BackgroundColour, format.Width, cancellationToken);
                return Place(raster, rating.Anchor, rating.MarginX, rating.MarginY, format);
            }
            case LogoLayerData logo:
            {
                var path = layer.Source?.ResolvedUri
                    ?? throw new GraphicsLayerException("graphics.logo.source_missing", "The logo has no resolved media.");
                var raster = await LogoAsync(path, Percent(format.Height, logo.HeightPercent), logo.OpacityPercent, cancellationToken);
                return Place(raster, logo.Anchor, logo.MarginX, logo.MarginY, format);
            }
            default:
                // Any other layer data type is refused rather than drawn.
                throw new GraphicsLayerException("graphics.unsupported", $"{layer.Kind} layers are not rasterised.");
        }
    }

    /// <summary>One clock character in the clock's font, size and colours; the compositor places it.</summary>
    public Task<RasterisedLayer> RasteriseGlyphAsync(char character, ClockLayerData clock, ChannelFormat format,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(clock);
        // The cropped glyph keeps X and Y at zero; positioning is left to the caller.
        return TextAsync(character.ToString(), clock.FontFamily, Percent(format.Height, clock.FontSizePercent),
            clock.ForegroundColour, clock.BackgroundColour, format.Width, cancellationToken);
    }

    /// <summary>A still picture scaled to the whole frame as YUV 4:2:0 (a squeeze's backing plate).</summary>
    public async Task<byte[]> RasteriseFullFrameYuvAsync(string path, ChannelFormat format, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var (output, _) = await RunAsync(["-i", path, "-frames:v", "1",
            "-vf", $"scale={format.Width}:{format.Height},format=yuv420p", "-f", "rawvideo", "pipe:1"], cancellationToken);
        // Size of a 4:2:0 frame: a full luma plane plus two quarter-size chroma planes, e.g.
        // 1920×1080 gives 3,110,400 bytes; any other length counts as unreadable.
        var expected = format.Width * format.Height * 3 / 2;
        return output.Length == expected ? output
            : throw new GraphicsLayerException("graphics.image.unreadable", "The picture could not be decoded.");
    }

    /// <summary>
    /// True when the family draws Cyrillic: a Cyrillic letter must come out different from a
    /// private-use character, which a font without it draws as the same missing-glyph box.
    /// </summary>
    public async Task<bool> SupportsCyrillicAsync(string family, CancellationToken cancellationToken)
    {
        // Unlike Font, there is no fallback here, so the test never measures a substitute family.
        var font = _fonts.Resolve(family) ?? throw new GraphicsLayerException("graphics.font_missing", "The font is not installed.");
        var letter = await DrawAsync("Ж", font, 48, "#FFFFFF", "#00000000", 96, 96, cancellationToken);
        var missing = await DrawAsync("\uE000", font, 48, "#FFFFFF", "#00000000", 96, 96, cancellationToken);
        // Both drawings use the same size and canvas, so identical bytes mean the letter was drawn
        // as the missing-glyph box.
        return !letter.AsSpan().SequenceEqual(missing);
    }

    private async Task<RasterisedLayer> CrawlAsync(string text, CrawlLayerData crawl, ChannelFormat format,
        CancellationToken cancellationToken)
    {
        // The band height is made even and at least 2, e.g. 7% of 1080 is 75, which becomes 74.
        var band = Math.Max(2, Percent(format.Height, crawl.HeightPercent)) & ~1;
        var fontSize = Math.Min(band, Percent(format.Height, crawl.FontSizePercent));
        // Width estimate: one font size per character plus a frame width, e.g. 100 characters at
        // 40 px on a 1920 frame gives 5920, then capped.
        var canvas = Math.Min(MaximumStripWidth, Math.Max(format.Width, text.Length * fontSize + format.Width));
        var glyphs = await DrawAsync(text, Font(crawl.FontFamily), fontSize, crawl.ForegroundColour, "#00000000", canvas, band,
            cancellationToken, centreVertically: true);
        // The strip ends a frame-width gap after the last drawn pixel, then loops.
        var (_, _, right, _) = Bounds(glyphs, canvas, band);
        // Example: text ending at column 3000 on a 1920 frame gives 3000 + 480 = 3480, kept
        // between 1920 and the canvas width and rounded down to even; empty glyphs give right 0
        // and so one frame width.
        var width = Math.Clamp(right + format.Width / 4, format.Width, canvas) & ~1;
        var strip = new byte[width * band * 4];
        var background = Colour(crawl.BackgroundColour);
        for (var y = 0; y < band; y++)
            for (var x = 0; x < width; x++)
            {
                // The source uses the canvas stride and the target uses the narrower strip stride,
                // so columns past the strip width are dropped.
                var source = (y * canvas + x) * 4;
                var target = (y * width + x) * 4;
                // Text over the band colour, both straight (non-premultiplied) BGRA.
                var alpha = glyphs[source + 3] / 255d;
                for (var channel = 0; channel < 3; channel++)
                    strip[target + channel] = (byte)Math.Round(glyphs[source + channel] * alpha + background[channel] * (1 - alpha));
                // The larger of the two alphas is kept, so a transparent band still shows the text
                // at its own opacity.
                strip[target + 3] = (byte)Math.Max(glyphs[source + 3], background[3]);
            }
        return new RasterisedLayer(strip, width, band, 0, crawl.AtBottom ? format.Height - band : 0);
    }

    private async Task<RasterisedLayer> TextAsync(string text, string? family, int fontSize, string foreground, string background,
        int frameWidth, CancellationToken cancellationToken)
    {
        // Empty text is refused before any FFmpeg process starts.
        if (string.IsNullOrEmpty(text)) throw new GraphicsLayerException("graphics.text.empty", "The layer has no text.");
        fontSize = Math.Max(8, fontSize);
        // E.g. "Hello" at 54 px needs 378, so the canvas stays one frame width, 1920.
        var canvasWidth = Math.Min(MaximumStripWidth, Math.Max(frameWidth, (text.Length + 2) * fontSize));
        // Height is two and a half font sizes, e.g. 54 gives 135, leaving space for the y offset
        // and a box border.
        var canvasHeight = fontSize * 2 + fontSize / 2;
        var pixels = await DrawAsync(text, Font(family), fontSize, foreground, background, canvasWidth, canvasHeight, cancellationToken);
        return Crop(pixels, canvasWidth, canvasHeight);
    }

    private async Task<RasterisedLayer> LogoAsync(string path, int height, int opacityPercent, CancellationToken cancellationToken)
    {
        var opacity = Math.Clamp(opacityPercent, 0, 100) / 100d;
        // scale=-2 keeps the aspect ratio with an even width; colorchannelmixer scales alpha, e.g.
        // opacity 75 becomes aa=0.75; the info log level makes FFmpeg print the stream size that
        // OutputSize parses.
        var (output, diagnostics) = await RunAsync(["-i", path, "-frames:v", "1",
            "-vf", $"scale=-2:{Math.Max(2, height) & ~1},format=bgra,colorchannelmixer=aa={opacity.ToString("0.###", CultureInfo.InvariantCulture)}",
            "-f", "rawvideo", "pipe:1"], cancellationToken, "info");
        // The width comes from the picture's aspect ratio, so it is only known from FFmpeg's log.
        var size = OutputSize().Match(diagnostics);
        if (!size.Success) throw new GraphicsLayerException("graphics.image.unreadable", "The logo could not be decoded.");
        var width = int.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
        var rows = int.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture);
        // The byte count must match the parsed width × height × 4 before the pixels are trusted as
        // BGRA.
        return output.Length == width * rows * 4 ? new RasterisedLayer(output, width, rows, 0, 0)
            : throw new GraphicsLayerException("graphics.image.unreadable", "The logo could not be decoded.");
    }

    /// <summary>Text drawn once onto a transparent canvas; a background colour becomes a box around it.</summary>
    private async Task<byte[]> DrawAsync(string text, string fontFile, int fontSize, string foreground, string background,
        int width, int height, CancellationToken cancellationToken, bool centreVertically = false)
    {
        var textFile = Path.GetTempFileName();
        try
        {
            // The text reaches drawtext through a file, so it is never parsed as filter syntax;
            // expansion=none also keeps % sequences literal.
            await File.WriteAllTextAsync(textFile, text, cancellationToken);
            // A fully transparent background draws no box; otherwise the box border is a quarter
            // of the font size, at least 2.
            var box = Colour(background)[3] == 0 ? "box=0" : $"box=1:boxcolor={FfmpegColour(background)}:boxborderw={Math.Max(2, fontSize / 4)}";
            // Crawls centre the text in the band; other text sits at the same offset from the top
            // as from the left.
            var y = centreVertically ? "(h-text_h)/2" : Math.Max(2, fontSize / 4).ToString(CultureInfo.InvariantCulture);
            var filter = $"drawtext=fontfile='{Escape(fontFile)}':textfile='{Escape(textFile)}':expansion=none:fontsize={fontSize}:" +
                $"fontcolor={FfmpegColour(foreground)}:{box}:x={Math.Max(2, fontSize / 4)}:y={y}";
            // The lavfi colour source with black@0 gives a fully transparent BGRA canvas of the
            // requested size for one frame.
            var (output, _) = await RunAsync(["-f", "lavfi", "-i", $"color=c=black@0:s={width}x{height},format=bgra",
                "-frames:v", "1", "-vf", filter, "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1"], cancellationToken);
            return output.Length == width * height * 4 ? output
                : throw new GraphicsLayerException("graphics.text.failed", "The text could not be drawn.");
        }
        finally { File.Delete(textFile); }
    }

    /// <summary>
    /// Tries the requested family, then DejaVu Sans, then the first listed font file, and throws
    /// only when none exists.
    /// </summary>
    private string Font(string? family) =>
        _fonts.Resolve(family) ?? _fonts.Resolve("DejaVu Sans") ?? _fonts.List().FirstOrDefault()?.FilePath
        ?? throw new GraphicsLayerException("graphics.font_missing", "No font is installed for graphics.");

    private static RasterisedLayer Crop(byte[] pixels, int width, int height)
    {
        var (left, top, right, bottom) = Bounds(pixels, width, height);
        // A canvas with no alpha leaves Bounds at its starting values, so right ≤ left.
        if (right <= left || bottom <= top) throw new GraphicsLayerException("graphics.too_small", "Nothing was drawn.");
        var cropWidth = right - left;
        var cropHeight = bottom - top;
        var cropped = new byte[cropWidth * cropHeight * 4];
        for (var y = 0; y < cropHeight; y++)
            Array.Copy(pixels, ((top + y) * width + left) * 4, cropped, y * cropWidth * 4, cropWidth * 4);
        return new RasterisedLayer(cropped, cropWidth, cropHeight, 0, 0);
    }

    /// <summary>The smallest rectangle holding every pixel with any alpha; right and bottom are exclusive.</summary>
    private static (int Left, int Top, int Right, int Bottom) Bounds(byte[] pixels, int width, int height)
    {
        // Starts inverted, so any pixel with alpha moves all four edges.
        int left = width, top = height, right = 0, bottom = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (pixels[(y * width + x) * 4 + 3] != 0)
                {
                    left = Math.Min(left, x); right = Math.Max(right, x + 1);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y + 1);
                }
        return (left, top, right, bottom);
    }

    /// <summary>Anchor and margins give the top-left corner on the frame.</summary>
    private static RasterisedLayer Place(RasterisedLayer raster, SecondaryAnchor anchor, int marginX, int marginY,
        ChannelFormat format) => raster with
    {
        X = anchor switch
        {
            SecondaryAnchor.TopLeft or SecondaryAnchor.BottomLeft => marginX,
            SecondaryAnchor.TopRight or SecondaryAnchor.BottomRight => format.Width - raster.Width - marginX,
            _ => (format.Width - raster.Width) / 2
        },
        Y = anchor is SecondaryAnchor.TopLeft or SecondaryAnchor.TopRight or SecondaryAnchor.TopCenter
            ? marginY
            : format.Height - raster.Height - marginY
    };

    /// <summary>
    /// The percentage is clamped to 1–100 with integer division and a result of at least 2, e.g. 0%
    /// of 1080 is treated as 1%, giving 10.
    /// </summary>
    private static int Percent(int total, int percent) => Math.Max(2, total * Math.Clamp(percent, 1, 100) / 100);

    /// <summary>"#RRGGBB" or "#AARRGGBB" as straight B, G, R, A bytes.</summary>
    private static byte[] Colour(string value)
    {
        // A null value becomes empty, fails the length check and throws.
        var hex = (value ?? string.Empty).TrimStart('#');
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var packed))
            throw new GraphicsLayerException("graphics.colour.invalid", "A colour must be #RRGGBB or #AARRGGBB.");
        // The eight-digit form carries alpha in its top byte; the six-digit form is opaque.
        var alpha = hex.Length == 8 ? (byte)(packed >> 24) : (byte)255;
        // Byte order matches the BGRA pixel layout, so CrawlAsync can mix colours channel by
        // channel.
        return [(byte)packed, (byte)(packed >> 8), (byte)(packed >> 16), alpha];
    }

    private static string FfmpegColour(string value)
    {
        var colour = Colour(value);
        // Gives 0xRRGGBB@alpha, with alpha as a fraction, e.g. alpha 255 becomes @1.
        return string.Create(CultureInfo.InvariantCulture,
            $"0x{colour[2]:X2}{colour[1]:X2}{colour[0]:X2}@{colour[3] / 255d:0.###}");
    }

    /// <summary>Quotes a path for a filter option value.</summary>
    private static string Escape(string path) => path.Replace("\\", "/").Replace(":", "\\:").Replace("'", "'\\''");

    private async Task<(byte[] Output, string Diagnostics)> RunAsync(string[] arguments, CancellationToken cancellationToken,
        string logLevel = "error")
    {
        var start = new ProcessStartInfo(_ffmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        // ArgumentList passes each argument separately, so paths and filters need no shell
        // quoting.
        foreach (var argument in new[] { "-nostdin", "-hide_banner", "-loglevel", logLevel }.Concat(arguments))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new GraphicsLayerException("graphics.failed", "FFmpeg could not start.");
        using var output = new MemoryStream();
        // Both streams are drained while the process runs, so FFmpeg never stalls on a full pipe
        // before WaitForExitAsync returns.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
        var diagnostics = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
            await copy;
            var text = await diagnostics;
            // On a non-zero exit, the error log becomes a one-line exception message.
            if (process.ExitCode != 0)
                throw new GraphicsLayerException("graphics.failed", text.ReplaceLineEndings(" ").Trim());
            return (output.ToArray(), text);
        }
        catch (OperationCanceledException)
        {
            // Cancellation kills the whole process tree and ignores a process that has already
            // exited, then rethrows.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
    }

    /// <summary>
    /// Takes the first "W×H" pair on the line describing FFmpeg's BGRA rawvideo output stream, e.g.
    /// ", 640x360" gives 640 and 360.
    /// </summary>
    [GeneratedRegex(@"Video: rawvideo \(BGRA[^\n]*?, (\d+)x(\d+)")]
    private static partial Regex OutputSize();
}
