/*
 * A plain data holder that pairs a folder's Name with its Id.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarFolder
{
    public string Name { get; set; }
    public string Id { get; set; }
}
