// Stand-in for the hub (a server that commands machines; not rebuilt): a plain gRPC server on loopback
// that takes a client's hello (refusing a wrong secret with Unauthenticated), prints the module list of
// its heartbeats and its acks, and sends the commands it is given to every connected client.
using System.Collections.Concurrent;
using System.Net;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LantaNix.Hub.Stub;

public sealed class StubHub(string secret, TextWriter output) : LantaNixHub.LantaNixHubBase
{
    private sealed record Client(string Name, IServerStreamWriter<HubMessage> Stream, SemaphoreSlim WriteLock);

    private readonly ConcurrentDictionary<Client, byte> _clients = new();

    public int ClientCount => _clients.Count;

    /// <summary>Starts the hub on 127.0.0.1 (port 0 takes a free one); the app's Urls hold the address.</summary>
    public static async Task<WebApplication> StartAsync(StubHub hub, int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(hub);
        var app = builder.Build();
        app.MapGrpcService<StubHub>();
        await app.StartAsync();
        return app;
    }

    public override async Task Connect(IAsyncStreamReader<ClientMessage> requestStream, IServerStreamWriter<HubMessage> responseStream, ServerCallContext context)
    {
        var ct = context.CancellationToken;
        if (!await requestStream.MoveNext(ct) || requestStream.Current.Hello is not { } hello)
            throw new RpcException(new Status(StatusCode.InvalidArgument, "hello expected first"));
        var name = $"{hello.InstanceId}@{hello.Hostname}";
        if (secret.Length > 0 && hello.Secret != secret)
        {
            Print($"refused {name}: wrong secret");
            throw new RpcException(new Status(StatusCode.Unauthenticated, "wrong secret"));
        }

        Print($"hello from {name}: {hello.AppName} {hello.Version}");
        await responseStream.WriteAsync(new HubMessage { Config = new HubConfig() }, ct);
        var client = new Client(name, responseStream, new SemaphoreSlim(1, 1));
        _clients[client] = 0;
        var lastModules = "";
        try
        {
            while (await requestStream.MoveNext(ct))
            {
                var message = requestStream.Current;
                if (message.Heartbeat is { } beat)
                {
                    // Heartbeats come each second: the module list is printed when it changes.
                    var modules = string.Join(Environment.NewLine, beat.Modules.Select(m => $"  {m.Id}  {m.Name}  [{m.Type}]  {m.Status}"));
                    if (modules == lastModules) continue;
                    lastModules = modules;
                    Print($"heartbeat from {name} ({beat.Status}), {beat.Modules.Count} module(s):" + (modules.Length > 0 ? Environment.NewLine + modules : ""));
                }
                else if (message.Ack is { } ack)
                {
                    Print($"ack from {name}: {ack.Received}");
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            _clients.TryRemove(client, out _);
            Print($"{name} disconnected");
        }
    }

    /// <summary>Sends one command to every connected client and returns how many it reached.</summary>
    public async Task<int> SendAsync(string command, string argument)
    {
        var sent = 0;
        foreach (var client in _clients.Keys)
        {
            await client.WriteLock.WaitAsync();
            try
            {
                await client.Stream.WriteAsync(new HubMessage { Command = new HubCommand { Command = command, Argument = argument } });
                sent++;
            }
            catch (Exception ex)
            {
                Print($"send to {client.Name} failed: {ex.Message}");
            }
            finally
            {
                client.WriteLock.Release();
            }
        }
        Print($"sent {command} {argument} to {sent} client(s)");
        return sent;
    }

    private void Print(string line)
    {
        lock (output) output.WriteLine(line);
    }
}
