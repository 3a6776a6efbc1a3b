// Stand-in for the vendor's proxy server: starts ProxyServer on 127.0.0.1.
// Usage: dotnet run --project stubs/KeynotesProxy -- --port 5099 --version 1.1.0
using KeynotesProxy;

var port = 5099;
var version = "1.0.0";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--version") version = args[i + 1];
}

using var server = new ProxyServer(port, version);
Console.WriteLine($"Keynotes proxy stand-in listening on {server.Url} (newest version {version}); Ctrl+C stops it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
