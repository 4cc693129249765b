/*
 * Registers the Outlook calendar timeline with the host when the plugin class is constructed. The
 * constructor takes its collaborators by injection and builds one timeline type that allows
 * several instances. It then registers, all under the same type name, factories for the timeline
 * and its entities, the day-view loader, the add-timeline wizard view model factory, the source
 * type and the activity fetcher.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        /// <summary>
        /// Source and timeline types share one name, so every registration below is keyed by the
        /// same string.
        /// </summary>
        public const string TimelineTypeName = SourceTypeName;

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translation is looked up whenever it is needed
            // rather than fixed here.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginNameKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each factory call builds a new timeline bound to the single timeline type registered
            // above.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, "Outlook",
                "Media/Outlook32.png", timeline => timeline.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            // A delegate is registered instead of a view model, so one can be created whenever the
            // add-timeline wizard needs it.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey), 50)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                .WithIcon32Path("Media/Outlook32.png"));
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }

}
