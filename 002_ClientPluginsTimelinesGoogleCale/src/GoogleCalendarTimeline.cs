/*
 * Timeline subclass that keeps its group color and the list of calendars to show in the inherited
 * Properties store, under keys taken from the O options alias, so both settings live with the
 * timeline's other properties.
 */
using ClientPlugins.GoogleCalendar.Core;

using Finkit.ManicTime.Plugins.Timelines;

using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	using O = ClientPlugins.GoogleCalendar.Options;

	public class GoogleCalendarTimeline : Timeline
	{
		public int GroupColor
		{
			get => GetPropertyValueOrDefault<int>(O.GroupColor.Key);
			set => Properties[O.GroupColor.Key] = value;
		}

		public string[] CalendarsToShow
		{
			get => GetPropertyValueOrDefault<string[]>(O.CalendarsToShow.Key);
			set => Properties[O.CalendarsToShow.Key] = value;
		}

		/// <summary>
		/// Passes every argument straight to the Timeline base constructor and adds no state of its
		/// own.
		/// </summary>
		public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
