// The start: loads the plugins as the host does and runs what the host runs, from its arguments:
//   [--settings FILE] types
//   [--settings FILE] fetch TIMELINE.json FROM TO
//   [--settings FILE] dayview TIMELINE.json FROM TO
//   [--settings FILE] document PROCESS "WINDOW TITLE" [PID]
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

public static class Program
{
	/// <summary>
	/// Returns the exit code. It is 2 for an unknown command or a wrong argument count, and 1 when
	/// the fetch throws while running or dayview gets no callback within two minutes; otherwise it
	/// is 0. The document command always returns 0, even when a retriever fails.
	/// </summary>
	public static int Main(string[] args)
	{
		var settingsPath = Path.Combine(AppContext.BaseDirectory, "samples", "settings.json");
		// The option is read only as the first two arguments; "--settings" alone leaves one
		// argument, fails this test and ends at the usage text.
		if (args.Length > 1 && args[0] == "--settings")
		{
			settingsPath = args[1];
			args = args[2..];
		}
		// Plugins load before the command is looked at, so even the usage case starts them; their
		// start-up errors go to standard error.
		var host = PluginHost.Start(new GlobalAppSettings(settingsPath), Console.Error);
		switch (args.FirstOrDefault())
		{
			case "types":
				foreach (var type in host.Registry.TimelineTypes.Values)
					Console.WriteLine($"timeline type {type.TypeName}: {type.GetDefaultDisplayName()}");
				foreach (var type in host.Registry.SourceTypes.Values)
					Console.WriteLine($"source type {type.Name}: {type.Header}");
				return 0;
			case "fetch" when args.Length == 4:
			{
				var timeline = host.LoadTimeline(args[1]);
				// The indexer throws, outside Report, when the timeline's type has no registered
				// fetcher.
				var activities = host.Registry.ActivityFetchers[timeline.TimelineType.TypeName]
					.Enumerate(timeline, DayNumber(args[2]), DayNumber(args[3]), null, DefaultNodeBehavior.None);
				// The fetch result is iterated inside Report, so an error raised while reading it
				// prints one error line, possibly after some activities, and gives exit code 1.
				return Report(() => { foreach (var activity in activities) Print(activity, ""); });
			}
			case "dayview" when args.Length == 4:
			{
				var timeline = host.LoadTimeline(args[1]);
				// The loader answers through a callback; the main thread waits on this task, which
				// is set when the callback ends.
				var done = new TaskCompletionSource();
				host.Registry.DayViewLoaders[timeline.TimelineType.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
					Date(args[2]), Date(args[3]), (results, error) =>
					{
						if (error != null)
							Console.WriteLine($"{timeline.Name}: error: {error.GetBaseException().Message}");
						foreach (var activity in results.Values.Where(r => r != null).SelectMany(r => r.Activities))
							Print(activity, "");
						done.TrySetResult();
					});
				return done.Task.Wait(TimeSpan.FromMinutes(2)) ? 0 : 1;
			}
			case "document" when args.Length is 3 or 4:
			{
				// Without a PID argument this process's own id is used; a PID that is not a number
				// makes int.Parse throw.
				var application = new ApplicationInfo
				{
					ProcessName = args[1],
					WindowTitle = args[2],
					ProcessId = args.Length == 4 ? int.Parse(args[3]) : Environment.ProcessId,
				};
				foreach (var retriever in host.DocumentRetrievers())
				{
					Console.Write(retriever.GetType().Name + ": ");
					// Each retriever's error prints on its own line and the loop goes on; Report's
					// result is not used.
					Report(() =>
					{
						var document = retriever.GetDocument(application);
						Console.WriteLine(document == null ? "no document" : $"{document.DocumentType} '{document.DocumentName}' in '{document.DocumentGroupName}'");
					});
				}
				return 0;
			}
			default:
				Console.Error.WriteLine("usage: example [--settings FILE] types | fetch TIMELINE.json FROM TO | dayview TIMELINE.json FROM TO | document PROCESS \"WINDOW TITLE\" [PID]");
				return 2;
		}
	}

	/// <summary>
	/// Only yyyy-MM-dd is accepted, else FormatException. The result is midnight, so dividing its
	/// Ticks by TicksPerDay in DayNumber drops no remainder.
	/// </summary>
	private static DateTime Date(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);

	/// <summary>
	/// The host's day numbers count days from 0001-01-01.
	/// </summary>
	private static int DayNumber(string text) => (int)(Date(text).Ticks / TimeSpan.TicksPerDay);

	private static int Report(Action action)
	{
		try
		{
			action();
			return 0;
		}
		catch (Exception e)
		{
			Console.WriteLine("error: " + e.GetBaseException().Message);
			return 1;
		}
	}

	private static void Print(Activity activity, string indent)
	{
		// Each activity gets one line. DisplayName falls back to Name, the group colour prints as
		// six hex digits (255 prints 0000FF), and line breaks in the note become " | " so the note
		// stays on that line.
		Console.WriteLine($"{indent}{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName ?? activity.Name}"
			+ (activity.Group != null ? $"  [{activity.Group.DisplayName} #{activity.Group.Color:X6}]" : "")
			+ (activity.IsActive ? "" : "  (inactive)")
			+ (activity.NodeName != null ? "  node: " + activity.NodeName : "")
			+ (string.IsNullOrEmpty(activity.Annotation) ? "" : "  note: " + activity.Annotation.ReplaceLineEndings(" | ")));
		if (activity is Group group)
			foreach (var child in group.Activities)
				Print(child, indent + "  ");
	}
}

/// <summary>
/// The host's part: the plugin assemblies beside this program, one service collection of the
/// host's services and each plugin's configurator, and each [Plugin] class created from it.
/// </summary>
public class PluginHost
{
	/// <summary>
	/// One registry object serves as all four registry and factory services below, so the types the
	/// plugins register are the ones LoadTimeline and the commands look up.
	/// </summary>
	public TimelineRegistry Registry { get; } = new();
	public IServiceProvider Services { get; private set; }

	/// <summary>
	/// Host services come first, then each plugin's configurators add theirs, then Func factories
	/// for every service. Only then is the provider built, since later registrations would not
	/// reach it. Plugin classes are created last, from the finished provider.
	/// </summary>
	public static PluginHost Start(GlobalAppSettings settings, TextWriter log)
	{
		var host = new PluginHost();
		var services = new ServiceCollection();
		services.AddSingleton(settings);
		services.AddSingleton<ITranslator, Translator>();
		services.AddSingleton<IPE>();
		services.AddSingleton<TimelinesMessageClient>();
		services.AddSingleton<ITimelineTypeRegistry>(host.Registry);
		services.AddSingleton<ISourceTypeRegistry>(host.Registry);
		services.AddSingleton<ITimelineFactory>(host.Registry);
		services.AddSingleton<ITimelineEntityFactory>(host.Registry);

		// Only DLLs beside the program whose file name starts with "ClientPlugins." or "Plugins."
		// load. Each gets a context with its name, its folder, and a data folder Plugins/<assembly
		// name> under the settings' data directory.
		var plugins = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
			.Where(f => Path.GetFileName(f).StartsWith("ClientPlugins.") || Path.GetFileName(f).StartsWith("Plugins."))
			.Select(Assembly.LoadFrom)
			.Select(assembly => (Assembly: assembly, Context: new PluginContext(assembly.GetName().Name, Path.GetDirectoryName(assembly.Location),
				Path.Combine(settings.GetSnapshot().DataDir(), "Plugins", assembly.GetName().Name))))
			.ToList();
		// Configurators are created from an empty provider, so their constructors get no service,
		// only the PluginContext; an exception here is not caught and stops Start.
		var bootstrap = new ServiceCollection().BuildServiceProvider();
		foreach (var (assembly, context) in plugins)
			foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
				((IServiceConfigurator)Create(bootstrap, type, context)).ConfigureServices(services);

		// The plugins take factories: each registered service can also be had as a Func of it.
		foreach (var serviceType in services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList())
			services.AddSingleton(typeof(Func<>).MakeGenericType(serviceType), provider =>
				typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(serviceType).Invoke(null, [provider]));
		// The service types were copied with ToList before the Func registrations were added, so
		// the loop neither met its own Func<T> entries nor changed the collection it read. Open
		// generic types are skipped because Func<> needs a closed type.
		host.Services = services.BuildServiceProvider();

		foreach (var (assembly, context) in plugins)
			foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
			{
				// A plugin that throws is logged and the rest still start; the host does not keep
				// the created objects.
				try
				{
					Create(host.Services, type, context);
				}
				catch (Exception e)
				{
					log.WriteLine($"plugin {type.Name} did not start: {e.GetBaseException().Message}");
				}
			}
		return host;
	}

	/// <summary>
	/// A plugin's own context is handed to the constructors that take it.
	/// </summary>
	private static object Create(IServiceProvider services, Type type, PluginContext context) =>
		type.GetConstructors().Any(c => c.GetParameters().Any(p => p.ParameterType == typeof(PluginContext)))
			? ActivatorUtilities.CreateInstance(services, type, context)
			: ActivatorUtilities.CreateInstance(services, type);

	/// <summary>
	/// The WPF views can't load here; the other types of a plugin can.
	/// </summary>
	private static IEnumerable<Type> LoadableTypes(Assembly assembly)
	{
		try
		{
			return assembly.GetTypes();
		}
		catch (ReflectionTypeLoadException e)
		{
			// When some types cannot load, GetTypes throws, and the exception's Types holds the
			// loaded ones with null in place of the rest.
			return e.Types.Where(t => t != null);
		}
	}

	/// <summary>
	/// Each call of the Func resolves T anew from the root provider and throws if T is not
	/// registered.
	/// </summary>
	private static Func<T> Factory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

	/// <summary>
	/// A timeline file names the timeline type and holds the timeline's stored properties.
	/// </summary>
	public Timeline LoadTimeline(string path)
	{
		var file = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
		var typeName = file.GetProperty("type").GetString();
		var timeline = Registry.Create(typeName, typeName);
		if (file.TryGetProperty("displayName", out var displayName))
			timeline.DisplayName = displayName.GetString();
		if (file.TryGetProperty("timelineKey", out var key))
			timeline.TimelineKey = key.GetString();
		if (file.TryGetProperty("properties", out var properties))
			foreach (var property in properties.EnumerateObject())
				timeline.Properties[property.Name] = StoredValue(property.Value);
		// Runs begin signed in: the stored token stands in for the sign-in, as when the wizard
		// opens a saved timeline.
		if (timeline is ExchangeCalendarTimeline exchange && exchange.AccessToken != null)
			Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchange);
		return timeline;
	}

	/// <summary>
	/// Strings, 32-bit integers and booleans become plain values. Other numbers such as 2.5 or
	/// 3000000000, and null, arrays and objects, stay a cloned JsonElement that no longer depends
	/// on the parsed document.
	/// </summary>
	private static object StoredValue(JsonElement value) => value.ValueKind switch
	{
		JsonValueKind.String => value.GetString(),
		JsonValueKind.Number when value.TryGetInt32(out var number) => number,
		JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
		_ => value.Clone(),
	};

	/// <summary>
	/// The registered document retrievers, in call order.
	/// </summary>
	public IEnumerable<IDocumentRetreiver> DocumentRetrievers() => Services.GetServices<IDocumentRetreiver>()
		.OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
}
