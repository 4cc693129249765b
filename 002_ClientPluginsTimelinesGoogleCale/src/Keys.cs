/*
 * String constants: the translation keys of the dialog that adds a Google calendar timeline, and
 * the names of the timeline options for group colour and the calendars to show.
 */
namespace ClientPlugins.GoogleCalendar.Core
{
    /// <summary>
    /// Translation keys.
    /// </summary>
    public static class Keys
    {
        public static class AddGoogleCalendarTimeline
        {
            public const string TitleGoogle = "ManicTime.Plugin.GoogleCalendar.AddTimeline.Title";
            public const string DefaultName = "ManicTime.Plugin.GoogleCalendar.AddTimeline.DefaultName";
            public const string NoCalendarsSelected = "ManicTime.Plugin.GoogleCalendar.AddTimeline.NoCalendarsSelected";
        }
    }
}

namespace ClientPlugins.GoogleCalendar
{
    /// <summary>
    /// The names under which the timeline keeps its options.
    /// </summary>
    public static class Options
    {
        public static class GroupColor
        {
            public const string Key = "GroupColor";
        }

        public static class CalendarsToShow
        {
            /// <summary>
            /// Changing a value leaves options stored under the old name unread.
            /// </summary>
            public const string Key = "CalendarsToShow";
        }
    }
}
