/*
 * Turns Google Calendar events into ManicTime activities for a requested time range. GetEvents
 * asks GoogleCalendarService for the events of the given calendars and waits for that result
 * synchronously. It builds one group per returned calendar group and one activity per event that
 * falls inside the range. The range bounds are first moved to the configured day start with
 * AsStartDate. Timed events are clipped to that range, and all-day events are stretched over all
 * of it.
 */
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// createGroup and createActivity are called once per calendar group and once per kept
        /// event. Every activity made from one calendar group shares the same Group instance.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            return googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(calendarEventGroup =>
                {
                    // The day start shift is read again for each calendar group, and every from/to
                    // comparison below uses this shifted start instead of the raw bound.
                    var startDateShift = globalAppSettings.GetDayStartShift();
                    var calendarGroup = createGroup();
                    calendarGroup.DisplayName = calendarEventGroup.Title;
                    // The display key is the same as the calendar title, so two calendars with the
                    // same title get the same key.
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    calendarGroup.Color = calendarEventGroup.Color;
                    calendarGroup.SourceId = calendarEventGroup.Id;

                    return calendarEventGroup.CalendarEvents
                        .Where(calendarEvent =>
                    {
                        // A timed event that began before the range start and is still running at
                        // it is kept. For example, with no shift and from at 00:00, an event from
                        // 23:00 to 01:00 passes here and is later clipped to start at 00:00.
                        if (!calendarEvent.IsAllDay && calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() <= from.AsStartDate(startDateShift) && calendarEvent.EndTime.DateTime.FromUnshiftedDateTime() >= from.AsStartDate(startDateShift))
                            return true;
                        // Events not kept above, all-day ones included, are kept only if they
                        // start inside the half-open range [from, to).
                        return calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(startDateShift)
                               && calendarEvent.StartTime.DateTime.FromUnshiftedDateTime() >= from.AsStartDate(startDateShift);
                    }).Select(calendarEvent =>
                    {
                        var description = calendarEvent.Description;
                        var activity = createActivity();
                        // The group's GroupId is joined with the event id by a colon, which keeps
                        // ids from different calendars apart.
                        activity.SourceId = $"{calendarGroup.GroupId}:{calendarEvent.Id}";
                        // For example, summary "Standup" with location "Room 4" gives "Standup
                        // (Room 4)". An empty or null location adds nothing.
                        activity.DisplayName = calendarEvent.Summary +
                                               (string.IsNullOrEmpty(calendarEvent.Location)
                                                   ? ""
                                                   : $" ({calendarEvent.Location})");
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        if (calendarEvent.IsAllDay)
                        {
                            // All-day events cover the whole requested range and are marked
                            // inactive.
                            activity.StartTime = from.AsStartDate(startDateShift);
                            activity.EndTime = to.AsStartDate(startDateShift);
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped on both sides to the shifted range, so no
                            // activity reaches outside [from, to].
                            activity.StartTime = from.AsStartDate(startDateShift) > calendarEvent.StartTime.DateTime
                                ? from.AsStartDate(startDateShift)
                                : calendarEvent.StartTime.DateTime;
                            activity.EndTime = to.AsStartDate(startDateShift) < calendarEvent.EndTime.DateTime
                                ? to.AsStartDate(startDateShift)
                                : calendarEvent.EndTime.DateTime;
                        }

                        activity.Group = calendarGroup;
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        return activity;
                    });
                }).ToArray();
        }
    }
}
