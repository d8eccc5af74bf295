/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities, and
 * lists the calendar folders a user can choose from. GetEvents attaches to a running Outlook or
 * starts one, builds groups from the Outlook categories, then for each selected calendar restricts
 * its items to those overlapping the from–to range and converts each kept item into an Activity
 * clipped to that range. GetAllCalendarFolders walks the folder tree through the recursive
 * ReadFolder, collecting folders whose default item type is appointments, each with a path-like
 * name and its EntryID. Each COM object is passed to Marshal.ReleaseComObject when it is no longer
 * needed, and the application object is released in a finally block.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Passed to the namespace's GetDefaultFolder when a calendar has no OutlookCalendarId, to get
    /// the default calendar folder.
    /// </summary>
    private const int OlFolderCalendar = 9;
    /// <summary>
    /// Compared with a folder's DefaultItemType in ReadFolder; only folders that match are listed
    /// as calendars.
    /// </summary>
    private const int OlAppointmentItem = 1;

    /// <summary>
    /// Returns one activity for each Outlook item that passes the range check, across all given
    /// calendars in order. When useCategories is true, an item's group comes from its first
    /// category, falling back to the calendar's group; otherwise items are grouped by subject.
    /// getNewGroup and getNewActivity supply fresh instances that are filled in here.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        object? outlookApplication = null;
        try
        {
            try
            {
                try
                {
                    // Attaching to the running instance comes first; a FileNotFoundException whose
                    // message names OUTLOOK.EXE is logged and the attach is retried once, and any
                    // other FileNotFoundException is rethrown.
                    outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex)
                {
                    if (ex.Message.Contains("OUTLOOK.EXE"))
                    {
                        ApplicationLog.WriteError(ex);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            catch (COMException ex)
            {
                // Reached when either attach attempt throws a COMException; a new instance is then
                // created from the Outlook.Application ProgID.
                ApplicationLog.WriteError(ex);
                Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
                outlookApplication = Activator.CreateInstance(outlookType);
            }

            var session = outlookApplication.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, outlookApplication, null);
            var activities = new List<Activity>();
            var groups = new OutlookGroups();

            var namespaceObj = outlookApplication.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookApplication, new object[] { "MAPI" });

            // Category groups are optional: a COMException while reading them stops the loop, and
            // groups added before the failure stay in the list.
            try
            {
                var categories = (IEnumerable)InvokeMemberToGetProp(namespaceObj, "Categories", BindingFlags.GetProperty)!;
                foreach (var category in categories)
                {
                    var group = getNewGroup();
                    group.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, null).ToString();
                    group.DisplayKey = group.DisplayName;
                    group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, null));
                    group.SourceId = group.DisplayName;
                    groups.Add(group);
                }

                Marshal.ReleaseComObject(categories);
            }
            catch (COMException)
            { }

            // Keeps only items that start before to and end after from, so any overlap with the
            // range qualifies; the dates are concatenated in their default string form.
            var filter = "@SQL=" + "(\"urn:schemas:calendar:dtstart\" < '" + to + "'"
                + " AND "
                + "\"urn:schemas:calendar:dtend\" > '" + from + "')";

            foreach (var outlookCalendar in outlookCalendars)
            {
                object? folder;

                // A null id selects the mailbox's default calendar; otherwise the stored EntryID
                // is resolved through the session.
                if (outlookCalendar.OutlookCalendarId == null)
                    folder = namespaceObj.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, namespaceObj, new object[] { OlFolderCalendar });
                else
                    folder = InvokeMemberToGetProp(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

                var items = folder.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, folder, null);
                items.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, items, new object[] { "[Start]", false });
                items.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, items, new object[] { "[IsRecurring]", false });

                var newItems = items.GetType().InvokeMember("Restrict", BindingFlags.InvokeMethod, null, items, new object[] { filter });
                var newItem = newItems.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, newItems, new object[] { });

                var group = getNewGroup();
                group.DisplayName = outlookCalendar.Name;
                group.DisplayKey = group.DisplayName;
                // SetDefaultGroup replaces the previous calendar's group, so GetGroup falls back
                // to this calendar's group for items without a matching category.
                groups.SetDefaultGroup(group);
                group.SourceId = outlookCalendar.OutlookCalendarId;
                group.Color = outlookCalendar.Color;

                // Created per calendar, so subject groups are not shared between calendars; keys
                // are lower-cased, so "Standup" and "standup" share the group made from whichever
                // spelling came first.
                var recurringGroups = new Dictionary<string, Group>();
                while (newItem != null)
                {
                    DateTime startTime = (DateTime)newItem.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, newItem, null);
                    DateTime endTime = (DateTime)newItem.GetType().InvokeMember("End", BindingFlags.GetProperty, null, newItem, null);
                    bool allDayEvent = (bool)newItem.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, newItem, null);

                    // For a timed item with range 9:00–17:00, an item from 8:00 to 10:00 is kept,
                    // one from 17:30 to 18:00 is dropped, and a zero-length item is always dropped
                    // because start must be before end. All-day items are kept when their
                    // unshifted start is not after the start date derived from from and
                    // dayStartShift.
                    bool isInRange;
                    if (!allDayEvent)
                        isInRange = startTime <= to && endTime >= from && startTime < endTime;
                    else
                        isInRange = DateTimeHelper.FromUnshiftedDateTime(startTime) <= DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift);

                    if (isInRange)
                    {
                        var subject = newItem.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, newItem, null).ToString();
                        var location = newItem.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, newItem, null).ToString();
                        var categoriesString = newItem.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, newItem, null).ToString();
                        var body = newItem.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, newItem, null).ToString();
                        var taskDescription = newItem.GetType().InvokeMember("TaskDescription", BindingFlags.GetProperty, null, newItem, null).ToString();

                        var activity = getNewActivity();
                        activity.DisplayName = subject + (string.IsNullOrEmpty(location) ? "" : " @ " + location);
                        if (useCategories)
                            activity.Group = groups.GetGroup(categoriesString);
                        else
                        {
                            var groupKey = subject;
                            if (!recurringGroups.ContainsKey(groupKey.ToLower()))
                            {
                                var g = getNewGroup();
                                g.DisplayName = groupKey;
                                g.DisplayKey = g.DisplayName;
                                g.Color = RandomColorGenerator.GetRandomColor(groupKey);
                                g.SourceId = groupKey;
                                recurringGroups.Add(groupKey.ToLower(), g);
                            }
                            activity.Group = recurringGroups[groupKey.ToLower()];
                        }
                        activity.SourceId = subject;
                        // With no task description and body "b" the result is "b"; with task
                        // description "t" and body "b" it is "Body:\n" + "t" + newline + "b"; with
                        // both empty it is an empty string.
                        activity.TooltipDescription = string.IsNullOrEmpty(taskDescription) && string.IsNullOrEmpty(body)
                            ? ""
                            : string.IsNullOrEmpty(taskDescription)
                                ? body
                                : "Body:\n" + taskDescription + (string.IsNullOrEmpty(body) ? "" : Environment.NewLine + body);
                        // DetailsDescription has to be built before TooltipDescription is
                        // overwritten on the next line, because both take the raw description
                        // assembled above.
                        activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, activity.TooltipDescription);
                        activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, activity.TooltipDescription);

                        // All-day items span the whole requested range and are marked inactive
                        // instead of using the item's own times.
                        if (allDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed items are clipped to the range: with from 9:00 and to 17:00,
                            // an item from 8:00 to 10:00 becomes 9:00–10:00.
                            activity.StartTime = from > startTime ? from : startTime;
                            activity.EndTime = to < endTime ? to : endTime;
                        }

                        activities.Add(activity);
                    }

                    // Each item is released before the next is fetched; GetNext returns null after
                    // the last item, which ends the loop.
                    Marshal.ReleaseComObject(newItem);
                    newItem = newItems.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, newItems, new object[] { });
                }
                Marshal.ReleaseComObject(items);
                Marshal.ReleaseComObject(folder);
            }
            Marshal.ReleaseComObject(namespaceObj);
            Marshal.ReleaseComObject(session);

            return activities.ToArray();
        }
        finally
        {
            if (outlookApplication != null)
                Marshal.ReleaseComObject(outlookApplication);
        }
    }
    
    /// <summary>
    /// Always creates a new Outlook instance rather than attaching to a running one, and throws
    /// InvalidOperationException when the ProgID is not registered. Calendar folders from every
    /// store are returned in the order they are visited.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        object? outlookApplication = null;
        try
        {
            Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
            if (outlookType == null)
            {
                throw new InvalidOperationException("Outlook is not installed or not accessible.");
            }
                
            outlookApplication = Activator.CreateInstance(outlookType);

            var namespaceObj = outlookApplication!.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookApplication, new object[] { "MAPI" });
            var folders = namespaceObj.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, namespaceObj, null);
            var folderList = new List<OutlookCalendarFolder>();
            ReadFolder(folderList, "", folders, 0);
            Marshal.ReleaseComObject(namespaceObj);
            Marshal.ReleaseComObject(folders);

            return folderList;
        }
        finally
        {
            if (outlookApplication != null)
                Marshal.ReleaseComObject(outlookApplication);
        }
    }

    /// <summary>
    /// Walks one Folders collection with GetFirst and GetNext and appends calendar folders to
    /// folderList. parent is the " -&gt; "-joined path of ancestor names and is empty at the top
    /// level; depth is 0 for the top-level folders of the namespace.
    /// </summary>
    private static void ReadFolder(List<OutlookCalendarFolder> folderList, string parent, object folders, int depth)
    {
        var folder = folders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, folders, null);
        while (folder != null)
        {
            try
            {

                var defaultItemType = (int)folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, folder, null);
                var name = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, folder, null);
                // A folder "Team" under "Calendar" in the top-level folder "Mailbox" is listed as
                // "Mailbox -> Calendar -> Team".
                if (defaultItemType == OlAppointmentItem)
                {
                    var entryId = folder.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, folder, null);

                    folderList.Add(new OutlookCalendarFolder
                    {
                        Name = string.IsNullOrEmpty(parent) ? name.ToString() : parent + " -> " + (name != null ? name.ToString() : null),
                        Id = entryId.ToString()
                    });
                }

                var subFolders = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, folder, null);
                // Folders at depths 0 and 1 are always descended; below that only calendar folders
                // are. For Mailbox (0) -> Inbox (1) -> Projects (2), Projects is still read, but
                // its children are read only if Projects is a calendar.
                if (defaultItemType == OlAppointmentItem || depth <= 1)
                {
                    ReadFolder(folderList, string.IsNullOrEmpty(parent) ? name.ToString() : parent + " -> " + (name != null ? name.ToString() : null), subFolders, depth + 1);
                }

                Marshal.ReleaseComObject(subFolders);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }

            Marshal.ReleaseComObject(folder);
            folder = folders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, folders, null);
        }
    }

    /// <summary>
    /// Thin wrapper over InvokeMember for late-bound property reads or method calls; args are
    /// passed through unchanged.
    /// </summary>
    private static object? InvokeMemberToGetProp(object invokeObj, string propName, BindingFlags bindings, params object[]? args)
    {
        return invokeObj.GetType().InvokeMember(propName, bindings, null, invokeObj, args);
    }
}
