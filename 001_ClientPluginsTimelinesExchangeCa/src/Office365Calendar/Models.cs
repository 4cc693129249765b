/*
 * Shapes that Graph's calendar, event and time zone JSON is read into, plus two records that carry
 * a calendar with its events and an event's start and end.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// "#RRGGBB", or empty when the calendar has no colour of its own.
        /// </summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public CalendarItemLocation Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeTimeZone Start { get; set; }

        public DateTimeTimeZone End { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A clock time in the named time zone.
    /// </summary>
    public class DateTimeTimeZone
    {
        /// <summary>
        /// A dateTime text without an offset is read with Kind Unspecified; it then means a clock
        /// time in TimeZone, not a local or UTC time.
        /// </summary>
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class Office365TimeZone
    {
        /// <summary>
        /// Graph's answer carries the zone name under "value".
        /// </summary>
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    public record CalendarWithItems(Office365CalendarData CalendarData, CalendarItem[] Items);

    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
}
