// Stand-in of the host program: timelines, timeline entities and the registries the plugins use.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;

namespace Finkit.ManicTime.Plugins.Timelines
{
	public class TimelineType(object spec, string typeName, Func<string> getName)
	{
		public object Spec { get; } = spec;
		public string TypeName { get; } = typeName;
		public bool AllowMultipleInstances { get; private set; }

		public TimelineType WithAllowMultipleInstances(bool allow)
		{
			AllowMultipleInstances = allow;
			return this;
		}

		public string GetDefaultDisplayName() => getName();
	}

	public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
	{
		public TimelineType TimelineType { get; } = timelineType;
		public string TypeName { get; } = typeName;
		public string GenericTypeName { get; } = genericTypeName;
		public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
		public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
		public string DisplayName { get; set; }
		public string Name => string.IsNullOrEmpty(DisplayName) ? getDefaultDisplayName(this) : DisplayName;
		public string SourceTypeName { get; set; }
		public string SourceAddress { get; set; }
		public TimeSpan UpdateInterval { get; set; }
		public long Timestamp { get; set; }

		/// <summary>
		/// A stored value that came from a timeline file as JSON is read as the asked type.
		/// </summary>
		public T GetPropertyValueOrDefault<T>(string name) => Properties.TryGetValue(name, out var value) switch
		{
			false => default,
			_ when value is T typed => typed,
			_ when value is System.Text.Json.JsonElement json => System.Text.Json.JsonSerializer.Deserialize<T>(json),
			_ => default,
		};
	}

	public interface ITimelineTypeRegistry
	{
		void RegisterTimeline(TimelineType timelineType);
		void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory);
		void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> factory);
	}

	public interface ITimelineFactory
	{
		Timeline Create(string timelineTypeName, string sourceTypeName);
	}

	public class SourceType(string name, Func<string> getHeader, int order)
	{
		public string Name { get; } = name;
		public int Order { get; } = order;
		public string Header => getHeader();
		public string HelpTopic { get; private set; }
		public string Icon32Path { get; private set; }
		public Func<string> GetDescription { get; private set; }

		public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
		public SourceType WithIcon32Path(string path) { Icon32Path = path; return this; }
		public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
	}

	/// <summary>
	/// Keeps what the plugins register, by type name, and creates timelines and entities through
	/// the registered factories.
	/// </summary>
	public class TimelineRegistry : ITimelineTypeRegistry, Finkit.ManicTime.Plugins.ISourceTypeRegistry, ITimelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory
	{
		public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
		public Dictionary<string, SourceType> SourceTypes { get; } = new();
		public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
		public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
		public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
		private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
		private readonly Dictionary<string, Func<Activity>> entityFactories = new();

		public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
		public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => timelineFactories[timelineTypeName] = factory;
		public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> factory) => entityFactories[timelineTypeName] = factory;
		public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
		public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;
		public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
		public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) =>
			AddTimelineViewModelFactories[timelineTypeName] = factory;

		public Timeline Create(string timelineTypeName, string sourceTypeName)
		{
			if (!timelineFactories.TryGetValue(timelineTypeName, out var factory))
				throw new KeyNotFoundException("No timeline type is registered as " + timelineTypeName);
			var timeline = factory();
			timeline.SourceTypeName = sourceTypeName;
			return timeline;
		}

		/// <summary>
		/// The timeline type's entity factory makes the entity when what it makes is of the asked
		/// type; otherwise a plain one is made.
		/// </summary>
		public T Create<T>(Timeline timeline) where T : Activity, new()
		{
			var entity = entityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factory) ? factory() as T : null;
			entity ??= new T();
			entity.Timeline = timeline;
			return entity;
		}
	}
}

namespace Finkit.ManicTime.Plugins
{
	using Finkit.ManicTime.Plugins.Activities;
	using Finkit.ManicTime.Client.Plugins;
	using Finkit.ManicTime.Plugins.Timelines;

	public interface ITimelineEntityFactory
	{
		T Create<T>(Timeline timeline) where T : Activity, new();
	}

	public interface ISourceTypeRegistry
	{
		void RegisterSourceType(SourceType sourceType);
		void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
		void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
		void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
	}

}

namespace Finkit.ManicTime.Client.Plugins
{
	using Finkit.ManicTime.Plugins.Activities;
	using Finkit.ManicTime.Plugins.Timelines;
	using Finkit.ManicTime.Shared.ManicTimeGrammar;

	public interface IActivityFetcher
	{
		IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
	}
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
	public enum DefaultNodeBehavior { None, Include }
}

namespace Finkit.ManicTime.Plugins.Activities
{
	using Finkit.ManicTime.Plugins.Groups;
	using Finkit.ManicTime.Plugins.Timelines;

	public class Activity
	{
		public Timeline Timeline { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string NodeName { get; set; }
		public string Annotation { get; set; }
		public string SourceId { get; set; }
		public string TooltipDescription { get; set; }
		public string DetailsDescription { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public bool IsActive { get; set; } = true;
		public bool IsFakeContinuation { get; set; }
		public Group Group { get; set; }
	}

	/// <summary>
	/// An activity that belongs to exactly one group.
	/// </summary>
	public class SingleGroupActivity : Activity
	{
	}
}

namespace Finkit.ManicTime.Plugins.Groups
{
	using Finkit.ManicTime.Plugins.Activities;

	public class Group : Activity
	{
		public string GroupId { get; set; } = Guid.NewGuid().ToString();
		public string DisplayKey { get; set; }
		public int Color { get; set; }
		public List<Activity> Activities { get; } = new();
	}
}

namespace Finkit.ManicTime.Plugins.Folders
{
	public class Folder
	{
		public string Name { get; set; }
	}
}

namespace Finkit.ManicTime.Client.Views.DayView
{
	using Finkit.ManicTime.Plugins.Activities;
	using Finkit.ManicTime.Plugins.Folders;
	using Finkit.ManicTime.Plugins.Timelines;

	public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
	{
		public Activity[] Activities { get; } = activities;
		public Folder[] Folders { get; } = folders;
		public object Timestamp { get; } = timestamp;
	}

	public interface IDayViewLoader
	{
		void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
	}
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
	using Finkit.ManicTime.Plugins.Timelines;

	/// <summary>
	/// Keeps the saved timelines in memory by key; each save stores a copy of the properties under
	/// a new timestamp.
	/// </summary>
	public class TimelinesMessageClient
	{
		private long lastTimestamp;
		public ConcurrentDictionary<string, SavedTimeline> Saved { get; } = new();

		public Task<SavedTimeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
		{
			var saved = new SavedTimeline(timeline.TimelineKey, new Dictionary<string, object>(timeline.Properties), Interlocked.Increment(ref lastTimestamp));
			Saved[timeline.TimelineKey] = saved;
			return Task.FromResult(saved);
		}
	}

	public record SavedTimeline(string TimelineKey, Dictionary<string, object> Properties, long Timestamp);
}

