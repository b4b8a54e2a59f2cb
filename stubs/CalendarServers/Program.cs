// Stand-in for the calendar servers: serves a data file on 127.0.0.1 until stopped.
// Usage: CalendarServers <data.json> <port> [--google-sign-in <data store folder> <timeline key>]
using CalendarServers;

using var server = new CalendarServer(args[0], int.Parse(args[1]));
if (args.Length == 5 && args[2] == "--google-sign-in")
{
    server.WriteGoogleToken(args[3], args[4]);
    Console.WriteLine($"google sign-in token written for {args[4]} in {args[3]}");
}
server.Start();
Console.WriteLine($"GRAPH_BASE_URL={server.GraphBaseUrl}");
Console.WriteLine($"EWS_URL={server.EwsUrl}");
Console.WriteLine($"GOOGLE_CALENDAR_BASE_URL={server.GoogleBaseUrl}");
await Task.Delay(Timeout.Infinite);
