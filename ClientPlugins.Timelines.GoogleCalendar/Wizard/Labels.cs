/*
 * Keys, not display text, for the wizard's setup title, plugin name and select-one-calendar
 * message. Being const, their values are compiled into each assembly that uses them.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Translation keys of the wizard.
    /// </summary>
    public static class Labels
    {
        public const string GoogleCalendarTimelineSetup = "ManicTime.Plugin.GoogleCalendar.TimelineSetup";
        public const string GoogleCalendarPlugin = "ManicTime.Plugin.GoogleCalendar.Name";
        public const string SelectOneCalendar = "ManicTime.Plugin.GoogleCalendar.SelectOneCalendar";
    }
}
