using System.Net;
using System.Net.Sockets;
using CalendarServers;
using Example;
using Finkit.ManicTime.Plugins.Timelines;

namespace Tests;

/// <summary>Helpers: a host that loads only the named plug-ins, in its own data folder.</summary>
public static class Hosting
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static PluginHost Host(string assemblyName, string? dataDir = null) =>
        new(dataDir ?? TempDir(), TextWriter.Null, name => name.Name == assemblyName);

    public static string Day(this PluginHost host, Timeline timeline, string day)
    {
        var output = new StringWriter();
        host.Day(timeline, DateOnly.Parse(day), output);
        return output.ToString();
    }

    public static string Search(this PluginHost host, Timeline timeline, string from, string to)
    {
        var output = new StringWriter();
        host.Search(timeline, DateOnly.Parse(from), DateOnly.Parse(to), "", output);
        return output.ToString();
    }

    /// <summary>A timeline made by the registered factory, with the given properties.</summary>
    public static Timeline Timeline(this PluginHost host, string type, params (string Name, object Value)[] properties)
    {
        var timeline = host.TimelineTypes.Create(type, type);
        foreach (var (name, value) in properties)
            timeline.Properties[name] = value;
        return timeline;
    }

    /// <summary>The line the example prints for an activity, from times given with their offset.</summary>
    public static string Line(string start, string end, string group, string name = "") =>
        $"{DateTimeOffset.Parse(start).LocalDateTime:yyyy-MM-dd HH:mm} - {DateTimeOffset.Parse(end).LocalDateTime:yyyy-MM-dd HH:mm} | {group} | {name}";
}

/// <summary>The calendar server stand-in on a free port, with the plug-ins' clients pointed at it.</summary>
public sealed class ServerFixture : IDisposable
{
    public CalendarServer Server { get; }

    public ServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new CalendarServer(Path.Combine(AppContext.BaseDirectory, "data", "calendars.json"), port);
        Server.Start();
        Environment.SetEnvironmentVariable("GRAPH_BASE_URL", Server.GraphBaseUrl);
        Environment.SetEnvironmentVariable("EWS_URL", Server.EwsUrl);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL", Server.GoogleBaseUrl);
    }

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
