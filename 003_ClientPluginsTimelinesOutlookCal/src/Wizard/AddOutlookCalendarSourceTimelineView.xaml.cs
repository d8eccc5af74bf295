using Finkit.ManicTime.Client.Main.Timelines.ViewModel;
using Finkit.ManicTime.Client.Main.Wizards;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Utils;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView() : base()
        {
            InitializeComponent();
        }
    }
}
