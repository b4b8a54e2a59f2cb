using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Example;
using Finkit.ManicTime.Plugins.Timelines;

namespace Tests;

[Collection("server")]
public class GoogleCalendarTests(ServerFixture fixture) : IDisposable
{
    private const string Type = "ManicTime/GoogleCalendar";
    private readonly string _dataDir = Hosting.TempDir();
    private PluginHost? _host;

    private PluginHost Host => _host ??= Hosting.Host("ClientPlugins.Timelines.GoogleCalendar", _dataDir);

    public void Dispose() => _host?.Dispose();

    /// <summary>A timeline whose key a finished sign-in left a token for.</summary>
    private Timeline SignedIn(params string[] calendars)
    {
        var timeline = Host.Timeline(Type, ("CalendarsToShow", calendars));
        fixture.Server.WriteGoogleToken(Path.Combine(_dataDir, "ClientPlugins.Timelines.GoogleCalendar"), timeline.TimelineKey);
        return timeline;
    }

    [Fact]
    public void RegistersTimelineLoaderFetcherAndWizard()
    {
        Assert.IsType<GoogleCalendarTimeline>(Host.TimelineTypes.Create(Type, Type));
        Assert.IsType<GoogleCalendarDayViewLoader>(Host.SourceTypes.DayViewLoaders[Type]);
        Assert.IsType<GoogleCalendarActivityFetcher>(Host.SourceTypes.ActivityFetchers[Type]);
        Assert.True(Host.SourceTypes.SourceTypes.ContainsKey(Type));
        Assert.True(Host.SourceTypes.AddTimelineViewModelFactories.ContainsKey(Type));
    }

    [Fact]
    public void DayViewShowsTheDayOfTheChosenCalendarGroupedByItsTitle()
    {
        var output = Host.Day(SignedIn("personal"), "2026-12-14");

        Assert.Contains(Hosting.Line("2026-12-14T07:00:00Z", "2026-12-14T08:00:00Z", "Personal", "Gym at Club"), output);
        Assert.Contains(Hosting.Line("2026-12-14T22:00:00Z", "2026-12-15T00:00:00Z", "Personal", "Night shift"), output);
        Assert.DoesNotContain("Training", output);
        Assert.Contains("activities: 2", output);
    }

    [Fact]
    public void SearchCoversEveryDayOfTheRange()
    {
        var output = Host.Search(SignedIn("personal", "club"), "2026-12-14", "2026-12-15");

        Assert.Contains(Hosting.Line("2026-12-15T00:00:00Z", "2026-12-16T00:00:00Z", "Personal", "Birthday"), output);
        Assert.Contains(Hosting.Line("2026-12-15T00:00:00Z", "2026-12-15T06:00:00Z", "Personal", "Night shift"), output);
        Assert.Contains(Hosting.Line("2026-12-14T18:00:00Z", "2026-12-14T19:30:00Z", "Club", "Training"), output);
        Assert.Contains("activities: 5", output);
    }

    [Fact]
    public void TokenTheServerNoLongerAcceptsIsReportedAsError()
    {
        var timeline = SignedIn("personal");
        var token = (string)fixture.Server.Data["google"]!["accessToken"]!;
        fixture.Server.Data["google"]!["accessToken"] = "rotated";
        try
        {
            Assert.StartsWith("error: Google Calendar answered 401", Host.Day(timeline, "2026-12-14"));
        }
        finally
        {
            fixture.Server.Data["google"]!["accessToken"] = token;
        }
    }
}
