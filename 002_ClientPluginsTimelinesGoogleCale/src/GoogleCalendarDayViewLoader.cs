/*
 * Loads Google Calendar events for a day view inside work queued through
 * ThreadHelper.QueueUserWorkItem and reports them per timeline through a callback. BeginLoad
 * returns at once. The queued work asks GoogleCalendarImporter for each timeline's events between
 * the two local times. It wraps them in a DayViewLoadResult with an empty folder array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, Object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    // onLoadComplete is called once per timeline, each time with a one-entry
                    // dictionary, so results arrive one timeline at a time from inside the queued
                    // work rather than on the caller's thread.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var googleCalendarImportSettings = (GoogleCalendarTimeline)timeline;
                            var googleCalendarActivityBlocks = _googleCalendarImporter.GetEvents(
                                googleCalendarImportSettings.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline),
                                () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarImportSettings.CalendarsToShow, fromLocalTime, toLocalTime);

                            var viewLoadResult = new DayViewLoadResult(googleCalendarActivityBlocks, new Folder[0], null);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => viewLoadResult), null);
                        }
                        catch (Exception e)
                        {
                            // A failure for one timeline is reported with a null result and its
                            // exception, and the loop then moves on to the next timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Handles failures outside the per-timeline handling by reporting every
                    // timeline with a null result and the same exception, even if some timelines
                    // were already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
