// The host's part for timelines: the registries that the calendar parts fill, the factories that create what they
// registered, and the calls the host makes for a day view or a report.
using System.Globalization;
using System.IO;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace HostStandIn
{
    public sealed class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory, IPE, ITranslator
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, Func<object>> WizardFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> Fetchers { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.Name] = timelineType;

        public void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline) => TimelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory(string typeName, Func<object> createEntity) => EntityFactories[typeName] = createEntity;

        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel) => WizardFactories[typeName] = createViewModel;

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => Fetchers[typeName] = fetcher;

        public string GetTranslation(string key) => key;

        public Timeline Create(string typeName, string genericTypeName)
        {
            if (!TimelineFactories.TryGetValue(typeName, out var create))
                throw new InvalidOperationException($"No timeline type {typeName} is registered");
            return create();
        }

        public T Create<T>(Timeline timeline)
        {
            if (typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TypeName, out var create))
                return (T)create();
            return Activator.CreateInstance<T>();
        }

        /// <summary>A timeline created through the registered factory from a file: { "type", "properties", "args" }.</summary>
        public Timeline CreateFromFile(string path)
        {
            using var file = JsonDocument.Parse(File.ReadAllText(path));
            var root = file.RootElement;
            var timeline = Create(root.GetProperty("type").GetString(), null);
            if (root.TryGetProperty("properties", out var properties))
            {
                foreach (var property in properties.EnumerateObject())
                    timeline.Properties[property.Name] = property.Value.ValueKind switch
                    {
                        JsonValueKind.String => property.Value.GetString(),
                        JsonValueKind.True or JsonValueKind.False => property.Value.GetBoolean(),
                        JsonValueKind.Number => property.Value.TryGetInt32(out var number) ? number : property.Value.GetDouble(),
                        _ => property.Value.Clone(),
                    };
            }

            if (root.TryGetProperty("args", out var args))
                timeline.Args = args.ValueKind == JsonValueKind.String ? args.GetString() : args.GetRawText();
            return timeline;
        }

        public Activity[] LoadDayView(Timeline timeline, DateTime date, TimeSpan dayStartShift)
        {
            if (!DayViewLoaders.TryGetValue(timeline.TypeName, out var loader))
                throw new InvalidOperationException($"No day view loader for {timeline.TypeName}");
            var day = date.FromUnshiftedDateTime();
            var loaded = new TaskCompletionSource<Activity[]>();
            loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift), (results, error) =>
            {
                if (error != null)
                    loaded.TrySetException(error);
                else
                    loaded.TrySetResult(results[timeline].Activities);
            });
            return loaded.Task.WaitAsync(TimeSpan.FromMinutes(1)).GetAwaiter().GetResult();
        }

        public Activity[] Fetch(Timeline timeline, DateTime from, DateTime to)
        {
            if (!Fetchers.TryGetValue(timeline.TypeName, out var fetcher))
                throw new InvalidOperationException($"No activity fetcher for {timeline.TypeName}");
            return fetcher.Enumerate(timeline, from.FromUnshiftedDateTime(), to.FromUnshiftedDateTime(), null, DefaultNodeBehavior.Expanded).ToArray();
        }

        public static string Describe(Activity activity)
        {
            var fields = new List<string>
            {
                activity.StartTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " - " + activity.EndTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                activity.Name ?? activity.DisplayName,
                activity.GroupName ?? activity.Group?.DisplayName,
            };
            void Add(string name, object value)
            {
                if (value is DateTime time)
                    value = time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                if (value != null && value.ToString() != "")
                    fields.Add($"{name}={value}");
            }

            Add("location", activity.Location);
            Add("keys", activity.Keys.Count == 0 ? null : string.Join(",", activity.Keys));
            Add("tags", activity.Tags);
            Add("color", activity.Group is { Color: not 0 } group ? $"#{group.Color:X8}" : null);
            Add("sourceId", activity.SourceId);
            Add("rawDataId", activity.RawDataId);
            Add("rrule", activity.ActivityRecord.RRule);
            Add("originalStart", activity.ActivityRecord.OriginalStartTime);
            Add("inactive", activity.IsActive ? null : "true");
            return string.Join(" | ", fields);
        }
    }
}
