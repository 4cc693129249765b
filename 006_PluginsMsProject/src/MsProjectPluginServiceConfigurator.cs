/*
 * Registers MsProjectRetriever as the one shared IDocumentRetreiver in the dependency injection
 * container, so a single instance and its cache serve every request.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.MsProject;

public class MsProjectPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
    }
}
