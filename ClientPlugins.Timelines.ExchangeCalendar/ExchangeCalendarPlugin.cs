/*
 * Wires an Exchange calendar timeline into the client when the plugin is constructed. The
 * constructor gets its collaborators by injection and, in one pass, registers the timeline type, a
 * factory for timeline instances, a factory for their activity entities, the day-view loader, the
 * add-timeline wizard factory, the source type offered to the user and the activity fetcher. Every
 * registration is keyed by the same type name, which is what links these pieces to each other.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// The translator is asked for this key each time the display name is requested, not once
        /// at startup.
        /// </summary>
        private const string PluginDisplayNameKey =
            "ManicTime.Plugin.ExchangeCalendar.Name";
        /// <summary>
        /// Taken from the loader's constants so every registration below and the loader use one
        /// identical key.
        /// </summary>
        private const string TimelineTypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

        /// <summary>
        /// All of the plugin's work happens here. The timelineType built below is captured by the
        /// timeline factory, so every timeline it creates refers to this registered type.
        /// WithAllowMultipleInstances(true) lets several timelines of this type exist at once.
        /// </summary>
        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Timeline
            TimelineType timelineType =
                new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(PluginDisplayNameKey))
                    .WithAllowMultipleInstances(true);

            // The type itself is registered here, and the factory below builds timelines bound to
            // it.
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call makes a new timeline with the generic type name "Timeline". Its default
            // name comes from the type, which resolves it through the translator when asked.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
                new ExchangeCalendarTimeline(timelineType, TimelineTypeName, "Timeline", t => t.TimelineType.GetDefaultDisplayName()));

            // Spans
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () =>
                new SingleGroupActivity());

            // Day view
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

            // Add timeline wizard
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                TimelineTypeName,
                () => createAddExchangeCalendarSourceTimelineViewModel());

            // Source Type
            sourceTypeRegistry.RegisterSourceType(new SourceType(
                TimelineTypeName,
                () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddExchangeTimelineItemHeader"), 1)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("/ClientPlugins.Timelines.ExchangeCalendar;component/Images/office-32x32.png")
                .WithGetDescription(() =>
                    translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.AddExchangeTimelineItemDescription")));

            // The fetcher is a singleton in the configurator, so all timelines of this type share
            // one instance.
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
