/*
 * Holds a calendar folder's name and identifier, both nullable.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    #region Properties

    public string? Name { get; set; }

    public string? Id { get; set; }

    #endregion
}
