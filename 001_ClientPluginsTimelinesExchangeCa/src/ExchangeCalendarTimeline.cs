/*
 * Exposes the calendar timeline's settings as typed properties over the base class's Properties
 * dictionary. Each getter reads the value stored under the property's own name and falls back to
 * the type's default. Each setter writes the value back under that same name.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarTimeline : Timeline
	{
		public int Color
		{
			// The key comes from nameof, so renaming a property changes its key, and values stored
			// under the old name are no longer read.
			get => GetPropertyValueOrDefault<int>(nameof(Color));
			set => Properties[nameof(Color)] = value;
		}

		public string AccessToken
		{
			get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
			set => Properties[nameof(AccessToken)] = value;
		}

		/// <summary>
		/// Kept as int[] rather than byte[], so callers convert when moving cache bytes in or out.
		/// </summary>
		public int[] SerializedTokenCache
		{
			get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
			set => Properties[nameof(SerializedTokenCache)] = value;
		}

		/// <summary>
		/// Stored as a string; parsing it into a time is left to the caller.
		/// </summary>
		public string ValidUntilUtc
		{
			get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
			set => Properties[nameof(ValidUntilUtc)] = value;
		}

		public string SerializedTokenCacheFormat
		{
			get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
			set => Properties[nameof(SerializedTokenCacheFormat)] = value;
		}

		public string ExchangeCalendarId
		{
			get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
			set => Properties[nameof(ExchangeCalendarId)] = value;
		}

		public string[] SelectedCalendars
		{
			get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
			set => Properties[nameof(SelectedCalendars)] = value;
		}

		public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
