/*
 * Imports calendar items from Outlook over late-bound COM and turns them into activities grouped
 * either by category or by subject. OutlookGroups holds the category groups plus one calendar
 * group at a time, and it resolves an item's category string to one of them. GetEvents reads the
 * categories once, then goes through each requested calendar: it restricts the items to the time
 * window, clamps them and builds activities. GetAllCalendarFolders walks the folder tree through
 * the recursive ParseFolders to list calendar folders with backslash-separated paths. All COM
 * member access goes through the reflective Invoke extension, and COM objects are released
 * explicitly with Marshal.ReleaseComObject.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Plugins.Groups;
namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A group list that also tracks one default group; the default stays in the list, so lookups
    /// by name can return it as well as the category groups.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Starts as null, so GetGroup throws until SetDefaultGroup has been called at least once.
        /// </summary>
        private Group currentDefaultGroup = null;
        public Group DefaultGroup { get { return currentDefaultGroup; } }
        /// <summary>
        /// Swaps the default: the previous default is removed from the list before the new one is
        /// stored and appended. The list therefore holds at most one default group while each
        /// calendar is processed in turn.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (Contains(DefaultGroup)) { Remove(DefaultGroup); }
            currentDefaultGroup = defaultGroup; Add(DefaultGroup);
        }
        /// <summary>
        /// Maps the client's category color index (0–25, or -1 for none) to an RGB integer. Any other
        /// index throws.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor) // Outlook Color Tag Values: http://msdn.microsoft.com/en-us/library/office/ff863317%28v=office.15%29.aspx
        {
            // Each index maps to a fixed RGB value, for example 1 gives 0xCE0000 and 22 gives
            // 0xFFFF00. Both -1 and 0 give 0.
            switch (outlookColor)
            {
                case -1:
                case 0: return 0x0;
                case 1: return 0xCE0000;
                case 2: return 0x61DE00;
                case 3: return 0xE87500;
                case 4: return 0x5F00BF;
                case 5: return 0xC500A7;
                case 6: return 0x0094A3;
                case 7: return 0x424242;
                case 8: return 0x9B9D9B;
                case 9: return 0xA50029;
                case 10: return 0x294200;
                case 11: return 0x4A00DE;
                case 12: return 0x868686;
                case 13: return 0xF8F8F8;
                case 14: return 0xCBCBCB;
                case 15: return 0x6D6D6D;
                case 16: return 0x00A70F;
                case 17: return 0x000094;
                case 18: return 0xB9003C;
                case 19: return 0xB9AAAD;
                case 20: return 0x306DAD;
                case 21: return 0x31CEFF;
                case 22: return 0xFFFF00;
                case 23: return 0x39FF00;
                case 24: return 0xFF00FF;
                case 25: return 0x949494;
                default: throw new ArgumentOutOfRangeException("outlookColor");
            }
        }
        /// <summary>
        /// Only the first comma-separated category counts. For "Work, Personal" it trims and
        /// matches "Work" by exact DisplayName. An unmatched name, or a null or empty string, falls
        /// back to the current default group.
        /// </summary>
        public Group GetGroup(string categories) // invariant to null
        {
            // Checked before the empty-string case, so even null input throws when no default has
            // been set.
            if (DefaultGroup == null) { throw new Exception("DefaultGroup is not specified!"); }
            if (string.IsNullOrEmpty(categories)) { return DefaultGroup; }
            string category = categories.Split(',').First().Trim();
            Group group = this.FirstOrDefault(a => a.DisplayName == category);
            if (group == null) { group = DefaultGroup; }
            return group;
        }
    }
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per item that overlaps from..to, across all given calendars. New
        /// groups and activities come from the supplied factories and are filled in here. With
        /// useCategories, items are grouped by their first category; otherwise they are grouped by
        /// subject.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlook = null;
            try
            {
                try
                {
                    // First tries to attach to an already running instance. A
                    // FileNotFoundException is retried once, but only when its message carries
                    // that code; any other one is rethrown.
                    try { outlook = MarshalEx.GetActiveObject("Outlook.Application"); }
                    catch (System.IO.FileNotFoundException fnfe)
                    {
                        if (!fnfe.Message.Contains("0x8001010E")) { throw; }
                        ApplicationLog.WriteError(fnfe);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ce)
                {
                    ApplicationLog.WriteError(ce);
                    // A COMException from either attach attempt falls back to starting a new
                    // instance through its ProgID.
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }
                object ns = outlook.Invoke("GetNamespace", BindingFlags.InvokeMethod | BindingFlags.GetProperty, "MAPI");
                List<Activity> events = new List<Activity>();
                OutlookGroups groups = new OutlookGroups();
                try
                {
                    // Each category becomes a group whose name serves as display name, key and
                    // source id. A COMException here is swallowed, so the import goes on with only
                    // calendar groups.
                    System.Collections.IEnumerable enumerable = (System.Collections.IEnumerable)ns.Invoke("Categories", BindingFlags.GetProperty);
                    foreach (object o in enumerable)
                    {
                        Group g = getNewGroup();
                        g.DisplayName = o.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, o, new object[] { }).ToString();
                        g.DisplayKey = g.DisplayName;
                        // Throws for a color index outside -1–25, which aborts the whole import.
                        g.Color = OutlookGroups.MapOutlookColorToColor((int)o.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, o, new object[] { }));
                        g.SourceId = g.DisplayName;
                        groups.Add(g);
                    }
                    Marshal.ReleaseComObject(enumerable);
                }
                catch (COMException) { }
                // The coarse server-side filter keeps items that start before `to` and end after
                // `from`. The date format string comes from resources.
                string filter = "[Start] < '" + to.ToString(ResourceStrings.GetString(33188)) + "'" + " AND [End] > '" + from.ToString(ResourceStrings.GetString(33188)) + "'";
                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    object folder;
                    // A calendar without an id reads the default folder; otherwise the folder is
                    // looked up by its stored entry id.
                    if (outlookCalendar.OutlookCalendarId == null) { folder = ns.Invoke("GetDefaultFolder", BindingFlags.InvokeMethod, 9); }
                    else { folder = ns.Invoke("GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId); }
                    object objItems = folder.Invoke("Items", BindingFlags.GetProperty);
                    // Sorts by start time, descending. The sort must be applied before Restrict
                    // for the found items to follow this order.
                    objItems.Invoke("Sort", BindingFlags.InvokeMethod, "[Start]", true);
                    // Each calendar gets its own group, and it becomes the default that
                    // uncategorized items fall back to.
                    Group currentGroup = getNewGroup();
                    currentGroup.DisplayName = outlookCalendar.Name;
                    currentGroup.DisplayKey = currentGroup.DisplayName;
                    currentGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    currentGroup.Color = outlookCalendar.Color;
                    groups.SetDefaultGroup(currentGroup);
                    // Subject groups are created anew for each calendar, so the same subject in
                    // two calendars yields two separate groups.
                    Dictionary<string, Group> dynamicGroups = new Dictionary<string, Group>();
                    object foundItems = objItems.Invoke("Restrict", BindingFlags.InvokeMethod, filter);
                    object autoItem = foundItems.Invoke("GetFirst", BindingFlags.InvokeMethod);
                    while (autoItem != null)
                    {
                        DateTime startTime = (DateTime)autoItem.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, autoItem, null);
                        DateTime endTime = (DateTime)autoItem.GetType().InvokeMember("End", BindingFlags.GetProperty, null, autoItem, null);
                        bool isAllDayEvent = (bool)autoItem.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, autoItem, null);
                        // Timed items are checked again with inclusive bounds and must have a
                        // positive length. All-day items pass only when their unshifted start
                        // falls on or before the shifted start date of `from`.
                        if (
                            (!isAllDayEvent && startTime <= to && endTime >= from && startTime < endTime) ||
                            (isAllDayEvent && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(startTime) <= from.AsStartDate(dayStartShift))
                            )
                        {
                            string subject = autoItem.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, autoItem, null).ToString();
                            string location = autoItem.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, autoItem, null).ToString();
                            string body = autoItem.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, autoItem, null).ToString();
                            string entryID = autoItem.GetType().InvokeMember("EntryID", BindingFlags.GetProperty, null, autoItem, null).ToString();
                            string cat = autoItem.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, autoItem, null).ToString();
                            Activity activity = getNewActivity();
                            // For example, subject "Review" with location "Room 4" gives the
                            // display name "Review (Room 4)".
                            activity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : string.Empty);
                            activity.SourceId = entryID;
                            if (useCategories) { activity.Group = groups.GetGroup(cat); }
                            else
                            {
                                string name = subject;
                                // The key is the lowercased subject, so "Standup" and "standup"
                                // share one group, which keeps the casing of the first subject
                                // seen.
                                if (!dynamicGroups.ContainsKey(name.ToLower()))
                                {
                                    Group group = getNewGroup();
                                    group.DisplayName = name;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(name);
                                    group.SourceId = name;
                                    dynamicGroups.Add(name.ToLower(), group);
                                }
                                activity.Group = dynamicGroups[name.ToLower()];
                            }
                            // When the location is present, the tooltip is "Location: " followed by
                            // the location, then the body on a new line if there is one. When the
                            // location is empty, the tooltip is only the body. When both are
                            // empty, it is empty.
                            string tooltip = string.IsNullOrEmpty(body) && string.IsNullOrEmpty(location) ? string.Empty : string.IsNullOrEmpty(location) == false ? "Location: " + location + (string.IsNullOrEmpty(body) ? string.Empty : Environment.NewLine + body) : body;
                            activity.TooltipDescription = tooltip;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltip);
                            // All-day items cover the whole window and are marked inactive. Timed
                            // items are clamped to it: with a window of 9:00–17:00, an item from
                            // 8:00 to 10:00 becomes 9:00–10:00.
                            if (isAllDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                activity.StartTime = from > startTime ? from : startTime;
                                activity.EndTime = to < endTime ? to : endTime;
                            }
                            events.Add(activity);
                        }
                        Marshal.ReleaseComObject(autoItem);
                        // Moves to the following found item through a member name read from
                        // resources. The loop ends when this returns null.
                        autoItem = foundItems.Invoke(ResourceStrings.GetString(32992), BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(objItems);
                    Marshal.ReleaseComObject(folder);
                }
                Marshal.ReleaseComObject(ns);
                return events.ToArray();
            }
            finally { if (outlook != null) { Marshal.ReleaseComObject(outlook); } }
        }
        /// <summary>
        /// Unlike GetEvents, this always creates a new instance rather than attaching to a running
        /// one.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                Type t = Type.GetTypeFromProgID("Outlook.Application");
                // A null type means the ProgID is not registered on the machine, and the method
                // stops with a resource message.
                if (t == null) { throw new InvalidOperationException(ResourceStrings.GetString(34615)); }
                outlook = Activator.CreateInstance(t);
                object ns = outlook.Invoke(ResourceStrings.GetString(34646), BindingFlags.GetProperty);
                object rootFolders = ns.Invoke(ResourceStrings.GetString(34638), BindingFlags.GetProperty);
                List<OutlookCalendarFolder> calendarFolders = new List<OutlookCalendarFolder>();
                // Recursion starts at depth 0 with an empty path, so top-level names appear
                // without a leading backslash.
                ParseFolders(calendarFolders, "", rootFolders, 0);
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(rootFolders);
                return calendarFolders;
            }
            finally { if (outlook != null) { Marshal.ReleaseComObject(outlook); } }
        }
        /// <summary>
        /// Iterates the children of `parent` using resource-named first and next members. Each
        /// child is released in the finally block before the next one is fetched, so one failing
        /// child is logged and skipped without stopping its siblings.
        /// </summary>
        private static void ParseFolders(List<OutlookCalendarFolder> calendarFolders, string path, object parent, int depth)
        {
            object item = parent.Invoke(ResourceStrings.GetString(34630), BindingFlags.InvokeMethod | BindingFlags.GetProperty);
            while (item != null)
            {
                try
                {
                    object type = item.Invoke("DefaultItemType", BindingFlags.GetProperty);
                    object name = item.Invoke("Name", BindingFlags.GetProperty);
                    // Only folders whose DefaultItemType is 1 are recorded, with their entry id as
                    // Id.
                    if ((int)type == 1)
                    {
                        object entryID = item.Invoke("EntryID", BindingFlags.GetProperty);
                        calendarFolders.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(path) ? name.ToString() : path + "\\" + (name == null ? null : name.ToString()), Id = entryID.ToString() });
                    }
                    object subFolders = item.Invoke("Folders", BindingFlags.GetProperty);
                    // Descends into recorded folders at any depth, but into other folders only at
                    // depths 0 and 1. For example, store "Mailbox" at depth 0 leads to depth 1,
                    // where a matching "Calendar" is recorded as "Mailbox\Calendar".
                    if ((int)type == 1 || depth <= 1) { ParseFolders(calendarFolders, string.IsNullOrEmpty(path) ? name.ToString() : path + "\\" + (name == null ? null : name.ToString()), subFolders, depth + 1); }
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception e) { ApplicationLog.WriteError(e); }
                finally { Marshal.ReleaseComObject(item); item = parent.Invoke(ResourceStrings.GetString(34452), BindingFlags.InvokeMethod | BindingFlags.GetProperty); }
            }
        }
        /// <summary>
        /// A late-bound member call on the object's runtime type, with the parameters passed
        /// through as given. Properties, methods and both combined are reached through
        /// bindingFlags.
        /// </summary>
        private static object Invoke(this object obj, string memberName, BindingFlags bindingFlags, params object[] parameters)
        {
            return obj.GetType().InvokeMember(memberName, bindingFlags, null, obj, parameters);
        }
    }
}
