// Stand-in for the host's plug-in and settings API.
using System.IO;
using System.Reflection;

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class that the host creates for a part once its services are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(Assembly assembly, string contentDir)
        {
            Spec = assembly.GetName().Name;
            AssemblyDir = Path.GetDirectoryName(assembly.Location);
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);

        string DataDir();
    }

    /// <summary>The host's settings: named values; subscribers hear of each change.</summary>
    public class GlobalAppSettings
    {
        private readonly string dataDir;
        private readonly Dictionary<string, object> values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(string userName = null, bool reload = false)
        {
            lock (values)
            {
                return new Snapshot(dataDir, new Dictionary<string, object>(values));
            }
        }

        public void Set(string name, object value)
        {
            lock (values)
            {
                values[name] = value;
            }

            Changed?.Invoke(GetSnapshot());
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> safe = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    Logging.ApplicationLog.WriteError(ex);
                }
            };
            Changed += safe;
            return new Subscription(() => Changed -= safe);
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public string DataDir() => dataDir;

            public T Get<T>(string name)
            {
                if (!values.TryGetValue(name, out var value) || value is null)
                {
                    return default;
                }

                if (value is T typed)
                {
                    return typed;
                }

                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(type == typeof(TimeSpan) ? TimeSpan.Parse(value.ToString()) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
