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
    public static class opt
    {
        public static class groupColor
        {
            public const string key = "GroupColor";
        }

        public static class calendarsToShow
        {
            public const string key = "CalendarsToShow";
        }
    }
}
