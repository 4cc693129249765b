using ClientPlugins.GoogleCalendar.Core;

using Finkit.ManicTime.Plugins.Timelines;

using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	using O = ClientPlugins.GoogleCalendar.opt;

	/// <summary>
	/// Timeline whose settings live in the base Properties bag, keyed by the O option keys, so they
	/// persist with the timeline.
	/// </summary>
	public class GoogleCalendarTimeline : Timeline
	{
		public int GroupColor
		{
			// Reads return the type's default when the key is absent: 0 here, null for
			// CalendarsToShow.
			get => GetPropertyValueOrDefault<int>(O.groupColor.key);
			set => Properties[O.groupColor.key] = value;
		}

		public string[] CalendarsToShow
		{
			get => GetPropertyValueOrDefault<string[]>(O.calendarsToShow.key);
			set => Properties[O.calendarsToShow.key] = value;
		}

		public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
