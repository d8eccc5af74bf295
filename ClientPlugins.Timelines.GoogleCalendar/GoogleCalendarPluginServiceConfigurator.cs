/*
 * Registers the plugin's services. One calendar service built on the plugin content directory is
 * shared. The fetcher, importer and day view loader are singletons, and the wizard view model is
 * transient, so each resolution gets a new instance.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public GoogleCalendarPluginServiceConfigurator(
        PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var googleCalendarService = new GoogleCalendarService(_pluginContext.ContentDir);
        services.AddSingleton(googleCalendarService);
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
