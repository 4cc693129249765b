using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end in the given time zone, clipped to [from, to]; null when the
        /// item lies outside that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToTimeZone(item.Start, timeZone);
            var end = ToTimeZone(item.End, timeZone);
            if (end <= from || start >= to)
                return null;
            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        public static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone), timeZone);
    }
}
