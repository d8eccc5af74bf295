/*
 * Code-behind for the wizard view that adds this timeline; its constructor only builds the layout
 * declared in XAML.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    using Finkit.ManicTime.Client.Main.Views;


    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimeline.View.xaml.
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
