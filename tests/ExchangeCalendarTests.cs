using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

[Collection("server")]
public class ExchangeCalendarTests : IDisposable
{
    private const string Type = "ManicTime/ExchangeCalendar";
    private readonly PluginHost _host = Hosting.Host("ClientPlugins.Timelines.ExchangeCalendar");

    public void Dispose() => _host.Dispose();

    private Timeline Office365(string token = "graph-token", params string[] calendars)
    {
        var properties = new List<(string, object)> { ("AccessToken", token), ("ValidUntilUtc", "2099-01-01T00:00:00Z"), ("SerializedTokenCache", Array.Empty<int>()) };
        if (calendars.Length > 0)
            properties.Add(("SelectedCalendars", calendars));
        return _host.Timeline(Type, properties.ToArray());
    }

    private Timeline Ews(string password) =>
        _host.Timeline(Type, ("AccountAddress", "me@example.org"), ("Password", Convert.ToBase64String(Encoding.UTF8.GetBytes(password))));

    [Fact]
    public void RegistersTimelineLoaderFetcherAndWizard()
    {
        Assert.IsType<ExchangeCalendarTimeline>(_host.TimelineTypes.Create(Type, Type));
        Assert.IsType<SingleGroupActivity>(_host.TimelineTypes.Create<Activity>(Office365()));
        Assert.IsType<ExchangeCalendarDayViewLoader>(_host.SourceTypes.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(_host.SourceTypes.ActivityFetchers[Type]);
        Assert.True(_host.SourceTypes.SourceTypes.ContainsKey(Type));
        Assert.True(_host.SourceTypes.AddTimelineViewModelFactories.ContainsKey(Type));
    }

    [Fact]
    public void Office365DayViewShowsTheDayOfTheSelectedCalendar()
    {
        var output = _host.Day(Office365("graph-token", "work"), "2026-12-14");

        Assert.Contains(Hosting.Line("2026-12-14T09:00:00+01:00", "2026-12-14T09:15:00+01:00", "Standup"), output);
        Assert.Contains(Hosting.Line("2026-12-14T14:00:00+01:00", "2026-12-14T15:00:00+01:00", "Review"), output);
        Assert.Contains(Hosting.Line("2026-12-14T23:00:00+01:00", "2026-12-15T00:00:00+00:00", "Late release"), output);
        Assert.DoesNotContain("Dentist", output);
        Assert.Contains("activities: 3", output);
    }

    [Fact]
    public void EwsDayViewShowsTheAccountsDay()
    {
        var output = _host.Day(Ews("secret"), "2026-12-14");

        Assert.Contains(Hosting.Line("2026-12-14T10:00:00Z", "2026-12-14T10:30:00Z", "Supplier call"), output);
        Assert.Contains("activities: 1", output);
    }

    [Fact]
    public void SearchCoversEveryDayOfTheRange()
    {
        var output = _host.Search(Office365("graph-token", "work"), "2026-12-14", "2026-12-15");

        foreach (var subject in new[] { "Standup", "Review", "Late release", "Planning", "Holiday" })
            Assert.Contains($"| {subject} |", output);
        Assert.Contains("activities: 6", output);
    }

    [Fact]
    public void AllDayEventsOnlyOnTheirStartDayAndEventsClippedToTheDay()
    {
        var onDay = _host.Day(Office365("graph-token", "work"), "2026-12-15");
        Assert.Contains(Hosting.Line("2026-12-15T00:00:00Z", "2026-12-16T00:00:00Z", "Holiday"), onDay);
        Assert.Contains(Hosting.Line("2026-12-15T00:00:00Z", "2026-12-15T02:00:00+01:00", "Late release"), onDay);
        Assert.DoesNotContain("Holiday", _host.Day(Office365("graph-token", "work"), "2026-12-16"));
        Assert.Contains(Hosting.Line("2026-12-15T00:00:00Z", "2026-12-16T00:00:00Z", "Offsite"), _host.Day(Ews("secret"), "2026-12-15"));
        Assert.DoesNotContain("Offsite", _host.Day(Ews("secret"), "2026-12-16"));
    }

    [Fact]
    public void ImporterGroupsBySelectedCalendarOrUsesTheDefaultOne()
    {
        Activity[] Import(Timeline timeline)
        {
            _host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions((ExchangeCalendarTimeline)timeline);
            return ExchangeCalendarImporter.GetEvents((ExchangeCalendarTimeline)timeline, () => new Group(), () => new Activity(),
                new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), _host.Services.GetRequiredService<Office365CalendarService>(), s => s, TimeSpan.Zero);
        }

        var home = Import(Office365("graph-token", "home"));
        Assert.Equal(("Dentist", "Home", 0x33AA33), (home.Single().DisplayName, home.Single().Group.DisplayName, home.Single().Group.Color));

        var byDefault = Import(Office365("graph-token"));
        Assert.Equal(["Standup (Room 1) [Team]", "Review", "Late release"], byDefault.Select(a => a.DisplayName));
        Assert.All(byDefault, a => Assert.Equal("Other Calendars", a.Group.DisplayName));
    }

    [Fact]
    public void WrongTokenOrPasswordIsReportedAsError()
    {
        Assert.StartsWith("error: Graph answered 401", _host.Day(Office365("stolen", "work"), "2026-12-14"));
        Assert.StartsWith("error: EWS answered 401", _host.Day(Ews("guess"), "2026-12-14"));
    }
}
