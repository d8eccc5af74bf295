/*
 * Registers the plugin's services for dependency injection: the day view loader and activity
 * fetcher as single shared instances, and the wizard view model as a new instance per resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>()
                       .AddSingleton<OutlookCalendarActivityFetcher>()
                       .AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
