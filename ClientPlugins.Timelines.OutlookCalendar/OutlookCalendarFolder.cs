/*
 * Holds a calendar folder's display name and identifier as mutable strings.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        string _name;
        string _id;
        public string Name { get => _name; set => _name = value; }
        public string Id { get => _id; set => _id = value; }
    }
}
