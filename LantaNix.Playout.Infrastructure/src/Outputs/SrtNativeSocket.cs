/*
 * Wraps one socket of the native SRT library behind blocking methods that throw IOException
 * carrying the library's last error text. EnsureLoaded must run before anything else: it loads the
 * library once per process from one verified path, routes every "srt" import to it and starts the
 * library. Create then makes sockets whose only per-instance state is the native handle. Dispose
 * swaps that handle for the invalid value atomically, so a socket closed from another thread makes
 * later calls throw ObjectDisposedException, while State reads 0.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace LantaNix.Playout.Infrastructure.Outputs;

/// <summary>
/// One socket of the native SRT library that SrtNativeRuntime verified (srt.dll of the pinned
/// win-x64 runtime). The library is loaded from that verified path only; calls block, so callers
/// run them off the async path and close the socket to abandon a blocked call.
/// </summary>
internal sealed class SrtNativeSocket : IDisposable
{
    /// <summary>SRTS_CONNECTED in the library's socket status enumeration.</summary>
    internal const int ConnectedState = 5;
    /// <summary>
    /// The library's invalid-socket return, also stored in _handle once the instance is closed.
    /// </summary>
    private const int Invalid = -1;
    /// <summary>
    /// Serialises loading so two first callers cannot both load the library and install the import
    /// resolver.
    /// </summary>
    private static readonly object LoadGate = new();
    /// <summary>
    /// Process-wide, and set only after srt_startup succeeds, so a non-null value names a library
    /// that is loaded and started.
    /// </summary>
    private static string? _loadedPath;
    /// <summary>
    /// Read with Volatile and cleared with Interlocked.Exchange, because Dispose may run from a
    /// cancellation callback while another thread is inside a native call on this handle.
    /// </summary>
    private int _handle;

    private SrtNativeSocket(int handle) => _handle = handle;

    /// <summary>Binds the "srt" imports to the verified library; a second, different path is refused.</summary>
    internal static void EnsureLoaded(string verifiedLibraryPath)
    {
        lock (LoadGate)
        {
            if (_loadedPath is not null)
            {
                // Paths compare case-insensitively, so the same file named in other casing counts
                // as already loaded.
                if (!string.Equals(_loadedPath, verifiedLibraryPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A different native SRT runtime is already loaded.");
                return;
            }
            // NativeLibrary.Load throws if the file cannot be loaded, leaving _loadedPath unset.
            var library = NativeLibrary.Load(verifiedLibraryPath);
            // The resolver must be in place before srt_startup below, because that call is itself
            // an "srt" import; returning IntPtr.Zero for any other name leaves it to the default
            // lookup.
            NativeLibrary.SetDllImportResolver(typeof(SrtNativeSocket).Assembly,
                (name, _, _) => name == "srt" ? library : IntPtr.Zero);
            if (srt_startup() < 0) throw Failure("startup");
            _loadedPath = verifiedLibraryPath;
        }
    }

    internal static SrtNativeSocket Create()
    {
        var handle = srt_create_socket();
        // srt_create_socket returns -1 when it fails, which becomes an IOException carrying the
        // library's error text.
        return handle == Invalid ? throw Failure("socket creation") : new SrtNativeSocket(handle);
    }

    /// <summary>
    /// Unlike the other members, reading a closed socket's state returns 0 instead of throwing, so
    /// a monitor polling it sees a value other than ConnectedState.
    /// </summary>
    internal int State => Volatile.Read(ref _handle) is var handle and not Invalid ? srt_getsockstate(handle) : 0;

    internal void Set(int option, byte[] value)
    {
        // The option value is passed as raw bytes with the array's full length; a negative return
        // is the library's error result.
        if (srt_setsockflag(Handle, option, value, value.Length) < 0) throw Failure("option " + option);
    }

    internal void Connect(IPEndPoint remote)
    {
        var address = SocketAddress(remote);
        if (srt_connect(Handle, address, address.Length) < 0) throw Failure("connect");
    }

    internal void Rendezvous(IPEndPoint local, IPEndPoint remote)
    {
        var localAddress = SocketAddress(local);
        var remoteAddress = SocketAddress(remote);
        // srt_rendezvous binds the local address and connects to the remote in one blocking call.
        if (srt_rendezvous(Handle, localAddress, localAddress.Length, remoteAddress, remoteAddress.Length) < 0)
            throw Failure("rendezvous");
    }

    internal void Bind(IPEndPoint local)
    {
        var address = SocketAddress(local);
        if (srt_bind(Handle, address, address.Length) < 0) throw Failure("bind");
    }

    /// <summary>Listens for one peer and returns its socket; this listening socket stays the caller's.</summary>
    internal SrtNativeSocket AcceptOne()
    {
        // Backlog 1 because this socket accepts only one peer.
        if (srt_listen(Handle, 1) < 0) throw Failure("listen");
        // 128 bytes fits any socket address the library reports; the address and its returned
        // length are not read afterwards.
        var peer = new byte[128];
        var length = peer.Length;
        // Blocks until a peer connects or this listening socket is closed from another thread.
        var accepted = srt_accept(Handle, peer, ref length);
        return accepted == Invalid ? throw Failure("accept") : new SrtNativeSocket(accepted);
    }

    internal void Send(byte[] buffer, int length)
    {
        // IntPtr.Zero passes no message control block, so the library's defaults apply to this
        // message.
        if (srt_sendmsg2(Handle, buffer, length, IntPtr.Zero) < 0) throw Failure("send");
    }

    internal int Receive(byte[] buffer)
    {
        var received = srt_recvmsg(Handle, buffer, buffer.Length);
        return received < 0 ? throw Failure("receive") : received;
    }

    /// <summary>Packets still in the send buffer, waiting for the peer's acknowledgement.</summary>
    internal int PendingPackets()
    {
        var blocks = UIntPtr.Zero;
        var bytes = UIntPtr.Zero;
        // Only the block count is returned; the byte count the library also fills in is dropped.
        return srt_getsndbuffer(Handle, ref blocks, ref bytes) < 0 ? throw Failure("send buffer") : (int)blocks;
    }

    public void Dispose()
    {
        // Exchange makes the close happen once even if Dispose runs twice or on two threads at the
        // same time.
        var handle = Interlocked.Exchange(ref _handle, Invalid);
        if (handle != Invalid) srt_close(handle);
    }

    /// <summary>
    /// Every native call reads the handle through here, so a closed socket throws
    /// ObjectDisposedException instead of passing -1 to the library.
    /// </summary>
    private int Handle => Volatile.Read(ref _handle) is var handle and not Invalid
        ? handle
        : throw new ObjectDisposedException(nameof(SrtNativeSocket));

    /// <summary>sockaddr_in or sockaddr_in6 in the platform's layout (family 2, or 23 on Windows for IPv6).</summary>
    private static byte[] SocketAddress(IPEndPoint endpoint)
    {
        var v6 = endpoint.AddressFamily == AddressFamily.InterNetworkV6;
        // 16 bytes for sockaddr_in, 28 for sockaddr_in6.
        var address = new byte[v6 ? 28 : 16];
        var family = (ushort)(v6 ? (OperatingSystem.IsWindows() ? 23 : 10) : 2);
        // The family is written in host byte order, as the structure expects.
        BitConverter.TryWriteBytes(address.AsSpan(0, 2), family);
        // The port goes in network byte order: 9000 (0x2328) becomes bytes 0x23, 0x28.
        address[2] = (byte)(endpoint.Port >> 8);
        address[3] = (byte)endpoint.Port;
        // Address bytes start at offset 4 in sockaddr_in, and at 8 in sockaddr_in6 after the four
        // bytes of flow information, which stay zero.
        endpoint.Address.GetAddressBytes().CopyTo(address, v6 ? 8 : 4);
        // The IPv6 scope id fills the last four bytes, from offset 24.
        if (v6) BitConverter.TryWriteBytes(address.AsSpan(24, 4), (uint)endpoint.Address.ScopeId);
        return address;
    }

    /// <summary>
    /// Reads the library's last error text, so it has to be built right after the failing call, on
    /// the same thread.
    /// </summary>
    private static IOException Failure(string operation) =>
        new($"SRT {operation} failed: {Marshal.PtrToStringUTF8(srt_getlasterror_str()) ?? "unknown error"}");

    [DllImport("srt")] private static extern int srt_startup();
    [DllImport("srt")] private static extern int srt_create_socket();
    [DllImport("srt")] private static extern int srt_setsockflag(int socket, int option, byte[] value, int length);
    [DllImport("srt")] private static extern int srt_connect(int socket, byte[] address, int length);
    [DllImport("srt")] private static extern int srt_rendezvous(int socket, byte[] local, int localLength, byte[] remote, int remoteLength);
    [DllImport("srt")] private static extern int srt_bind(int socket, byte[] address, int length);
    [DllImport("srt")] private static extern int srt_listen(int socket, int backlog);
    [DllImport("srt")] private static extern int srt_accept(int socket, byte[] address, ref int length);
    [DllImport("srt")] private static extern int srt_sendmsg2(int socket, byte[] buffer, int length, IntPtr control);
    [DllImport("srt")] private static extern int srt_recvmsg(int socket, byte[] buffer, int length);
    [DllImport("srt")] private static extern int srt_getsndbuffer(int socket, ref UIntPtr blocks, ref UIntPtr bytes);
    [DllImport("srt")] private static extern int srt_getsockstate(int socket);
    [DllImport("srt")] private static extern int srt_close(int socket);
    [DllImport("srt")] private static extern IntPtr srt_getlasterror_str();
}

/// <summary>A native SRT socket whose close could not be confirmed.</summary>
internal sealed class SrtNativeReleaseException(string message) : IOException(message);
