/*
 * Registers the plugin's services: the day-view loader and activity fetcher as singletons, and the
 * wizard view model as transient, giving each request a new instance.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
