/*
 * Registers the Brave services with the host's container as singletons: two document retrievers,
 * one status provider and one automation-based retriever.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Brave
{
    public class BravePluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Both retrievers stay registered under the same interface. Resolving a single
            // IDocumentRetreiver gives the last one, while GetServices returns both in
            // registration order.
            services.AddSingleton<IDocumentRetreiver, Brave142UrlRetreiver>();
            services.AddSingleton<IDocumentRetreiver, Brave143UrlRetreiver>();
            services.AddSingleton<IApplicationStatusProvider, Brave70ApplicationStatusProvider>();
            services.AddSingleton<IAutomationDocumentRetreiver, Brave116Automation>();
        }
    }
}
