/*
 * Keeps one on-disk 24-bit BMP preview of the newest submitted program frame. TrySubmit copies a
 * validated YUV420p frame into a one-slot channel, and a loop started by the constructor converts
 * each frame it reads, writes it to a temporary file and moves that over the destination. Each
 * write attempt, successful or failed with an I/O, access or invalid-operation error, replaces the
 * snapshot that GetSnapshot returns. Disposal rejects new frames, completes the channel and waits
 * for the loop, cancelling it only if it runs past three seconds.
 */
using System.Buffers.Binary;
using System.Threading.Channels;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Converts submitted program frames to one diagnostic bitmap file.</summary>
public sealed class ProgramPreviewWriter : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on preview width in pixels; the height is scaled from it to keep the source
    /// aspect ratio.
    /// </summary>
    private const int MaximumPreviewWidth = 480;

    private readonly object _disposeGate = new();
    private readonly object _snapshotLock = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _destinationPath;
    private readonly Channel<PreviewFrame> _frames;
    private readonly Task _worker;
    private Task? _disposal;
    private ProgramPreviewSnapshot _snapshot;
    /// <summary>
    /// Set to 1 on disposal so TrySubmit rejects further frames.
    /// </summary>
    private int _disposed;

    /// <summary>Creates the latest-frame diagnostic writer.</summary>
    public ProgramPreviewWriter(string destinationPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        _destinationPath = Path.GetFullPath(destinationPath);
        _snapshot = new ProgramPreviewSnapshot(_destinationPath, null, null, null);
        // Capacity one with DropOldest means submitting never waits and only the newest unread
        // frame survives; a frame the loop has already taken is still written.
        _frames = Channel.CreateBounded<PreviewFrame>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
        _worker = RunAsync(_lifetime.Token);
    }

    /// <summary>Submits one TV-range YUV420p frame; an older pending frame is dropped.</summary>
    public bool TrySubmit(ReadOnlyMemory<byte> yuv420p, int width, int height, long planFrame)
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        // Overflow of width*height*3 throws OverflowException to the caller; e.g. 1920x1080
        // expects 3110400 bytes.
        var expected = checked(width * height * 3) / 2;
        if (width < 16 || height < 16 || yuv420p.Length != expected || planFrame < 0) return false;
        // ToArray copies the data so the caller may reuse its buffer once this returns.
        return _frames.Writer.TryWrite(new PreviewFrame(yuv420p.ToArray(), width, height, planFrame));
    }

    /// <summary>Returns the latest diagnostic write outcome.</summary>
    public ProgramPreviewSnapshot GetSnapshot()
    {
        // Snapshots are immutable records, so handing out the reference under the lock is enough.
        lock (_snapshotLock) return _snapshot;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        await foreach (var frame in _frames.Reader.ReadAllAsync(cancellationToken))
        {
            try
            {
                var bitmap = ConvertToBitmap(frame);
                // Recreated before every write so a removed directory does not stop later
                // previews.
                Directory.CreateDirectory(Path.GetDirectoryName(_destinationPath)!);
                // The destination is only replaced after the full bitmap has been written to this
                // sibling file.
                var temporaryPath = _destinationPath + ".tmp";
                // Not tied to the lifetime token, so a started write runs to completion.
                await File.WriteAllBytesAsync(temporaryPath, bitmap, CancellationToken.None);
                File.Move(temporaryPath, _destinationPath, overwrite: true);
                lock (_snapshotLock)
                    _snapshot = new ProgramPreviewSnapshot(_destinationPath, DateTimeOffset.UtcNow,
                        frame.PlanFrame, null);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // The failure is recorded with an error code and the loop moves on; CapturedAt
                // here marks the attempt, not a successful capture.
                lock (_snapshotLock)
                    _snapshot = new ProgramPreviewSnapshot(_destinationPath, DateTimeOffset.UtcNow,
                        frame.PlanFrame, AtomicFileOperationException.ErrorCodeName);
            }
        }
    }

    private sealed record PreviewFrame(byte[] Yuv420p, int Width, int Height, long PlanFrame);

    /// <summary>Converts one TV-range YUV420p frame to a downscaled 24-bit BMP.</summary>
    internal static byte[] ConvertToBitmap(
        ReadOnlySpan<byte> yuv420p, int sourceWidth, int sourceHeight)
    {
        // Both dimensions must be even so every 2x2 luma block maps to one chroma sample.
        if (sourceWidth < 16 || sourceHeight < 16 || (sourceWidth & 1) != 0 ||
            (sourceHeight & 1) != 0) throw new ArgumentOutOfRangeException(nameof(sourceWidth));
        var expected = checked(sourceWidth * sourceHeight * 3) / 2;
        if (yuv420p.Length != expected)
            throw new ArgumentException("A complete YUV420p frame is required.", nameof(yuv420p));

        // For 1920x1080: width 480, height round(1080*480/1920)=270, already even; height stays at
        // least 2.
        var width = Math.Min(MaximumPreviewWidth, sourceWidth);
        width -= width & 1;
        var height = Math.Max(2, (int)Math.Round(sourceHeight * (double)width / sourceWidth));
        height -= height & 1;
        // BMP rows are padded to a multiple of four bytes; 480*3=1440 needs none, while width 482
        // gives 1446 padded to 1448.
        var rowBytes = checked(width * 3 + 3) & ~3;
        var pixelBytes = checked(rowBytes * height);
        // The 54 bytes are a 14-byte file header plus a 40-byte info header; unwritten fields such
        // as compression stay zero.
        var bitmap = new byte[checked(54 + pixelBytes)];
        bitmap[0] = 0x42; bitmap[1] = 0x4D;
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(2, 4), bitmap.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(10, 4), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(14, 4), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(18, 4), width);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(22, 4), height);
        BinaryPrimitives.WriteInt16LittleEndian(bitmap.AsSpan(26, 2), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bitmap.AsSpan(28, 2), 24);
        BinaryPrimitives.WriteInt32LittleEndian(bitmap.AsSpan(34, 4), pixelBytes);

        var ySize = checked(sourceWidth * sourceHeight);
        var uvWidth = sourceWidth / 2;
        var uOffset = ySize;
        // Planes are consecutive: Y of width*height bytes, then U and V of a quarter of that each.
        var vOffset = checked(ySize + ySize / 4);
        for (var row = 0; row < height; row++)
        {
            // Nearest-neighbour sampling by integer scaling, e.g. destination row 135 of 270 from
            // a 1080-row source reads row 540.
            var sourceRow = row * sourceHeight / height;
            // Rows are written bottom-up because a positive height in the header marks a bottom-up
            // BMP.
            var destinationRow = checked(54 + (height - 1 - row) * rowBytes);
            for (var column = 0; column < width; column++)
            {
                var sourceColumn = column * sourceWidth / width;
                var luma = yuv420p[sourceRow * sourceWidth + sourceColumn];
                var uvIndex = (sourceRow / 2) * uvWidth + (sourceColumn / 2);
                var u = yuv420p[uOffset + uvIndex];
                var v = yuv420p[vOffset + uvIndex];
                // Integer TV-range YUV to RGB with coefficients scaled by 256; luma below 16
                // becomes black and +128 rounds before the shift. E.g. Y=235, U=V=128 gives c=219
                // and (298*219+128)>>8=255 in every channel.
                var c = Math.Max(0, luma - 16);
                var d = u - 128;
                var e = v - 128;
                var red = Clamp((298 * c + 409 * e + 128) >> 8);
                var green = Clamp((298 * c - 100 * d - 208 * e + 128) >> 8);
                var blue = Clamp((298 * c + 516 * d + 128) >> 8);
                var pixel = destinationRow + column * 3;
                // BMP stores each pixel as blue, green, red.
                bitmap[pixel] = (byte)blue; bitmap[pixel + 1] = (byte)green; bitmap[pixel + 2] = (byte)red;
            }
        }
        return bitmap;
    }

    private static byte[] ConvertToBitmap(PreviewFrame frame) =>
        ConvertToBitmap(frame.Yuv420p, frame.Width, frame.Height);

    private static int Clamp(int value) => Math.Clamp(value, 0, 255);

    /// <inheritdoc />
    public ValueTask DisposeAsync()
    {
        return AsyncResourceRelease.OnceAsync(_disposeGate, ref _disposal, DisposeResourcesAsync);
    }

    private async Task DisposeResourcesAsync()
    {
        // Set before the channel is completed so TrySubmit stops accepting frames first.
        Volatile.Write(ref _disposed, 1);
        _frames.Writer.TryComplete();
        var cancel = false;
        await AsyncResourceRelease.RunAsync([
            async () =>
            {
                // A loop that finishes within three seconds, even with a fault, is left alone;
                // cancellation is requested only when the wait times out with the loop still
                // running.
                try { await _worker.WaitAsync(TimeSpan.FromSeconds(3)); }
                catch (TimeoutException) when (!_worker.IsCompleted) { cancel = true; }
                catch when (_worker.IsCompleted) { }
            },
            () => cancel ? OwnedProcessShutdown.DrainAsync(_lifetime.CancelAsync()) : ValueTask.CompletedTask,
            () => OwnedProcessShutdown.DrainAsync(_worker),
            () => { _lifetime.Dispose(); return ValueTask.CompletedTask; }
        ]);
    }
}
