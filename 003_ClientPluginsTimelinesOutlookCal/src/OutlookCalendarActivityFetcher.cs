/*
 * Supplies the activities of one calendar timeline, newest day first, by asking
 * OutlookCalendarImporter for each day's events in turn. The injected factory builds every group
 * and activity for that timeline, and the day-start shift, read once per enumeration, sets each
 * day's start and end times.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Because this method is an iterator, a timeline of another type throws
        // InvalidCastException on the first MoveNext, not when Enumerate is called.
        OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

        var dayStartShift = globalAppSettings
            .GetSnapshot()
            .GetDayStartShift();

        // Days run from endDate down to startDate inclusive (endDate 12 and startDate 10 give days
        // 12, 11, 10), and none run when startDate exceeds endDate.
        for (var date = endDate; date >= startDate; date--)
        {
            // Each day is imported only when the caller pulls that far, and its events are sorted
            // by EndTime descending, so the whole sequence stays newest-first.
            foreach (var activity in OutlookCalendarImporter.GetEvents(
                outlookCalendarTimeline.OutlookCalendars,
                outlookCalendarTimeline.UseCategories,
                () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                date.AsStartDateTime(dayStartShift),
                date.AsEndDateTime(dayStartShift),
                dayStartShift)
            .OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
