/*
 * Code-behind for the add-Outlook-calendar wizard view; its constructor only loads the components
 * defined in XAML.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
