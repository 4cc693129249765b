/*
 * Starts the calendar server as a separate dotnet process once for a whole test collection, and
 * stops it in Dispose. The constructor writes the data file to a fresh temporary folder, takes a
 * free loopback port and finds the server's built dll beside the test build. It starts the server
 * with the port and data path, then waits until the port accepts connections. Only after that does
 * it set the two base-address variables; the stubbed CalendarService reads
 * GOOGLE_CALENDAR_BASE_ADDRESS each time BaseUri is asked for.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// xUnit builds one CalendarServerFixture for all test classes marked with this collection name and
/// doesn't run those classes in parallel with each other, so they share one server process.
/// </summary>
[CollectionDefinition("calendar server")]
public class CalendarServerCollection : ICollectionFixture<CalendarServerFixture>
{
}

/// <summary>
/// Runs the stand-in calendar server on a data file of events around today, and points the
/// plugins' Graph and Google addresses at it.
/// </summary>
public sealed class CalendarServerFixture : IDisposable
{
	public const string GraphToken = "test-graph-token";
	public const string GoogleToken = "test-google-token";
	/// <summary>
	/// This is set once, when the type is first used, so the data's event times and the tests'
	/// expectations rest on the same day even if a run passes midnight.
	/// </summary>
	public static readonly DateTime Today = DateTime.Today;
	private readonly Process server;

	public CalendarServerFixture()
	{
		var folder = Directory.CreateTempSubdirectory("calendar-server").FullName;
		var dataPath = Path.Combine(folder, "data.json");
		File.WriteAllText(dataPath, JsonSerializer.Serialize(Data()));
		var port = FreePort();
		var root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "Plugins.sln")))
			root = Path.GetDirectoryName(root)!;
		// The test build lands in a folder such as bin/Debug/net10.0, so the parent's name (Debug
		// here) is the configuration, and the server dll is taken from that same configuration's
		// output.
		var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
		var serverDll = Path.Combine(root, "stubs", "CalendarServer", "bin", configuration, "net10.0", "CalendarServer.dll");
		server = Process.Start(new ProcessStartInfo("dotnet", [serverDll, port.ToString(), dataPath]) { RedirectStandardOutput = true })!;
		var deadline = DateTime.UtcNow.AddSeconds(30);
		// Polls every 100 ms for up to 30 seconds, and gives up early if the server process has
		// already exited.
		while (!Listening(port))
		{
			if (DateTime.UtcNow > deadline || server.HasExited)
				throw new InvalidOperationException("The calendar server did not start.");
			Thread.Sleep(100);
		}
		Environment.SetEnvironmentVariable("GRAPH_BASE_ADDRESS", $"http://127.0.0.1:{port}/v1.0/");
		Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_ADDRESS", $"http://127.0.0.1:{port}/calendar/v3/");
	}

	/// <summary>
	/// At writes local wall time with no offset, so At(-2, 9) is nine o'clock two days before
	/// today; GoogleAt writes the same time with the machine's offset appended through zzz, such as
	/// +01:00.
	/// </summary>
	private static string At(int days, int hours) => Today.AddDays(days).AddHours(hours).ToString("yyyy-MM-dd'T'HH:mm:ss");

	private static string GoogleAt(int days, int hours) => Today.AddDays(days).AddHours(hours).ToString("yyyy-MM-dd'T'HH:mm:sszzz");

	/// <summary>
	/// The events sit on edges: e4 lies 400 days back, o1 and w3 cross midnight, e3 and w2 are
	/// all-day (w2 by date alone) and w4 falls on today. The home calendar's colorId 9 has no entry
	/// in colors, which defines only 1.
	/// </summary>
	private static object Data() => new
	{
		pageSize = 2,
		graph = new
		{
			token = GraphToken,
			timeZone = "UTC",
			calendars = new object[]
			{
				new
				{
					id = "main", name = "Calendar", hexColor = "#1E90FF", isDefaultCalendar = true,
					events = new object[]
					{
						new { id = "e1", subject = "Planning", location = "Room 4", categories = new[] { "Work", "Team" }, start = At(-2, 9), end = At(-2, 10) },
						new { id = "e2", subject = "Lunch", location = "", categories = new string[0], start = At(-1, 12), end = At(-1, 13) },
						new { id = "e3", subject = "Offsite", isAllDay = true, start = At(-1, 0), end = At(0, 0) },
						new { id = "e4", subject = "Old", start = At(-400, 9), end = At(-400, 10) },
					},
				},
				new
				{
					id = "other", name = "Other", hexColor = "", isDefaultCalendar = false,
					events = new object[] { new { id = "o1", subject = "Night shift", location = "Plant", categories = new[] { "Ops" }, start = At(-1, 22), end = At(0, 2) } },
				},
			},
		},
		google = new
		{
			token = GoogleToken,
			colors = new Dictionary<string, object> { ["1"] = new { background = "#ac725e", foreground = "#1d1d1d" } },
			calendars = new object[]
			{
				new
				{
					id = "work", summary = "Work", backgroundColor = "#9fe1e7", colorId = "1",
					events = new object[]
					{
						new { id = "w1", summary = "Standup", location = "Room 4", start = GoogleAt(-1, 9), end = GoogleAt(-1, 10) },
						new { id = "w2", summary = "Release", date = Today.AddDays(-1).ToString("yyyy-MM-dd") },
						new { id = "w3", summary = "Late deploy", start = GoogleAt(-2, 22), end = GoogleAt(-1, 1) },
						new { id = "w4", summary = "Tomorrow", start = GoogleAt(0, 9), end = GoogleAt(0, 10) },
					},
				},
				new
				{
					id = "home", summary = "Home", backgroundColor = "#f83a22", colorId = "9",
					events = new object[] { new { id = "h1", summary = "Groceries", start = GoogleAt(-1, 18), end = GoogleAt(-1, 23) } },
				},
			},
		},
	};

	/// <summary>
	/// Binding port 0 lets the OS pick a free port; the listener is stopped at once so that the
	/// server can bind to it.
	/// </summary>
	private static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	private static bool Listening(int port)
	{
		try
		{
			using var client = new TcpClient();
			client.Connect(IPAddress.Loopback, port);
			return true;
		}
		catch (SocketException)
		{
			return false;
		}
	}

	public void Dispose()
	{
		server.Kill();
		server.Dispose();
	}
}
