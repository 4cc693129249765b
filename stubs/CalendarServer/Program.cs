// Stand-in for Microsoft Graph (v1.0) and the Google Calendar API (v3): serves the calendar calls
// that the Exchange and Google calendar plugins make, from a JSON data file of calendars and events.
// Usage: CalendarServer PORT DATA.json
using System.Globalization;
using System.Text.Json.Nodes;

var port = int.Parse(args[0]);
var data = JsonNode.Parse(File.ReadAllText(args[1]))!;
var pageSize = (int?)data["pageSize"];

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

var graph = data["graph"]!;
var google = data["google"]!;

// A request without the data file's bearer token is refused.
app.Use(async (context, next) =>
{
	var token = context.Request.Path.StartsWithSegments("/v1.0") ? (string?)graph["token"] : (string?)google["token"];
	if (context.Request.Headers.Authorization != $"Bearer {token}")
	{
		context.Response.StatusCode = 401;
		await context.Response.WriteAsJsonAsync(new { error = new { code = 401, message = "Unauthorized" } });
		return;
	}
	await next();
});

JsonArray Calendars(JsonNode api) => api["calendars"]!.AsArray();
JsonNode? Calendar(JsonNode api, string id) => Calendars(api).FirstOrDefault(c => (string?)c!["id"] == id);

// Events that overlap the window, ordered by start, one page from the offset in the page token.
(List<JsonNode> Page, string? Next) Select(IEnumerable<JsonNode> events, Func<JsonNode, (DateTimeOffset Start, DateTimeOffset End)> times,
	DateTimeOffset from, DateTimeOffset to, string? pageToken, int size)
{
	var selected = events.Select(e => (Event: e, Times: times(e)))
		.Where(e => e.Times.Start < to && e.Times.End > from)
		.OrderBy(e => e.Times.Start)
		.Select(e => e.Event)
		.ToList();
	var offset = pageToken is null ? 0 : int.Parse(pageToken);
	var page = selected.Skip(offset).Take(size).ToList();
	return (page, offset + size < selected.Count ? (offset + size).ToString() : null);
}

DateTimeOffset GraphTime(JsonNode e, string which)
{
	var local = DateTime.Parse((string)e[which]!, CultureInfo.InvariantCulture);
	var zone = TimeZoneInfo.FindSystemTimeZoneById((string?)e["timeZone"] ?? "UTC");
	return new DateTimeOffset(local, zone.GetUtcOffset(local));
}

DateTimeOffset GoogleTime(JsonNode e, string which) => e["date"] is { } date
	? new DateTimeOffset(DateTime.Parse((string)date!, CultureInfo.InvariantCulture).AddDays(which == "end" ? 1 : 0))
	: DateTimeOffset.Parse((string)e[which]!, CultureInfo.InvariantCulture);

app.MapGet("/v1.0/me/calendars", () => new
{
	value = Calendars(graph).Select(c => new { id = (string?)c!["id"], name = (string?)c["name"], hexColor = (string?)c["hexColor"], isDefaultCalendar = (bool?)c["isDefaultCalendar"] ?? false }),
});

// Graph gives calendarView times in UTC unless a Prefer: outlook.timezone header asks otherwise;
// this stub always answers in each event's own zone and ignores that header.
app.MapGet("/v1.0/me/calendars/{id}/calendarView", (HttpRequest request, string id, string startDateTime, string endDateTime) =>
{
	if (Calendar(graph, id) is not { } calendar)
		return Results.NotFound(new { error = new { code = "ErrorItemNotFound", message = "The calendar does not exist." } });
	var query = request.Query;
	var (page, next) = Select(calendar["events"]!.AsArray()!, e => (GraphTime(e, "start"), GraphTime(e, "end")),
		DateTimeOffset.Parse(startDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
		DateTimeOffset.Parse(endDateTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
		query["$skip"], int.TryParse(query["$top"], out var top) ? top : pageSize ?? 10);
	var nextLink = next is null ? null
		: $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(startDateTime)}&endDateTime={Uri.EscapeDataString(endDateTime)}&$skip={next}";
	return Results.Json(new Dictionary<string, object?>
	{
		["value"] = page.Select(e => new
		{
			id = (string?)e["id"],
			subject = (string?)e["subject"],
			location = new { displayName = (string?)e["location"] ?? "" },
			categories = e["categories"]?.AsArray().Select(c => (string?)c) ?? [],
			isAllDay = (bool?)e["isAllDay"] ?? false,
			start = new { dateTime = (string?)e["start"], timeZone = (string?)e["timeZone"] ?? "UTC" },
			end = new { dateTime = (string?)e["end"], timeZone = (string?)e["timeZone"] ?? "UTC" },
		}),
		["@odata.nextLink"] = nextLink,
	});
});

app.MapGet("/v1.0/me/mailboxSettings/timeZone", () => new { value = (string?)graph["timeZone"] ?? "UTC" });

// The list always comes in one piece with no nextPageToken, while the real calendarList is paged.
app.MapGet("/calendar/v3/users/me/calendarList", () => new
{
	kind = "calendar#calendarList",
	items = Calendars(google).Select(c => new
	{
		kind = "calendar#calendarListEntry",
		id = (string?)c!["id"],
		summary = (string?)c["summary"],
		description = (string?)c["description"],
		backgroundColor = (string?)c["backgroundColor"],
		colorId = (string?)c["colorId"],
	}),
});

// The stub ignores singleEvents and serves each stored event once as it stands, whereas Google
// expands recurring events into instances. Items here always come ordered by start, which Google
// promises only when orderBy asks for it.
app.MapGet("/calendar/v3/calendars/{calendarId}/events", (HttpRequest request, string calendarId, string timeMin, string timeMax) =>
{
	if (Calendar(google, calendarId) is not { } calendar)
		return Results.Json(new { error = new { code = 404, message = "Not Found", errors = new[] { new { domain = "global", reason = "notFound", message = "Not Found" } } } },
			statusCode: 404);
	var query = request.Query;
	var (page, next) = Select(calendar["events"]!.AsArray()!, e => (GoogleTime(e, "start"), GoogleTime(e, "end")),
		DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture), DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture),
		query["pageToken"], int.TryParse(query["maxResults"], out var max) ? max : pageSize ?? 250);
	object Time(JsonNode e, string which) => e["date"] is { } date
		? new { date = which == "end" ? DateTime.Parse((string)date!, CultureInfo.InvariantCulture).AddDays(1).ToString("yyyy-MM-dd") : (string?)date }
		: new { dateTime = (string?)e[which] };
	return Results.Json(new
	{
		kind = "calendar#events",
		summary = (string?)calendar["summary"],
		nextPageToken = next,
		items = page.Select(e => new
		{
			kind = "calendar#event",
			id = (string?)e["id"],
			summary = (string?)e["summary"],
			location = (string?)e["location"],
			description = (string?)e["description"],
			start = Time(e, "start"),
			end = Time(e, "end"),
		}),
	});
});

app.MapGet("/calendar/v3/colors", () => new
{
	kind = "calendar#colors",
	calendar = google["colors"],
	@event = google["eventColors"] ?? new JsonObject(),
});

app.Run();
