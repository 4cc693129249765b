/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed. It sets
 * up the timeline type, factories for timelines and their activities, the day-view loader, the
 * add-timeline wizard view model, the source type shown to users, and the activity fetcher. Every
 * registration is keyed by TimelineTypeName, and all dependencies come in through the constructor.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The name is resolved through the translator each time the delegate runs, so it follows
        // the current translation. Multiple instances are allowed, so more than one Exchange
        // timeline can be added.
        var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Each new timeline gets the "Exchange" label and the 32-pixel icon path, and its display
        // name falls back to the timeline type's default name.
        timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, "Exchange",
            "Media/Exchange32.png", timeline => timeline.TimelineType.GetDefaultDisplayName()));
        // Entities for this timeline are created as SingleGroupActivity, where each activity
        // carries one Group, as the importer assigns.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
        // The source type is registered under TimelineTypeName rather than SourceTypeName; both
        // constants hold the same string. Its header and description are also looked up through
        // the translator.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceHeader"), 50)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Media/Exchange32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceDescription")));
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
    }
}
