/*
 * Runs the Exchange calendar plugin against the shared calendar server through a fresh plugin host
 * with a 30-day fetch window. Each test writes a timeline definition as JSON, loads it through the
 * host, and then drives one part of the plugin: the activity fetcher, the day-view loader, the
 * importer, the calendar service or the credential parsing. The tests check the groups, activities
 * and saved token state that come back. The collection attribute keeps these tests from running in
 * parallel with other tests that use the same server.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Plugins.Tests;

[Collection("calendar server")]
public class ExchangeCalendarTests
{
	private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
	private static readonly DateTime Today = CalendarServerFixture.Today;
	/// <summary>
	/// xUnit builds a new class instance for every test, so each test gets its own host and none
	/// shares timeline or token state with another.
	/// </summary>
	private readonly PluginHost host = TestHost.Start("""{ "CalendarEventFetchDurationInDays": 30 }""");

	/// <summary>
	/// Defaults give a token the fixture accepts and an expiry far in the future. WhenWritingNull
	/// drops null properties, so storedCache false leaves SerializedTokenCache out entirely rather
	/// than writing it as null. With storedCache true it is written as an empty array.
	/// </summary>
	private ExchangeCalendarTimeline Timeline(string token = CalendarServerFixture.GraphToken, string[] selectedCalendars = null, string validUntil = "2099-01-01T00:00:00Z", bool storedCache = true)
	{
		var path = Path.GetTempFileName();
		File.WriteAllText(path, JsonSerializer.Serialize(new
		{
			type = TypeName,
			displayName = "Work",
			properties = new { AccessToken = token, ValidUntilUtc = validUntil, SerializedTokenCache = storedCache ? new int[0] : null, SelectedCalendars = selectedCalendars },
		}, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
		return (ExchangeCalendarTimeline)host.LoadTimeline(path);
	}

	private Dictionary<Timeline, DayViewLoadResult> DayView(Timeline timeline, out Exception error)
	{
		var done = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
		// The single timeline is passed with a null entry, and the window runs 30 days back to
		// Today. TrySetResult means a second callback cannot throw.
		host.Registry.DayViewLoaders[TypeName].BeginLoad(new() { [timeline] = null }, Today.AddDays(-30), Today, (results, e) => done.TrySetResult((results, e)));
		// The timeout makes a loader that never calls back fail the test instead of hanging it.
		Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
		(var loaded, error) = done.Task.Result;
		return loaded;
	}

	[Fact]
	public void FetchGivesOneGroupPerRecentEventOfTheDefaultCalendarNewestFirst()
	{
		Assert.Contains(TypeName, host.Registry.SourceTypes.Keys);
		var groups = host.Registry.ActivityFetchers[TypeName].Enumerate(Timeline(), 0, 0, null, DefaultNodeBehavior.None).Cast<Group>().ToList();

		// The fetcher returns one group per event with the newest first, so Planning, two days
		// back, comes last.
		Assert.Equal(["Offsite", "Lunch", "Planning"], groups.Select(g => g.Activities.Single().Name));
		Assert.All(groups, g => Assert.Equal("Calendar", g.Name));
		var planning = groups[2].Activities.Single();
		Assert.Equal(("Work", Today.AddDays(-2).AddHours(9)), (planning.NodeName, planning.StartTime));
		Assert.StartsWith("Room 4" + Environment.NewLine + "Started ", planning.Annotation);
		// Splitting on the marker gives one more piece than it has occurrences. One "Started "
		// line yields two pieces, so 2 - 1 = 1.
		Assert.Equal(1, planning.Annotation.Split("Started ").Length - 1);
		Assert.Equal("Work", groups[1].NodeName);
	}

	[Fact]
	public void DayViewGivesTheSameGroupsWithoutTheStartedLine()
	{
		var results = DayView(Timeline(), out var error);

		Assert.Null(error);
		var activities = results.Values.Single().Activities.Cast<Group>().Select(g => g.Activities.Single()).ToList();
		// The day view lists the same events with the oldest first, and the annotation is only the
		// location, with no "Started" line.
		Assert.Equal(["Planning", "Offsite", "Lunch"], activities.Select(a => a.Name));
		Assert.Equal("Room 4", activities[0].Annotation);
	}

	[Fact]
	public void ARefusedTokenIsReportedByFetchAndDayView()
	{
		var timeline = Timeline("revoked-token");

		// ToList runs the whole enumeration inside Assert.Throws, so the refusal is caught whether
		// it surfaces on the call or during iteration.
		Assert.Throws<HttpRequestException>(() => host.Registry.ActivityFetchers[TypeName].Enumerate(timeline, 0, 0, null, DefaultNodeBehavior.None).ToList());
		var results = DayView(timeline, out var error);
		Assert.IsType<HttpRequestException>(error);
		// A failed load still reports the timeline as a key, but with a null result.
		Assert.Null(results[timeline]);
	}

	/// <summary>
	/// Imports the window from yesterday to Today. The factories create groups and activities
	/// registered for this timeline, and the identity function and TimeSpan.Zero are passed
	/// unchanged.
	/// </summary>
	private Activity[] Import(ExchangeCalendarTimeline timeline) => ExchangeCalendarImporter.GetEvents(timeline, () => host.Registry.Create<Group>(timeline),
		() => host.Registry.Create<Activity>(timeline), Today.AddDays(-1), Today, host.Services.GetRequiredService<Office365CalendarService>(), p => p, TimeSpan.Zero);

	[Fact]
	public void ImporterGroupsADaysEventsPerSelectedCalendar()
	{
		var activities = Import(Timeline(selectedCalendars: ["main", "other"]));

		Assert.Equal(["Offsite", "Lunch", "Night shift @ Plant (Ops)"], activities.Select(a => a.DisplayName));
		// Offsite fills the whole day from midnight to midnight and is not active. Lunch, which
		// has hours, is active.
		Assert.Equal((Today.AddDays(-1), Today, false), (activities[0].StartTime, activities[0].EndTime, activities[0].IsActive));
		Assert.Equal((Today.AddDays(-1).AddHours(12), Today.AddDays(-1).AddHours(13), true), (activities[1].StartTime, activities[1].EndTime, activities[1].IsActive));
		// The night shift starts at 22:00 and ends at the range end, Today at midnight.
		Assert.Equal((Today.AddDays(-1).AddHours(22), Today), (activities[2].StartTime, activities[2].EndTime));
		// Each selected calendar becomes its own group, with its own name and colour.
		Assert.Equal(("Calendar", 0x1E90FF), (activities[0].Group.DisplayName, activities[0].Group.Color));
		Assert.Equal(("Other", 0x7FBA00), (activities[2].Group.DisplayName, activities[2].Group.Color));
	}

	[Fact]
	public void ImporterPutsTheDefaultCalendarIntoOneMainGroupWhenNoneIsSelected()
	{
		var activities = Import(Timeline());

		Assert.Equal(["Offsite", "Lunch"], activities.Select(a => a.DisplayName));
		// With no selection, every event goes into one group named "Important" rather than
		// "Calendar".
		Assert.All(activities, a => Assert.Equal("Important", a.Group.DisplayName));
	}

	[Fact]
	public void ImporterNeedsAuthentication()
	{
		// A timeline created straight from the registry has no token properties, so the importer
		// throws a plain Exception with this message.
		var timeline = (ExchangeCalendarTimeline)host.Registry.Create(TypeName, TypeName);

		Assert.Equal("No authentication is set.", Assert.Throws<Exception>(() => Import(timeline)).Message);
	}

	[Fact]
	public async Task AValidTokenIsUsedAsIsAndSavedWithTheStoredTimestamp()
	{
		var timeline = Timeline();
		// The token is cleared so the test can see it restored from the stored cache, which is
		// still valid.
		timeline.AccessToken = null;

		var calendars = await host.Services.GetRequiredService<Office365CalendarService>().GetCalendars(timeline);

		Assert.Equal(["main", "other"], calendars.Select(c => c.Id));
		Assert.Equal(CalendarServerFixture.GraphToken, timeline.AccessToken);
		var saved = host.Services.GetRequiredService<TimelinesMessageClient>().Saved[timeline.TimelineKey];
		// The save keeps the timeline's own timestamp rather than producing a new one.
		Assert.Equal(saved.Timestamp, timeline.Timestamp);
		Assert.Equal(CalendarServerFixture.GraphToken, saved.Properties[nameof(ExchangeCalendarTimeline.AccessToken)]);
	}

	[Fact]
	public async Task ATimelineThatNeverStoredATokenCacheIsUsedAndSavedWithoutOne()
	{
		var timeline = Timeline(storedCache: false);

		Assert.Equal(["main", "other"], (await host.Services.GetRequiredService<Office365CalendarService>().GetCalendars(timeline)).Select(c => c.Id));
		// Calendars are still listed, and the cache stays null after the save.
		Assert.Null(timeline.SerializedTokenCache);
	}

	[Fact]
	public void AnUnparsableStoredExpiryReadsAsExpired()
	{
		var credentials = new Office365Credentials();
		credentials.SetGlobalCredentialsFromTimelineOptions(Timeline(validUntil: "soon"));

		// An expiry that cannot be parsed becomes DateTimeOffset.MinValue, so it always reads as
		// expired.
		Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
	}

	[Fact]
	public void ItemTimesAreInTheMailboxTimeZoneAndClippedToTheRange()
	{
		var day = new DateTime(2026, 12, 14);
		CalendarItem Item(int startHour, int endHour) => new()
		{
			Start = new DateTimeTimeZone { DateTime = day.AddHours(startHour), TimeZone = "UTC" },
			End = new DateTimeTimeZone { DateTime = day.AddHours(endHour), TimeZone = "UTC" },
		};
		// On this winter day Berlin is one hour ahead of UTC.
		var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

		// 9:00–10:00 UTC becomes 10:00–11:00 local, which lies inside the full-day range.
		Assert.Equal(new CalendarItemTimes(day.AddHours(10), day.AddHours(11)), CalendarItemService.GetTimes(Item(9, 10), berlin, day, day.AddDays(1)));
		// The item runs from 21:00 the previous day UTC to 08:00 UTC, which is 22:00 to 09:00
		// local. Its start is clipped to the range start at 08:00, leaving 08:00–09:00.
		Assert.Equal(new CalendarItemTimes(day.AddHours(8), day.AddHours(9)), CalendarItemService.GetTimes(Item(-3, 8), berlin, day.AddHours(8), day.AddHours(12)));
		// 12:00 UTC becomes 13:00 local, which is exactly the range end, so nothing is left and
		// the result is null.
		Assert.Null(CalendarItemService.GetTimes(Item(12, 13), berlin, day, day.AddHours(13)));
	}
}
