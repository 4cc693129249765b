/*
 * Runs the Google calendar plugin against the shared calendar server. The constructor starts a
 * host with an empty config and its own data folder. It then plants two stored sign-ins in the
 * plugin's content folder: "test-key" holds the token the fixture accepts, and "revoked-key" holds
 * one the server refuses and cannot refresh. Timelines are written as JSON under "test-key" with a
 * list of calendar ids, so each test chooses its calendars and, by changing the key, its token.
 * The tests then drive the fetcher, the day-view loader, the importer, the editing wizard and the
 * service's colour cache.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Example;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Plugins.Tests;

[Collection("calendar server")]
public class GoogleCalendarTests
{
	private const string TypeName = GoogleCalendarPlugin.TimelineTypeName;
	private static readonly DateTime Today = CalendarServerFixture.Today;
	private readonly PluginHost host;
	private readonly string folder;

	public GoogleCalendarTests()
	{
		host = TestHost.Start("{}", out folder);
		// A finished sign-in leaves the token in the plugin's content folder under the timeline's key.
		var content = Directory.CreateDirectory(Path.Combine(folder, "Plugins", "ClientPlugins.Timelines.GoogleCalendar")).FullName;
		// Google's FileDataStore reads a stored token from a file named after the TokenResponse
		// type's full name followed by a dash and the key. The very long expires_in keeps the
		// token from being treated as expired.
		File.WriteAllText(Path.Combine(content, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-test-key"), JsonSerializer.Serialize(new Dictionary<string, object>
		{
			["access_token"] = CalendarServerFixture.GoogleToken, ["token_type"] = "Bearer", ["expires_in"] = 3153600000L,
			["refresh_token"] = "refresh", ["Issued"] = DateTime.UtcNow, ["IssuedUtc"] = DateTime.UtcNow,
		}));
		// A revoked sign-in: the server refuses its token, and there is nothing to refresh it with.
		File.WriteAllText(Path.Combine(content, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-revoked-key"), JsonSerializer.Serialize(new Dictionary<string, object>
		{
			["access_token"] = "revoked", ["token_type"] = "Bearer", ["expires_in"] = 3153600000L, ["Issued"] = DateTime.UtcNow, ["IssuedUtc"] = DateTime.UtcNow,
		}));
	}

	private GoogleCalendarTimeline Timeline(params string[] calendars)
	{
		// Each timeline gets a unique file name, but all of them share the key "test-key" and so
		// the same token.
		var path = Path.Combine(folder, Guid.NewGuid() + ".json");
		File.WriteAllText(path, JsonSerializer.Serialize(new { type = TypeName, timelineKey = "test-key", properties = new { CalendarsToShow = calendars } }));
		return (GoogleCalendarTimeline)host.LoadTimeline(path);
	}

	/// <summary>
	/// Returns whole days since DateTime's zero point. Integer division truncates, so any time on a
	/// given day gives the same number as that day's midnight.
	/// </summary>
	private static int Day(DateTime date) => (int)(date.Ticks / TimeSpan.TicksPerDay);

	/// <summary>
	/// Builds a compact line for each activity so that group, colour, times and active state can
	/// all be compared at once. The colour is printed as six hex digits, and " inactive" is added
	/// only when IsActive is false.
	/// </summary>
	private static string Describe(Activity a) => $"{a.Group.DisplayName}#{a.Group.Color:X6} {a.DisplayName} {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}{(a.IsActive ? "" : " inactive")}";

	private List<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> DayView(params Timeline[] timelines)
	{
		var calls = new ConcurrentQueue<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
		// The loader may answer each timeline in its own callback, so the test waits for one
		// signal per timeline. The queue takes callbacks that may arrive on different threads.
		var done = new CountdownEvent(timelines.Length);
		host.Registry.DayViewLoaders[TypeName].BeginLoad(timelines.ToDictionary(t => t, t => (object)null), Today.AddDays(-1), Today, (results, error) =>
		{
			calls.Enqueue((results, error));
			done.Signal();
		});
		Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
		return calls.ToList();
	}

	[Fact]
	public void FetchGivesEachDaysEventsPerCalendarNewestDayFirst()
	{
		Assert.Contains(TypeName, host.Registry.SourceTypes.Keys);
		var activities = host.Registry.ActivityFetchers[TypeName].Enumerate(Timeline("work", "home"), Day(Today.AddDays(-2)), Day(Today.AddDays(-1)), null, DefaultNodeBehavior.None);

		var d1 = Today.AddDays(-1).Day;
		var d2 = Today.AddDays(-2).Day;
		// The newest day comes first. Late deploy crosses midnight, so it appears once on each
		// day, cut at midnight.
		Assert.Equal([
			$"Work#9FE1E7 Release {d1:00} 00:00-{Today.Day:00} 00:00 inactive",
			$"Home#F83A22 Groceries {d1:00} 18:00-{d1:00} 23:00",
			$"Work#9FE1E7 Standup (Room 4) {d1:00} 09:00-{d1:00} 10:00",
			$"Work#9FE1E7 Late deploy {d1:00} 00:00-{d1:00} 01:00",
			$"Work#9FE1E7 Late deploy {d2:00} 22:00-{d1:00} 00:00",
		], activities.Select(Describe));
	}

	[Fact]
	public void DayViewGivesTheEventsOfTheWindow()
	{
		var (results, error) = DayView(Timeline("work", "home")).Single();

		Assert.Null(error);
		// The window covers only yesterday, so Late deploy shows just its piece after midnight.
		// Events come in start order.
		Assert.Equal(["Late deploy", "Release", "Standup (Room 4)", "Groceries"], results.Values.Single().Activities.Select(a => a.DisplayName));
	}

	[Fact]
	public void AnUnknownCalendarIsReportedForItsTimelineAlone()
	{
		var unknown = Timeline("no-such-calendar");
		var known = Timeline("home");

		var calls = DayView(unknown, known);

		// The failing timeline is reported in a callback of its own, which does not stop the known
		// timeline from loading.
		var failed = Assert.Single(calls, c => c.Error != null);
		Assert.Null(failed.Results[unknown]);
		Assert.Contains("NotFound", failed.Error.GetBaseException().Message);
		Assert.Equal(["Groceries"], calls.Single(c => c.Error == null).Results[known].Activities.Select(a => a.DisplayName));
		// ThrowsAny is used because the test does not fix the exact exception type the fetcher
		// raises.
		Assert.ThrowsAny<Exception>(() => host.Registry.ActivityFetchers[TypeName].Enumerate(unknown, Day(Today), Day(Today), null, DefaultNodeBehavior.None).ToList());
	}

	[Fact]
	public void ImporterKeepsEventsRunningIntoTheDayAndClipsThem()
	{
		var timeline = Timeline("work");
		var importer = host.Services.GetRequiredService<GoogleCalendarImporter>();
		Activity[] Import(DateTime from, DateTime to) => importer.GetEvents("test-key", () => host.Registry.Create<Group>(timeline),
			() => host.Registry.Create<Activity>(timeline), ["work"], from, to);

		var yesterday = Import(Today.AddDays(-1), Today);
		// An event that lies outside the range is left out.
		Assert.DoesNotContain(yesterday, a => a.DisplayName == "Tomorrow");
		var lateDeploy = yesterday.Single(a => a.DisplayName == "Late deploy");
		// Late deploy starts before the range, so its start is clipped to the range start.
		Assert.Equal((Today.AddDays(-1), Today.AddDays(-1).AddHours(1)), (lateDeploy.StartTime, lateDeploy.EndTime));

		var dayBefore = Import(Today.AddDays(-2), Today.AddDays(-1)).Single();
		// Seen from the earlier day, only the part before midnight remains, and it ends at the
		// range end.
		Assert.Equal((Today.AddDays(-2).AddHours(22), Today.AddDays(-1)), (dayBefore.StartTime, dayBefore.EndTime));
	}

	[Fact]
	public void EditingATimelineWhoseCalendarListFailsShowsTheError()
	{
		var timeline = Timeline("work");
		// Under the revoked key, listing the calendars fails.
		timeline.TimelineKey = "revoked-key";
		var wizard = (AddGoogleCalendarTimelineViewModel)host.Registry.AddTimelineViewModelFactories[TypeName]();
		wizard.State = new TimelineEditorWizardState { EditedTimeline = timeline };

		// The wizard loads the calendar list in the background, so the test polls for up to ten
		// seconds until Error is set.
		wizard.OnViewLoaded(false);

		Assert.True(SpinWait.SpinUntil(() => wizard.Error != null, TimeSpan.FromSeconds(10)));
		Assert.False(wizard.ConnectionSuccessful);
	}

	[Fact]
	public async Task CalendarColoursAreFetchedOnce()
	{
		var service = host.Services.GetRequiredService<GoogleCalendarService>();

		await service.GetCalendarEvents("test-key", Today.AddDays(-1), Today, ["home"]);
		var colors = service.CalendarColors;
		await service.GetCalendarEvents("test-key", Today.AddDays(-1), Today, ["home"]);

		Assert.Equal("#ac725e", colors["1"].Background);
		// The second request reuses the dictionary instance from the first, so the colours are
		// fetched only once.
		Assert.Same(colors, service.CalendarColors);
	}
}
