/*
 * Registers the Bluebeam Revu document retriever as a singleton, so its per-version caches persist
 * between lookups.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Configures services required for the Bluebeam Revu plugin.
/// </summary>
public class BluebeamRevuPluginServiceConfigurator: IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
	}
}
