/*
 * Turns Exchange or Office 365 calendar events in a time window into timeline activities.
 * GetEvents picks one of two paths: the legacy web-service path when the timeline's properties
 * hold both "ClientId" and "Username", otherwise the Office 365 path when an access token is
 * present. Both paths fetch one extra day on each side of the window and then drop or trim items
 * to fit it. All-day events become inactive activities spanning the whole window. Timed events
 * keep their own times, trimmed to the window. Each activity is given a Group that the
 * ToMainCalendar and ToCalendar extensions fill in.
 */
using System.Collections.Concurrent;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// The legacy credentials win: if both properties exist, the legacy path runs even when
    /// AccessToken is also set. With neither credentials nor a token, the method throws.
    /// </summary>
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to,
        Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue("ClientId", out var clientIdObject))
        {
            if (timeline.Properties.TryGetValue("Username", out var usernameObject))
            {
                // The value stored under "ClientId" is what gets passed through decryptPassword.
                // The range is widened by a day on both ends, and the import step trims it back to
                // the window.
                var items = ExchangeCalendarService.GetCalendarItems((string)usernameObject, decryptPassword((string)clientIdObject), from.AddDays(-1), to.AddDays(1));
                return ImportItemsOldApi(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            // .Result blocks the calling thread until the asynchronous fetch completes; the
            // time-zone lookup below blocks the same way.
            var calendarsWithItems = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
            var timeZoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
            // When no calendars are selected, every item is put under the "Important" group
            // instead of a group named after its calendar.
            return ImportItemsNewApi(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, timeZoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        throw new Exception("No authentication is set.");
    }

    private static Activity[] ImportItemsNewApi(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarsWithItems, DateTime from, DateTime to,
        TimeSpan dayStartShift, Office365TimeZone timezoneSetting, bool importMainCalendarItems)
    {
        // The mailbox's time-zone id must be known to the system, or FindSystemTimeZoneById throws
        // and nothing is imported.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSetting.TimeZone);
        var activities = new List<Activity>();
        for (var i = 0; i < calendarsWithItems.Length; i++)
        {
            var calendarWithItem = calendarsWithItems[i];
            // A fresh Group object is made for each calendar. In main-calendar mode they all get
            // the same name and the SourceId "Important".
            var group = importMainCalendarItems ? getNewGroup().ToMainCalendar() : getNewGroup().ToCalendar(calendarWithItem.CalendarData.Name, calendarWithItem.CalendarData.Color);
            var calendarItems = calendarWithItem.Items;
            for (var j = 0; j < calendarItems.Length; j++)
            {
                var calendarItem = calendarItems[j];
                if (calendarItem.IsAllDay)
                {
                    // An all-day item is kept only when its start equals the day-shifted window
                    // start. Any other all-day item returned by the widened query is skipped.
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                        continue;
                }

                // For a timed item, a null result means it does not fall in the shifted window, so
                // it is skipped. For all-day items the result is computed but not used.
                var calendarItemTimes = CalendarItemService.GetTimes(calendarItem, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                if (!calendarItem.IsAllDay)
                {
                    if (calendarItemTimes == null)
                        continue;
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.Id;
                // For example, subject "Sync", location "Room 1" and categories A and B give "Sync
                // @ Room 1 (A,B)". An empty location or empty categories add nothing.
                activity.DisplayName = calendarItem.Subject + (!string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? " @ " + calendarItem.Location.DisplayName : "") +
                                       (calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? " (" + string.Join(",", calendarItem.Categories) + ")" : "");
                var subject = calendarItem.Subject;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.Group = group;
                // All-day items cover the full requested window and are marked inactive, rather
                // than using the event's own times.
                if (calendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = calendarItemTimes.StartTime;
                    activity.EndTime = calendarItemTimes.EndTime;
                }

                activities.Add(activity);
            }
        }

        return activities.ToArray();
    }

    /// <summary>
    /// Changes the given group in place and returns it, so it chains straight onto getNewGroup().
    /// The name, display key and SourceId are fixed, and the color is the same default used
    /// elsewhere in this file.
    /// </summary>
    private static Group ToMainCalendar(this Group group)
    {
        group.DisplayName = "Important";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(127, 186, 0);
        group.SourceId = "Important";
        return group;
    }

    private static Group ToCalendar(this Group group, string displayName, string? color)
    {
        group.DisplayName = displayName;
        group.DisplayKey = group.DisplayName;
        // Uses the calendar's color string when one is given, otherwise the same default RGB as
        // the main calendar.
        group.Color = !color.IsNullOrEmpty() ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(127, 186, 0);
        // SourceId is the calendar name, so two calendars with the same name end up with the same
        // SourceId.
        group.SourceId = displayName;
        return group;
    }

    /// <summary>
    /// One group is shared by every item here. Item times are converted with ToClockLocalTime. Only
    /// the all-day check uses the day-start shift; timed items are compared with the raw from and
    /// to.
    /// </summary>
    private static Activity[] ImportItemsOldApi(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var group = getNewGroup();
        group.Color = ColorHelper.RgbValuesToColor(127, 186, 0);
        group.DisplayName = "Important";
        group.SourceId = "Important";
        group.DisplayKey = group.DisplayName;
        var activities = new List<Activity>();
        for (var i = 0; i < items.Length; i++)
        {
            var calendarItem = items[i];
            if (calendarItem.IsAllDayEvent)
            {
                if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
                    continue;
            }
            else if (calendarItem.End.ToClockLocalTime() <= from || calendarItem.Start.ToClockLocalTime() >= to)
            {
                // The query window is widened by a day on each side, so timed events that lie
                // wholly outside [from, to] are skipped here.
                continue;
            }

            var activity = getNewActivity();
            activity.SourceId = calendarItem.ItemId.Id;

            activity.DisplayName = calendarItem.Subject + (!string.IsNullOrEmpty(calendarItem.Location) ? " @ " + calendarItem.Location : "") +
                                   (calendarItem.Categories == null || calendarItem.Categories.Length == 0
                                       ? ""
                                       : " (" + string.Join(",", calendarItem.Categories) + ")");
            var subject = calendarItem.Subject;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);

            if (calendarItem.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Trims to the window: an 8:00–10:00 event with from 9:00 and to 17:00 becomes
                // 9:00–10:00. An event that ends exactly at from was already skipped above.
                activity.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
                activity.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
            }

            activity.Group = group;
            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
