/*
 * Reads Google Calendar through the Google client library. GetCalendarEventsAsync fetches the
 * calendar list once, then pages through each asked calendar's events in the window. It turns each
 * event into a CalendarEvent and wraps the events in a CalendarEventGroup with the calendar's
 * title and an integer colour. The colour palette comes from GetColorsAsync and must be passed in
 * by the caller; with null, only a calendar's own background colour counts. Requests run one after
 * another, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service) => service.CalendarList.List().ExecuteAsync();

        /// <summary>
        /// The "calendar" palette maps a colour id to its definition; GetColor looks a calendar's
        /// ColorId up in it.
        /// </summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
            (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

        /// <summary>
        /// One group per asked calendar with its single events between from and to, read page by
        /// page. The group takes the calendar's title and colour.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds,
            IDictionary<string, ColorDefinition> colors)
        {
            // Only the first page of the calendar list is read. An asked calendar not on it, like
            // an unknown id, still gets its events fetched, but takes its id as title and colour
            // 0.
            var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items ?? [];
            var groups = new List<CalendarEventGroup>();
            // Null ids give an empty result; a repeated id gives a repeated group that is fetched
            // again.
            foreach (var calendarId in calendarIds ?? [])
            {
                var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
                var events = new List<CalendarEvent>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    // The offset follows the DateTime's Kind: Utc gives +00:00, while Local and
                    // Unspecified take the machine's local offset.
                    request.TimeMinDateTimeOffset = new DateTimeOffset(from);
                    request.TimeMaxDateTimeOffset = new DateTimeOffset(to);
                    // Recurring events arrive expanded into their single occurrences, each with
                    // its own start and end.
                    request.SingleEvents = true;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange((page.Items ?? []).Select(ToCalendarEvent));
                    // The do-while sends the first request with a null token; the last page has no
                    // NextPageToken, which ends the loop.
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = GetColor(calendar, colors),
                    CalendarEvents = events.ToArray(),
                });
            }

            return groups.ToArray();
        }

        /// <summary>
        /// The calendar's own background colour, else the colour its colour id names, else black.
        /// </summary>
        private static int GetColor(CalendarListEntry calendar, IDictionary<string, ColorDefinition> colors)
        {
            if (!string.IsNullOrEmpty(calendar?.BackgroundColor))
                return ColorHelper.ToRgb(calendar.BackgroundColor);
            return calendar?.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var color) ? ColorHelper.ToRgb(color.Background) : 0;
        }

        /// <summary>
        /// All-day events start at their date's midnight and end at the midnight after their last
        /// day; timed events are taken in local time.
        /// </summary>
        private static CalendarEvent ToCalendarEvent(Event item) => new()
        {
            Id = item.Id,
            Summary = item.Summary,
            Location = item.Location,
            Description = item.Description,
            IsAllDay = item.Start?.Date != null,
            StartTime = ToLocalTime(item.Start),
            EndTime = ToLocalTime(item.End),
        };

        /// <summary>
        /// An all-day date is parsed to midnight with Kind Unspecified and given the machine's
        /// local offset. A timed value is shifted to the local offset and keeps the same instant.
        /// </summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time) => time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            : time.DateTimeDateTimeOffset.Value.ToLocalTime();
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
