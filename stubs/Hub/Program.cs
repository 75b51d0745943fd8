// Stand-in for the hub (a server that commands machines; not rebuilt): serves the hub's gRPC service on
// 127.0.0.1 and sends commands to the connected desktops.
//   dotnet run --project stubs/Hub -- [--port 8051] [--secret S] [COMMAND [ARGUMENT]]
// A command on the command line is sent once the first client has connected; each line typed on stdin
// ("StartModule <module id>", "StopAll", ...) is sent too. The first word is the command, the rest its argument.
using LantaNix.Hub.Stub;
using Microsoft.Extensions.Hosting;

var port = 8051; // the port of HubSettings' default address, http://127.0.0.1:8051
var secret = "";
var rest = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--secret" && i + 1 < args.Length) secret = args[++i];
    else rest.Add(args[i]);
}

var hub = new StubHub(secret, Console.Out);
await using var app = await StubHub.StartAsync(hub, port);
Console.WriteLine($"hub stand-in listening on {app.Urls.First()}" + (secret.Length > 0 ? " (secret required)" : ""));

_ = Task.Run(async () =>
{
    if (rest.Count > 0)
    {
        while (hub.ClientCount == 0) await Task.Delay(200);
        await hub.SendAsync(rest[0], string.Join(' ', rest.Skip(1)));
    }
    while (Console.In.ReadLine() is { } line)
    {
        var parts = line.Trim().Split(' ', 2);
        if (parts[0].Length > 0) await hub.SendAsync(parts[0], parts.Length > 1 ? parts[1] : "");
    }
});
// Serves until Ctrl+C, whether or not stdin is open.
await app.WaitForShutdownAsync();
