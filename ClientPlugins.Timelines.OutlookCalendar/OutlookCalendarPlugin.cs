/*
 * Plugs Outlook calendar timelines into the host by registering, in the constructor, every piece
 * the host needs for this kind of timeline. The timeline factory, data loader, day view loader,
 * add-timeline wizard factory and activity fetcher are all keyed by the same type name. The source
 * type shown to users gets a translated name and a help topic. OutlookCalendarTimeline keeps its
 * settings in the timeline's Properties dictionary and writes defaults back on first read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Plugins.Timelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        /// <summary>
        /// Holds the same string as SourceTypeName, so lookups by source type and by timeline type
        /// resolve to the same registrations.
        /// </summary>
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        private const string TranslateOutlookCalendarName = "ManicTime.Plugin.OutlookCalendar.Name";

        public OutlookCalendarPlugin(ITranslator translator, TimelinesPlugin timelinesPlugin, ISourceTypeRegistry sourceTypeRegistry,
            OutlookCalendarDayViewLoader loader, Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Created once and captured by the factory below, so every timeline this plugin
            // creates shares one TimelineType instance.
            var timelineType = new TimelineType();
            timelinesPlugin.TimelineTypeProvider.RegisterTimelineType(() =>
            {
                return new OutlookCalendarTimeline(timelineType,
                    TimelineTypeName,
                    TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName());
            });

            timelinesPlugin.TimelineTypeProvider.RegisterTimelineDataLoader(TimelineTypeName, () => new SingleGroupActivityTimelineDataLoader(() => new SingleGroupActivity()));

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => createAddOutlookCalendarSourceTimelineViewModel());
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(TranslateOutlookCalendarName), 1)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
        }
    }

    public class OutlookCalendar
    {
        public string? Name { get; set; }
        public int Color { get; set; }
        public string? OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        /// <summary>
        /// When the property is missing or null, the getter stores a new empty list through the
        /// setter, so later reads return that same list and edits to it persist in Properties.
        /// </summary>
        public List<OutlookCalendar> OutlookCalendars { get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>()); set => Properties!["OutlookCalendars"] = value; }
        /// <summary>
        /// Defaults to true on first read and stores that value, so an unset timeline uses
        /// categories.
        /// </summary>
        public bool UseCategories { get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true); set => Properties["UseCategories"] = value; }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string>? getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
