/*
 * Creates one JumpListRecentFileRetriever and one CustomTitleRetreiver that shares it, then
 * registers these exact instances as singletons. Resolving JumpListRecentFileRetriever,
 * IDocumentRetreiver or CustomTitleRetreiver therefore yields the same objects the plugin uses.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		JumpListRecentFileRetriever jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
		CustomTitleRetreiver customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
		services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);
		services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
		services.AddSingleton<CustomTitleRetreiver>(customTitleRetreiver);
	}
}
