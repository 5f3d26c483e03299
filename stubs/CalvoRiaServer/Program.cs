// Runs the stand-in CalvoRia service: dotnet run --project stubs/CalvoRiaServer -- <port> <key>[,<key>...]
// Each line on standard input is published ("TICKER gex dex convexity oneGex oneDex oneConvexity"),
// or "drop" closes every WebSocket connection; the end of input stops it.

using System;
using CalvoRia.Server;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: CalvoRiaServer <port> <key>[,<key>...]");
    return 2;
}

using var server = new CalvoRiaServer(port, args[1].Split(',', StringSplitOptions.RemoveEmptyEntries));
server.Start();
Console.Error.WriteLine($"[server] listening on http://127.0.0.1:{port}/negotiate, prefix {server.Prefix}");

string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    try
    {
        if (line == "drop") server.Drop();
        else server.Publish(line);
    }
    catch (Exception ex) { Console.Error.WriteLine("[server] " + ex.Message); }
}
return 0;
