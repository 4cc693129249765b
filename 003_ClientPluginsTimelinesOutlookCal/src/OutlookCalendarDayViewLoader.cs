/*
 * Loads calendar events for the day view inside a queued work item and reports them through
 * onLoadComplete. Each timeline gets its own callback with a one-entry dictionary, so a failing
 * timeline reports null with its exception while the others still deliver events. An outer handler
 * catches anything that escapes the loop and reports null for every timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns as soon as the work is queued, and every onLoadComplete call runs inside that work
    /// item.
    /// </summary>
    public void BeginLoad(
        Dictionary<Timeline, object?> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A timeline of another type throws here, and the inner catch reports null
                        // for just that timeline.
                        OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                        // The events cover fromLocalTime to toLocalTime, and the day-start shift
                        // is read again for each timeline.
                        onLoadComplete(new List<Timeline> { timeline }.ToDictionary(a => a, a =>
                        {
                            return new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                    outlookCalendarTimeline.OutlookCalendars,
                                    outlookCalendarTimeline.UseCategories,
                                    () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                                    () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(outlookCalendarTimeline),
                                    fromLocalTime,
                                    toLocalTime,
                                    globalAppSettings
                                    .GetSnapshot()
                                    .GetDayStartShift()),
                                [],
                                null);
                        }), null);
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown by onLoadComplete inside the try also lands here, so
                        // the same timeline can then be reported a second time with null.
                        ApplicationLog.WriteError(ex);

                        onLoadComplete(new List<Timeline> { timeline }.ToDictionary(
                            a => a,
                            a => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the catch-block callback throws, control lands here and every timeline,
                // including those already reported, gets null.
                ApplicationLog.WriteError(ex);

                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(
                    a => a,
                    a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
