// Stand-in of the host program: helpers, settings, logging and day-start shifting.
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared.Logging
{
	/// <summary>
	/// Writes the log to the console.
	/// </summary>
	public static class ApplicationLog
	{
		public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception.Message);

		public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
	}
}

namespace Finkit.ManicTime.Shared.Helpers
{
	public static class ThreadHelper
	{
		public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
	}

	public static class IOHelper
	{
		/// <summary>
		/// Retries an action that fails with an IO error, as when another program holds the file.
		/// </summary>
		public static void PerformIOActionWithRetry(Action action, int retries = 5)
		{
			for (var attempt = 1; ; attempt++)
			{
				try
				{
					action();
					return;
				}
				catch (IOException) when (attempt < retries)
				{
					Thread.Sleep(100);
				}
			}
		}
	}

	/// <summary>
	/// Colours are ints: 0xRRGGBB, or 0xAARRGGBB where the alpha counts.
	/// </summary>
	public static class ColorHelper
	{
		public static int RgbValuesToColor(int r, int g, int b) => (r << 16) | (g << 8) | b;

		/// <summary>
		/// "#RRGGBB" gives an opaque 0xFFRRGGBB; "#AARRGGBB" keeps its alpha.
		/// </summary>
		public static int ToArgb(string color)
		{
			var hex = color.TrimStart('#');
			var value = Convert.ToUInt32(hex, 16);
			return (int)(hex.Length <= 6 ? value | 0xFF000000 : value);
		}

		public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;
	}

	public static class RandomColorGenerator
	{
		/// <summary>
		/// The same name always gets the same colour.
		/// </summary>
		public static int GetRandomColor(string name)
		{
			var hash = 17;
			foreach (var c in name)
				hash = unchecked(hash * 31 + c);
			return hash & 0xFFFFFF;
		}
	}

	public static class EnumerableHelper
	{
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

		public static void Each<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}
	}

	public static class ArrayExtensions
	{
		public static bool Any<T>(T[] items) => items != null && items.Length > 0;
	}

	public static class SharedDateTimeHelper
	{
		public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
	}
}

namespace Finkit.ManicTime.Shared.AppSettings
{
	public interface IGlobalAppSettingsSnapshot
	{
		T Get<T>(string key);
		string DataDir();
	}

	/// <summary>
	/// Settings read from a JSON file of keys and values; the file is read again when it changes.
	/// </summary>
	public class GlobalAppSettings
	{
		private readonly string path;
		private volatile Snapshot current;

		public GlobalAppSettings(string path)
		{
			this.path = Path.GetFullPath(path);
			current = Load();
		}

		public int CalendarEventFetchDurationInDays => current.Get<int?>(nameof(CalendarEventFetchDurationInDays)) ?? 30;

		public IGlobalAppSettingsSnapshot GetSnapshot(object options = null, bool refresh = false) => current;

		/// <summary>
		/// Calls back with the new settings each time the file changes, and never throws into the
		/// watcher.
		/// </summary>
		public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
		{
			var watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
			watcher.Changed += (_, _) =>
			{
				try
				{
					current = Load();
					onChanged(current);
				}
				catch (Exception e)
				{
					Logging.ApplicationLog.WriteError(e);
				}
			};
			watcher.EnableRaisingEvents = true;
			return watcher;
		}

		private Snapshot Load()
		{
			string text = null;
			Helpers.IOHelper.PerformIOActionWithRetry(() => text = File.Exists(path) ? File.ReadAllText(path) : "{}");
			return new Snapshot(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(text), Path.GetDirectoryName(path));
		}

		private class Snapshot(Dictionary<string, JsonElement> values, string settingsDir) : IGlobalAppSettingsSnapshot
		{
			public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;

			public string DataDir() => Path.GetFullPath(Path.Combine(settingsDir, Get<string>("DataDir") ?? "."));
		}
	}
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
	/// <summary>
	/// A day starts at midnight plus the day-start shift; day numbers count days from 0001-01-01.
	/// </summary>
	public static class DayStartShiftExtensions
	{
		public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
			TimeSpan.Parse(settings.Get<string>("DayStartShift") ?? "00:00", System.Globalization.CultureInfo.InvariantCulture);

		public static TimeSpan GetDayStartShift(this GlobalAppSettings settings) => settings.GetSnapshot().GetDayStartShift();

		/// <summary>
		/// The start of the shifted day that holds the time.
		/// </summary>
		public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date + dayStartShift;

		/// <summary>
		/// Moves a time on the shifted day onto the clock day, so a day start becomes midnight.
		/// </summary>
		public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
	}
}

namespace Finkit.ManicTime.Common
{
	public static class WindowsDayStartShiftHelper
	{
		public static DateTime AsStartDateTime(this int dayNumber, TimeSpan dayStartShift) => new DateTime(dayNumber * TimeSpan.TicksPerDay) + dayStartShift;

		public static DateTime AsEndDateTime(this int dayNumber, TimeSpan dayStartShift) => AsStartDateTime(dayNumber + 1, dayStartShift);
	}

	public static class DateTimeHelper
	{
		/// <summary>
		/// A calendar's own clock time, which carries no kind, taken as local time.
		/// </summary>
		public static DateTime FromUnshiftedDateTime(this DateTime time) => DateTime.SpecifyKind(time, DateTimeKind.Local);
	}
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
	public static class PluginDescriptionExtensions
	{
		public static string GetPluginTooltipDescription(this string displayName, string description) =>
			string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

		public static string GetPluginDetailsDescription(this string displayName, string description) =>
			string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;
	}
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
	public static class Clock
	{
		public static DateTime Now() => DateTime.Now;

		public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
	}
}

namespace Finkit.ManicTime.Shared.Plugins
{
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginAttribute : Attribute
	{
	}
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
	/// <summary>
	/// What the host tells a plugin about itself: where its assembly lies and where it keeps its
	/// content.
	/// </summary>
	public class PluginContext(object spec, string assemblyDir, string contentDir)
	{
		public object Spec { get; } = spec;
		public string AssemblyDir { get; } = assemblyDir;
		public string ContentDir { get; } = contentDir;
	}
}

namespace ManicTime
{
	public interface IServiceConfigurator
	{
		void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
	}
}
