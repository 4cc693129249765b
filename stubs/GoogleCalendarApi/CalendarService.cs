// Stand-in for Google.Apis.Calendar.v3, which is not served here: the calendar list, events and
// colours calls that the Google calendar part makes, built on Google.Apis's service and request
// base classes. The address is the setting GOOGLE_CALENDAR_BASE_ADDRESS (an environment variable),
// by default the public one.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
	public class CalendarService : BaseClientService
	{
		public static class Scope
		{
			public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
		}

		public CalendarService(Initializer initializer) : base(initializer)
		{
			CalendarList = new CalendarListResource(this);
			Events = new EventsResource(this);
			Colors = new ColorsResource(this);
		}

		public override string Name => "calendar";

		public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_ADDRESS") ?? "https://www.googleapis.com/calendar/v3/";

		public override string BasePath => "calendar/v3/";

		public override IList<string> Features => [];

		public CalendarListResource CalendarList { get; }

		public EventsResource Events { get; }

		public ColorsResource Colors { get; }
	}

	public abstract class CalendarRequest<TResponse>(IClientService service, string restPath) : ClientServiceRequest<TResponse>(service)
	{
		/// <summary>
		/// Every request in this stub reports the method name get, even the list requests, which
		/// the library names list.
		/// </summary>
		public override string MethodName => "get";

		public override string HttpMethod => "GET";

		public override string RestPath => restPath;

		protected void AddParameter(string name, string type, bool isRequired = false) =>
			RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = isRequired });
	}

	public class CalendarListResource(IClientService service)
	{
		public ListRequest List() => new(service);

		public class ListRequest : CalendarRequest<CalendarList>
		{
			public ListRequest(IClientService service) : base(service, "users/me/calendarList")
			{
				InitParameters();
			}
		}
	}

	public class ColorsResource(IClientService service)
	{
		public GetRequest Get() => new(service);

		public class GetRequest : CalendarRequest<Colors>
		{
			public GetRequest(IClientService service) : base(service, "colors")
			{
				InitParameters();
			}
		}
	}

	public class EventsResource(IClientService service)
	{
		public ListRequest List(string calendarId) => new(service, calendarId);

		public class ListRequest : CalendarRequest<Events>
		{
			/// <summary>
			/// Only these five parameters are registered, so this stub's events request can't send
			/// the library's other ones, such as maxResults, q or orderBy.
			/// </summary>
			public ListRequest(IClientService service, string calendarId) : base(service, "calendars/{calendarId}/events")
			{
				CalendarId = calendarId;
				InitParameters();
				AddParameter("calendarId", "path", true);
				AddParameter("timeMin", "query");
				AddParameter("timeMax", "query");
				AddParameter("singleEvents", "query");
				AddParameter("pageToken", "query");
			}

			[RequestParameter("calendarId", RequestParameterType.Path)]
			public string CalendarId { get; }

			[RequestParameter("timeMin", RequestParameterType.Query)]
			public string TimeMinRaw { get; private set; }

			[RequestParameter("timeMax", RequestParameterType.Query)]
			public string TimeMaxRaw { get; private set; }

			[RequestParameter("singleEvents", RequestParameterType.Query)]
			public bool? SingleEvents { get; set; }

			[RequestParameter("pageToken", RequestParameterType.Query)]
			public string PageToken { get; set; }

			public DateTimeOffset? TimeMinDateTimeOffset
			{
				get => TimeMinRaw == null ? null : DateTimeOffset.Parse(TimeMinRaw);
				set => TimeMinRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
			}

			public DateTimeOffset? TimeMaxDateTimeOffset
			{
				get => TimeMaxRaw == null ? null : DateTimeOffset.Parse(TimeMaxRaw);
				set => TimeMaxRaw = value?.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
			}
		}
	}
}

namespace Google.Apis.Calendar.v3.Data
{
	using Newtonsoft.Json;

	public class CalendarList : IDirectResponseSchema
	{
		[JsonProperty("items")] public IList<CalendarListEntry> Items { get; set; }
		[JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
		public string ETag { get; set; }
	}

	public class CalendarListEntry
	{
		[JsonProperty("id")] public string Id { get; set; }
		[JsonProperty("summary")] public string Summary { get; set; }
		[JsonProperty("description")] public string Description { get; set; }
		[JsonProperty("backgroundColor")] public string BackgroundColor { get; set; }
		[JsonProperty("colorId")] public string ColorId { get; set; }
	}

	public class Events : IDirectResponseSchema
	{
		[JsonProperty("items")] public IList<Event> Items { get; set; }
		[JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
		public string ETag { get; set; }
	}

	/// <summary>
	/// This stub's Event maps only these six fields, while the library's Event has many more
	/// (status, attendees, colorId and others), which are dropped here when a response is read.
	/// </summary>
	public class Event
	{
		[JsonProperty("id")] public string Id { get; set; }
		[JsonProperty("summary")] public string Summary { get; set; }
		[JsonProperty("location")] public string Location { get; set; }
		[JsonProperty("description")] public string Description { get; set; }
		[JsonProperty("start")] public EventDateTime Start { get; set; }
		[JsonProperty("end")] public EventDateTime End { get; set; }
	}

	/// <summary>
	/// An all-day event has a date ("yyyy-MM-dd"), a timed one an RFC 3339 date and time.
	/// </summary>
	public class EventDateTime
	{
		[JsonProperty("date")] public string Date { get; set; }
		[JsonProperty("dateTime")] public string DateTimeRaw { get; set; }

		/// <summary>
		/// This property is read-only in this stub, where the library's DateTimeDateTimeOffset can
		/// also be set.
		/// </summary>
		[JsonIgnore]
		public DateTimeOffset? DateTimeDateTimeOffset => DateTimeRaw == null ? null : DateTimeOffset.Parse(DateTimeRaw, System.Globalization.CultureInfo.InvariantCulture);
	}

	public class Colors : IDirectResponseSchema
	{
		[JsonProperty("calendar")] public IDictionary<string, ColorDefinition> Calendar { get; set; }
		[JsonProperty("event")] public IDictionary<string, ColorDefinition> Event { get; set; }
		public string ETag { get; set; }
	}

	public class ColorDefinition
	{
		[JsonProperty("background")] public string Background { get; set; }
		[JsonProperty("foreground")] public string Foreground { get; set; }
	}
}
