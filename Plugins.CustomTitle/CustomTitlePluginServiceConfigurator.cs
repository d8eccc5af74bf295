/*
 * Builds one jump-list retriever and one title retriever that uses it. The same title retriever
 * instance is registered both as IDocumentRetreiver and as its concrete type, so the plugin and
 * document consumers share one object.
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
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
    }
}
