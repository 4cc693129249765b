using Finkit.ManicTime.Shared.Helpers;

namespace OutlookConnectorPlugin.Wizard
{
    /// <summary>
    /// A row of the add-timeline wizard's calendar list.
    /// </summary>
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }

        public System.Windows.Media.Color CalendarColor { get; set; }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>
        /// The colour shown for a calendar that has none of its own.
        /// </summary>
        public static int Get() => ColorHelper.ToArgb("#7FBA00");
    }
}
