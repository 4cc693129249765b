/*
 * Registers the plugin's services with the dependency-injection container. The authentication,
 * credentials, fetcher, calendar service and loader are singletons, so one instance is shared
 * across the application. The source-timeline wizard view model is transient, so each request gets
 * a fresh instance.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
	using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
	using Microsoft.Extensions.DependencyInjection;
	using ManicTime;
	using ManicTime.Office365Calendar;

	public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<Office365Authentication>();
			services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
			services.AddSingleton<ExchangeCalendarActivityFetcher>();
			services.AddSingleton<Office365CalendarService>();
			services.AddSingleton<DataAccessApi>();
			services.AddSingleton<ExchangeCalendarDayViewLoader>();
			services.AddSingleton<Office365Credentials>();
		}
	}
}
