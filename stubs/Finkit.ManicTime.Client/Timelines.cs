// Stand-in for the host's timeline API: timelines, their registries and factories, activities and groups, calendar
// loading arguments, and the day-view and fetcher contracts that the calendar parts implement.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType()
        {
        }

        public TimelineType(string spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            this.getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string Name { get; internal set; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName?.Invoke() ?? Name;
    }

    public class TimelineSource
    {
        public string Name { get; set; }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string Args { get; set; }
        public TimelineSource Source { get; set; } = new();
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName?.Invoke(this);
            set => displayName = value;
        }

        /// <summary>The property's value; a value stored in another shape (as read from a timeline file) is converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value is null)
                return default;
            if (value is T typed)
                return typed;
            var json = value is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(value);
            return JsonSerializer.Deserialize<T>(json);
        }
    }

}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string typeName, Func<Timeline> createTimeline);

        void RegisterTimelineEntityFactory(string typeName, Func<object> createEntity);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public enum CalendarLoadingDateField
    {
        EventTime,
        EventUpdateTime
    }

    public class CalendarSource
    {
        public string Name { get; set; }
        public string Tags { get; set; }
        public int Tracking { get; set; }
        public int RemoveUntilDays { get; set; }
        public int RemoveUntilUpdatedDays { get; set; }
        public string SubjectReplaceStr { get; set; }
        public string SubjectReplaceWith { get; set; }
    }

    /// <summary>The calendar loading arguments of a timeline, read from its <see cref="Timeline.Args"/> (JSON).</summary>
    public class CalendarSourceTimelineArgs
    {
        private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

        public CalendarSourceTimelineArgs(string args)
        {
            var read = string.IsNullOrWhiteSpace(args) ? null : JsonSerializer.Deserialize<CalendarSourceTimelineArgs>(args, Options);
            Sources = read?.Sources ?? [];
            ProcessRecurrences = read?.ProcessRecurrences ?? true;
            LoadingDateField = read?.LoadingDateField ?? CalendarLoadingDateField.EventTime;
        }

        [System.Text.Json.Serialization.JsonConstructor]
        public CalendarSourceTimelineArgs()
        {
        }

        public CalendarSource[] Sources { get; set; }
        public bool ProcessRecurrences { get; set; } = true;
        public CalendarLoadingDateField LoadingDateField { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        private static int lastGroupId;

        public int GroupId { get; } = Interlocked.Increment(ref lastGroupId);
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class ActivityRecord
    {
        public object LastUpdateTime { get; set; }
        public string RRule { get; set; }
        public object OriginalStartTime { get; set; }
        public string OptionalData { get; set; }
        public string OptionalData2 { get; set; }
        public string OptionalData3 { get; set; }
    }

    public class Activity
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Name { get; set; }
        public string GroupName { get; set; }
        public string DisplayName { get; set; }
        public string Location { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public string SourceId { get; set; }
        public string RawDataId { get; set; }
        public string Tags { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
        public ActivityRecord ActivityRecord { get; } = new();
        public List<string> Keys { get; } = new();

        /// <summary>A new activity of this kind in the group.</summary>
        public Activity CreateActivity(Group group)
        {
            var activity = (Activity)Activator.CreateInstance(GetType());
            activity.Group = group;
            return activity;
        }

        public void AppendKeys(params string[] keys) => Keys.AddRange(keys);
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object state)
        {
            Activities = activities;
            Folders = folders;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public enum DefaultNodeBehavior
    {
        Expanded,
        Collapsed
    }

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);

        void RegisterAddTimelineViewModelFactory(string typeName, Func<object> createViewModel);

        void RegisterSourceType(SourceType sourceType);

        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
    }
}

namespace Finkit.ManicTime.Client.Plugins.Timelines
{
    public class TimelineDataLoader
    {
        public TimelineDataLoader(Func<Activity> createActivity)
        {
            CreateActivity = createActivity;
        }

        public Func<Activity> CreateActivity { get; }
    }

    public class SingleGroupActivityTimelineDataLoader : TimelineDataLoader
    {
        public SingleGroupActivityTimelineDataLoader(Func<SingleGroupActivity> createActivity)
            : base(createActivity)
        {
        }
    }

    public class TimelineTypeProvider(ITimelineTypeRegistry registry)
    {
        /// <summary>Registers the type of the timelines that the factory creates, and the factory.</summary>
        public void RegisterTimelineType(Func<Timeline> createTimeline)
        {
            var timeline = createTimeline();
            timeline.TimelineType.Name ??= timeline.TypeName;
            registry.RegisterTimeline(timeline.TimelineType);
            registry.RegisterTimelineFactory(timeline.TypeName, createTimeline);
        }

        public void RegisterTimelineDataLoader(string typeName, Func<TimelineDataLoader> createDataLoader)
        {
            DataLoaders[typeName] = createDataLoader;
            registry.RegisterTimelineEntityFactory(typeName, () => createDataLoader().CreateActivity());
        }

        public Dictionary<string, Func<TimelineDataLoader>> DataLoaders { get; } = new();
    }

    public class TimelinesPlugin(ITimelineTypeRegistry registry)
    {
        public TimelineTypeProvider TimelineTypeProvider { get; } = new(registry);
    }
}
