using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void DayViewPassesTheImportFailureToTheHost()
    {
        using var host = Hosting.Host("ClientPlugins.Timelines.OutlookCalendar");
        Assert.IsType<OutlookCalendarDayViewLoader>(host.SourceTypes.DayViewLoaders[OutlookCalendarPlugin.TimelineTypeName]);
        var timeline = host.Timeline(OutlookCalendarPlugin.TimelineTypeName, ("OutlookCalendars", new List<OutlookCalendar> { new() { Name = "Calendar" } }));

        // No Outlook is registered here: the importer's fallback creates the instance from a null type.
        Assert.Equal($"error: {new ArgumentNullException("type").Message}", host.Day(timeline, "2026-12-14").TrimEnd());
    }

    [Fact]
    public void GroupsFollowTheFirstCategoryOrTheDefault()
    {
        var groups = new OutlookGroups();
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var red = new Group { DisplayName = "Red" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(red);
        groups.SetDefaultGroup(calendar);

        Assert.Same(red, groups.GetGroup("Red, Blue"));
        Assert.Same(calendar, groups.GetGroup("Blue, Red"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void OutlookColoursMapWithinTheirRange()
    {
        Assert.Equal(0xFBD97B, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x333366, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
