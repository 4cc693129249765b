/*
 * Tests the CustomTitle document retriever: its tab-separated rules files, local rules ahead of
 * common ones, reloading after an edit, the recent-title cache, jump-list lookups and disposal
 * under the lookup lock. Most tests build the retriever through the plugin's own service
 * configurator, so they also rely on ConfigureServices registering it as the IDocumentRetreiver.
 * xUnit makes a new instance per test, so the temporary folders in the fields belong to a single
 * test.
 */
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class CustomTitleTests
{
	private readonly string common = Directory.CreateTempSubdirectory("common").FullName;
	private readonly string local = Directory.CreateTempSubdirectory("local").FullName;

	private static ApplicationInfo App(string process, string title) => new() { ProcessName = process, WindowTitle = title, ProcessId = Environment.ProcessId };

	/// <summary>
	/// Columns are tab-separated. As the expected names show, column 0 is the process, 1 the title
	/// pattern whose group 1 names the document group, 4 the document pattern, 6 the document
	/// replacement and 7 the title replacement, which also names the document when there is no
	/// document pattern.
	/// </summary>
	private static string Rules(params string[] rows) => string.Join(Environment.NewLine, rows) + Environment.NewLine;

	/// <summary>
	/// The retriever as the plugin's configurator joins it, on rules folders of the test's own.
	/// </summary>
	private IDocumentRetreiver Retriever(string localRules, string commonRules = "")
	{
		File.WriteAllText(Path.Combine(local, "customTitle.tsv"), localRules);
		File.WriteAllText(Path.Combine(common, "customTitle.tsv"), commonRules);
		var services = new ServiceCollection();
		new CustomTitlePluginServiceConfigurator(new PluginContext(null, common, local)).ConfigureServices(services);
		return services.BuildServiceProvider().GetRequiredService<IDocumentRetreiver>();
	}

	private static string Name(DocumentInfo document) => document == null ? null : $"{document.DocumentGroupName}|{document.DocumentName}";

	[Fact]
	public void LocalRulesComeBeforeCommonOnes()
	{
		// The local notepad rule wins over the common one for the same title, while winword, found
		// only in the common file, still applies, and calc matches no rule.
		var retriever = Retriever(Rules("notepad\t^(.+) - Notepad$\t\t\t\t\t\tlocal $1"), Rules("notepad\t^(.+) - Notepad$", "winword\t^(.+) - Word$\t\t\t^(.+)\\.docx - Word$"));

		Assert.Equal("local a.txt|local a.txt", Name(retriever.GetDocument(App("notepad", "a.txt - Notepad"))));
		Assert.Equal("Plan.docx|Plan", Name(retriever.GetDocument(App("winword", "Plan.docx - Word"))));
		Assert.Null(retriever.GetDocument(App("calc", "Calculator")));
	}

	[Fact]
	public void AnEditOfTheLocalRulesTakesEffectOnTheNextCall()
	{
		var retriever = Retriever(Rules("notepad\t^(.+) - Notepad$"));
		Assert.Equal("a.txt|a.txt", Name(retriever.GetDocument(App("notepad", "a.txt - Notepad"))));

		File.WriteAllText(Path.Combine(local, "customTitle.tsv"), Rules("notepad\t^(.+) - Notepad$\t\t\t\t\t\tedited $1"));

		// A title that was named before is served from the cache, so each try asks for a new one.
		var deadline = DateTime.UtcNow.AddSeconds(10);
		string name;
		// The edit is expected to take effect on the same retriever but at no fixed moment, so the
		// loop polls every 100 ms for up to 10 seconds until a fresh title gets the edited name.
		for (var i = 0; (name = Name(retriever.GetDocument(App("notepad", $"{i} - Notepad")))) != $"edited {i}|edited {i}" && DateTime.UtcNow < deadline; i++)
			Thread.Sleep(100);
		Assert.StartsWith("edited ", name);
	}

	[Fact]
	public void RuleBranches()
	{
		var retriever = Retriever(Rules(
			"# notepad\t(.+)",
			"notepad (.+)",
			"notepad\t^Final (.+) - Notepad$\t\t\t\t\t\t$1",
			"notepad\t^Draft (.+) - Notepad$\t\t\t^Draft (.+) - Other$",
			"paint\t^(.+) - Paint$\t\t\t^(\\w+)\\.png - Paint$\t\tpicture $1",
			"paint\t^(.+) - Paint$",
			"calc\t^(.+ - Calc$",
			"calc\t^(.+) - Calc$"));

		// A title replacement that doesn't match skips the rule; a document pattern that doesn't
		// match leaves the document name empty; comment and tab-less rows are no rules.
		Assert.Equal("a.txt|", Name(retriever.GetDocument(App("NotePad", "Draft a.txt - Notepad"))));
		// Process names match regardless of case (NotePad above). b.txt fails the title pattern of
		// both real notepad rules, so the result is null.
		Assert.Null(retriever.GetDocument(App("notepad", "b.txt - Notepad")));
		// A document replacement that doesn't match skips the rule.
		Assert.Equal("x.png|picture x", Name(retriever.GetDocument(App("paint", "x.png - Paint"))));
		// The first paint rule's document pattern needs .png, so x.jpg falls through to the second
		// paint rule, which has no document pattern.
		Assert.Equal("x.jpg|x.jpg", Name(retriever.GetDocument(App("paint", "x.jpg - Paint"))));
		// A pattern that is no regular expression disables its own rule alone.
		Assert.Equal("1+1|1+1", Name(retriever.GetDocument(App("calc", "1+1 - Calc"))));
	}

	[Fact]
	public void DisposingWhileARulesFileEventWaitsForALookupDoesNotDeadlock()
	{
		// The cast and the reflected _lock field tie this test to the retriever's concrete type
		// and its private field name; renaming either one makes the test fail here.
		var retriever = (CustomTitleRetreiver)Retriever(Rules("notepad\t^(.+) - Notepad$"));
		retriever.GetDocument(App("notepad", "a.txt - Notepad"));
		var lookupLock = typeof(CustomTitleRetreiver).GetField("_lock", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(retriever)!;
		var disposer = new Thread(() =>
		{
			// As in a lookup: the rules file changes, and its event waits for the lookup to end.
			lock (lookupLock)
			{
				File.AppendAllText(Path.Combine(local, "customTitle.tsv"), Rules("paint\t^(.+) - Paint$"));
				Thread.Sleep(1000);
				retriever.Dispose();
			}
		}) { IsBackground = true };
		disposer.Start();

		// A false result from Join means Dispose hung for 10 seconds; IsBackground keeps such a
		// stuck thread from holding the test process open.
		Assert.True(disposer.Join(TimeSpan.FromSeconds(10)));
	}

	[Fact]
	public void TheCacheServesTheSameTitleAndANewTitleClearsIt()
	{
		var cache = new RecentFileCache();
		var document = new DocumentInfo { DocumentName = "a.txt" };
		cache.Cache(App("notepad", "a.txt - Notepad"), document);

		// The same title returns the stored instance. A different title returns null and also
		// drops the entry, so asking again for the first title finds nothing.
		Assert.Same(document, cache.GetOrClearFromCache(App("notepad", "a.txt - Notepad")));
		Assert.Null(cache.GetOrClearFromCache(App("notepad", "b.txt - Notepad")));
		Assert.Null(cache.GetOrClearFromCache(App("notepad", "a.txt - Notepad")));

		// With isExit true, the first five checks report false and the sixth reports true; after
		// that, even a call with isExit false reports the limit as exceeded.
		Assert.Equal([false, false, false, false, false, true], Enumerable.Range(0, 6).Select(_ => cache.CheckJumpListFileRetryExceeded(isExit: true)));
		Assert.True(cache.CheckJumpListFileRetryExceeded(isExit: false));
	}

	[Fact]
	public void JumpListsGiveTheNewestEntryOfTheDocumentAndAreReadAgainWhenChanged()
	{
		var appData = Directory.CreateTempSubdirectory("appdata").FullName;
		Environment.SetEnvironmentVariable("APPDATA", appData);
		var retriever = new JumpListRecentFileRetriever();
		// With no jump list file yet, the second value is false; once the file exists it is true
		// even when no entry matches, as with Missing.docx below.
		Assert.Equal((null, false), retriever.GetRecentFilePathDocument("Report.docx", Environment.ProcessId));

		var file = Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "a7bd71699cd38d1c.automaticDestinations-ms");
		JumpListFile.Write(file, (@"C:\old\Report.docx", new DateTime(2026, 1, 1)), (@"C:\new\report.DOCX", new DateTime(2026, 2, 1)), (@"C:\new\Other.docx", new DateTime(2026, 3, 1)));
		// The name matches without regard to case or folder. Of the two Report.docx entries the
		// later-dated one wins, and the newer Other.docx is passed over.
		Assert.Equal((@"C:\new\report.DOCX", true), retriever.GetRecentFilePathDocument("Report.docx", Environment.ProcessId));
		Assert.Equal((null, true), retriever.GetRecentFilePathDocument("Missing.docx", Environment.ProcessId));

		JumpListFile.Write(file, (@"D:\latest\Report.docx", new DateTime(2026, 4, 1)));
		// Moving the write time a minute ahead makes it surely differ from the time seen at the
		// last read, so the rewritten file counts as changed.
		File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
		Assert.Equal((@"D:\latest\Report.docx", true), retriever.GetRecentFilePathDocument("Report.docx", Environment.ProcessId));
	}

	[Fact]
	public void WithTheJumpListSettingOnTheDocumentPathComesFromTheJumpList()
	{
		var appData = Directory.CreateTempSubdirectory("appdata").FullName;
		Environment.SetEnvironmentVariable("APPDATA", appData);
		JumpListFile.Write(Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "1b4dd67f29cb1962.automaticDestinations-ms"),
			(@"C:\Users\ana\Report.docx", DateTime.UtcNow));
		var host = TestHost.Start("""{ "customtitle.additionalfiles.progid.enabled:42336EB2AC51470EBA5BA6C2A5F94CD7": true }""", out var folder);
		var rules = Directory.CreateDirectory(Path.Combine(folder, "Plugins", "Plugins.CustomTitle")).FullName;
		File.WriteAllText(Path.Combine(rules, "customTitle.tsv"), Rules("winword\t^(.+) - Word$"));

		var retriever = host.DocumentRetrievers().OfType<CustomTitleRetreiver>().Single();

		// The process name WINWORD still matches the lowercase rule, and the document name is the
		// full path from the jump list rather than text from the title.
		Assert.Equal(@"Report.docx|C:\Users\ana\Report.docx", Name(retriever.GetDocument(App("WINWORD", "Report.docx - Word"))));
	}
}
