// The host's part: loads each part as the client does (configurator, services, [Plugin] classes) and calls
// what the parts registered. Used by the example and the tests.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Plugins.Timelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HostStandIn
{
    public sealed class PluginHost : IDisposable
    {
        /// <summary>The setting (environment variable) that names the host's data folder.</summary>
        public const string DataDirSetting = "PLUGINS_DATA_DIR";

        private readonly ServiceProvider services;
        private readonly List<object> plugins = new();

        public PluginHost(params Assembly[] parts)
            : this(Environment.GetEnvironmentVariable(DataDirSetting) ?? Path.Combine(Path.GetTempPath(), "plugin-host"), parts)
        {
        }

        public PluginHost(string dataDir, params Assembly[] parts)
        {
            Settings = new GlobalAppSettings(dataDir);
            var collection = new ServiceCollection();
            var contexts = new Dictionary<Assembly, PluginContext>();
            foreach (var part in parts)
            {
                var context = new PluginContext(part, Directory.CreateDirectory(Path.Combine(dataDir, part.GetName().Name)).FullName);
                contexts[part] = context;
                using var partServices = new ServiceCollection().AddSingleton(context).BuildServiceProvider();
                foreach (var type in LoadableTypes(part).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ((IServiceConfigurator)ActivatorUtilities.CreateInstance(partServices, type)).ConfigureServices(collection);
                }
            }

            collection.AddLogging();
            collection.AddSingleton(Settings);
            collection.AddSingleton(Timelines);
            collection.AddSingleton<ITimelineTypeRegistry>(Timelines);
            collection.AddSingleton<ISourceTypeRegistry>(Timelines);
            collection.AddSingleton<ITimelineFactory>(Timelines);
            collection.AddSingleton<ITimelineEntityFactory>(Timelines);
            collection.AddSingleton<IPE>(Timelines);
            collection.AddSingleton<ITranslator>(Timelines);
            collection.AddSingleton<TimelinesMessageClient>();
            collection.AddSingleton<TimelinesPlugin>();
            services = collection.BuildServiceProvider();

            foreach (var part in parts)
            {
                foreach (var type in LoadableTypes(part).Where(t => t.IsDefined(typeof(PluginAttribute))))
                {
                    plugins.Add(CreatePlugin(type, contexts[part]));
                }
            }
        }

        public GlobalAppSettings Settings { get; }

        public TimelineRegistry Timelines { get; } = new();

        public IServiceProvider Services => services;

        public IEnumerable<string> DescribePlugins()
        {
            foreach (var retriever in services.GetServices<IDocumentRetreiver>())
                yield return "document retriever: " + retriever.GetType().FullName;
            foreach (var retriever in services.GetServices<IAutomationDocumentRetreiver>())
                yield return "automation retriever: " + retriever.GetType().FullName;
            foreach (var provider in services.GetServices<IApplicationStatusProvider>())
                yield return "status provider: " + provider.GetType().FullName;
            foreach (var type in Timelines.TimelineTypes.Keys)
                yield return "timeline type: " + type;
            foreach (var loader in services.GetRequiredService<TimelinesPlugin>().TimelineTypeProvider.DataLoaders)
                yield return $"data loader: {loader.Key} {loader.Value().GetType().Name}";
            foreach (var type in Timelines.SourceTypes.Keys)
                yield return "source type: " + type;
            foreach (var loader in Timelines.DayViewLoaders)
                yield return $"day view loader: {loader.Key} {loader.Value.GetType().FullName}";
            foreach (var fetcher in Timelines.Fetchers)
                yield return $"fetcher: {fetcher.Key} {fetcher.Value.GetType().FullName}";
            foreach (var type in Timelines.WizardFactories.Keys)
                yield return "wizard: " + type;
        }

        /// <summary>Every retriever's answer for the active window, in call order.</summary>
        public IEnumerable<(string Source, DocumentInfo Document)> GetDocuments(ApplicationInfo application)
        {
            var retrievers = services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
            foreach (var retriever in retrievers)
            {
                var document = Call(retriever, () => retriever.GetDocument(application));
                if (document != null)
                    yield return (retriever.GetType().Name, document);
            }

            foreach (var retriever in services.GetServices<IAutomationDocumentRetreiver>())
            {
                var document = Call(retriever, () => retriever.TestRules(application.WindowHandle) ? retriever.GetDocumentFromProcess(application.WindowHandle) : null);
                if (document != null)
                    yield return (retriever.GetType().Name, document);
            }
        }

        public IEnumerable<(string Source, ApplicationStatus Status)> GetStatuses(ActiveProcess process, IntPtr windowHandle)
        {
            foreach (var provider in services.GetServices<IApplicationStatusProvider>())
            {
                var status = Call(provider, () => provider.GetApplicationStatus(process, windowHandle));
                if (status != null)
                    yield return (provider.GetType().Name, status.Value);
            }
        }

        public void Dispose()
        {
            foreach (var plugin in plugins.OfType<IDisposable>())
                plugin.Dispose();
            services.Dispose();
        }

        private static T Call<T>(object source, Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Exception ex)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError($"{source.GetType().Name} failed", ex);
                return default;
            }
        }

        private object CreatePlugin(Type type, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => p.ParameterType).Select(t =>
                t == typeof(PluginContext) ? context
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>) ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(t.GetGenericArguments()).Invoke(this, null)
                : services.GetRequiredService(t));
            return constructor.Invoke(arguments.ToArray());
        }

        /// <summary>The part's types that load here (its WPF views don't: there is no WPF at run time).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly part)
        {
            try
            {
                return part.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private Func<T> Factory<T>() => () => services.GetRequiredService<T>();
    }
}
