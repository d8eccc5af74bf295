/*
 * Registers the Google Calendar timeline with the host when constructed. It registers the timeline
 * type and its factory, the activity entity factory, the day view loader, the add-timeline wizard,
 * the source type and the activity fetcher. All of these use the same type name as their key.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and timeline type share one name string, so every registration in the
    /// constructor uses the same key.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    /// <summary>
    /// The display name is looked up through the translator each time the name lambdas run, not
    /// once at registration.
    /// </summary>
    private const string NameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // Timeline
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);

        // The type allows multiple instances, and each timeline the factory builds takes its
        // default display name from the type's translated name.
        timelineTypeRegistry.RegisterTimeline(timelineType);
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new GoogleCalendarTimeline(timelineType, TimelineTypeName, "Timeline", t => t.TimelineType.GetDefaultDisplayName()));

        // Spans
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new Activity());

        // Day view
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

        // Add timeline wizard
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => createAddGoogleCalendarTimelineViewModel());

        // Source Type
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), 1)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
    }
}
