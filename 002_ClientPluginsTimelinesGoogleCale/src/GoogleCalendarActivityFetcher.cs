/*
 * Supplies Google Calendar events as activities for a timeline over a range of days, newest first.
 * Enumerate walks the day numbers backwards and asks GoogleCalendarImporter for each day's events.
 * It passes factories so the importer can build Group and Activity entities tied to that timeline.
 * The global day-start shift sets where each day begins and ends.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Because this is an iterator, the InvalidCastException for a timeline that is not a
            // GoogleCalendarTimeline surfaces on the first MoveNext, not at the call.
            var googleCalendarImportSettings = (GoogleCalendarTimeline)timeline;
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Each day is fetched only when the consumer pulls past the previous one. If startDate
            // exceeds endDate, nothing is yielded.
            for (var i = endDate; i >= startDate; i--)
            {
                Activity[] activities = _googleCalendarImporter.GetEvents(googleCalendarImportSettings.TimelineKey,
                    () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                    googleCalendarImportSettings.CalendarsToShow, i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift));

                // Together with the descending day loop, this puts the latest-ending activities
                // first across the whole range.
                foreach (var a in activities.OrderByDescending(a => a.EndTime))
                    yield return a;
            }
        }
    }
}
