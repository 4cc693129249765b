/*
 * Extends Timeline with two settings kept in its Properties dictionary: the selected Outlook
 * calendars and a flag for using categories. When nothing is stored, each getter builds a default
 * and writes it back through its setter before returning it.
 */
using System;
using System.Collections.Generic;

using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                // The property key comes from ResourceStrings by number rather than from a
                // literal.
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(ResourceStrings.GetString(33601));
                if (outlookCalendars == null)
                {
                    // A missing list becomes an empty one, assigned through the setter, so callers
                    // never receive null.
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }
                return outlookCalendars;
            }
            set { Properties[ResourceStrings.GetString(32967)] = value; }
        }

        public bool UseCategories
        {
            get
            {
                var value = GetPropertyValueOrDefault<bool?>(ResourceStrings.GetString(32863));
                // A stored value is returned as is, including a stored false.
                if (value.HasValue)
                    return value.GetValueOrDefault();

                // When nothing is stored, the default is taken from ConstantPool (non-zero means
                // true) and saved through the setter.
                return UseCategories = ConstantPool.GetInt(2) != 0;
            }
            set { Properties[ResourceStrings.GetString(32841)] = value; }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
