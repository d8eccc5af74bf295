/*
 * Code-behind for the add-timeline wizard view; the constructor only builds the layout defined in
 * XAML, and the class holds no other logic.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Activities;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
