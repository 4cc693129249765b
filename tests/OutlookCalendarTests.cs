/*
 * Checks, without the calendar server, that the Outlook plugin registers its timeline type, source
 * type, fetcher, day-view loader and wizard factory, and that its timelines create
 * SingleGroupActivity activities. It then tests OutlookGroups directly, both for matching
 * categories to groups and for mapping colour numbers.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
	[Fact]
	public void PluginRegistersItsTypeFactoriesLoaderWizardAndFetcher()
	{
		var registry = TestHost.Start().Registry;
		const string typeName = OutlookCalendarPlugin.TimelineTypeName;

		Assert.True(registry.TimelineTypes[typeName].AllowMultipleInstances);
		Assert.Contains(typeName, registry.SourceTypes.Keys);
		Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[typeName]);
		Assert.IsType<OutlookCalendarDayViewLoader>(registry.DayViewLoaders[typeName]);
		Assert.Contains(typeName, registry.AddTimelineViewModelFactories.Keys);
		var timeline = Assert.IsType<OutlookCalendarTimeline>(registry.Create(typeName, OutlookCalendarPlugin.SourceTypeName));
		Assert.IsType<SingleGroupActivity>(registry.Create<Activity>(timeline));
	}

	private static Group NamedGroup(string name) => new() { DisplayName = name };

	[Fact]
	public void GroupsFallBackToTheDefaultAndMatchTheFirstCategory()
	{
		var groups = new OutlookGroups { NamedGroup("Work"), NamedGroup("Home") };
		// Without a default group, GetGroup throws even for a name that is in the list.
		Assert.Throws<Exception>(() => groups.GetGroup("Work"));

		var first = NamedGroup("Calendar A");
		var second = NamedGroup("Calendar B");
		groups.SetDefaultGroup(first);
		groups.SetDefaultGroup(second);
		// Setting a new default removes the previous one from the collection.
		Assert.DoesNotContain(first, groups);

		Assert.Same(second, groups.GetGroup(null));
		// A null or empty category falls back to the default.
		Assert.Same(second, groups.GetGroup(""));
		// Only the first listed category is matched, so "Home, Work" gives Home.
		Assert.Same(groups[1], groups.GetGroup("Home, Work"));
		// An unknown first category falls back to the default, even though Work is known.
		Assert.Same(second, groups.GetGroup("Unknown, Work"));
	}

	[Fact]
	public void ColourMapCoversTheTwentySixCategoryColoursAndNone()
	{
		Assert.Equal(0x0, OutlookGroups.MapOutlookColorToColor(0));
		Assert.Equal(0x949494, OutlookGroups.MapOutlookColorToColor(25));
		// Valid inputs run from -1 to 25; anything outside that range throws.
		Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
		Assert.Equal(0x0, OutlookGroups.MapOutlookColorToColor(-1));
		Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-2));
	}
}
