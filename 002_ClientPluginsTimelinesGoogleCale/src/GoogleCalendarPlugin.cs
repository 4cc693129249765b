/*
 * Plugs a Google Calendar timeline type into ManicTime. The plugin constructor registers the
 * timeline type and its factories, day view loader, add-timeline view model, source type and
 * activity fetcher, all keyed by the same type name. GoogleCalendarPluginServiceConfigurator
 * registers the services that the constructor receives as parameters.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The source type name and the timeline type name hold the same string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The display name is passed as a lambda, so the translation is looked up each time it
            // is asked for, not once here. WithAllowMultipleInstances(true) lets a user add more
            // than one Google Calendar timeline.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline gets the same icon path, and its display name falls back to the
            // timeline type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, "GoogleCalendar",
                "Media/GoogleCalendar32.png", timeline => timeline.TimelineType.GetDefaultDisplayName()));
            // Entities created for this timeline type are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
            // The source type uses the same translated name and icon as the timeline, with 50
            // passed as its third argument.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayNameKey), 50)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
                .WithIcon32Path("Media/GoogleCalendar32.png"));
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        }
    }

    public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // GoogleCalendarService is built here from the plugin's content directory and
            // registered as one shared instance.
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            // Transient, so each resolution, including each call through the injected factory,
            // yields a new view model. The other services are singletons and are shared.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
