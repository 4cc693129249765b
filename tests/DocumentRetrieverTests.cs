using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;
using Plugins.MsProject;
using Xunit;

namespace Plugins.Tests;

public class DocumentRetrieverTests
{
	private static ApplicationInfo App(string process, string title) => new() { ProcessName = process, WindowTitle = title, ProcessId = Environment.ProcessId };

	[Fact]
	public void MsProjectAsksProjectOnlyForItsOwnProcess()
	{
		var retriever = TestHost.Start().DocumentRetrievers().OfType<MsProjectRetriever>().Single();

		Assert.Null(retriever.GetDocument(App("msproj", "Plan.mpp - Project")));
		// No Project is running here: the COM lookup fails.
		var error = Assert.Throws<COMException>(() => retriever.GetDocument(App("MSPROJ", "Plan.mpp - Project")));
		Assert.Equal(unchecked((int)0x800401E3), error.ErrorCode);
	}

	[Fact]
	public void MsProjectServesTheKeptDocumentOnlyWhenTheCallFailedWithRpcCallFailed()
	{
		var retriever = new MsProjectRetriever();
		var documents = (Dictionary<string, DocumentInfo>)typeof(MsProjectRetriever).GetField("_documents", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(retriever)!;
		documents["Plan.mpp - Project"] = new DocumentInfo { DocumentName = "/plans/Plan.mpp" };

		// Project not running is no busy Project: the kept document is not served for it.
		Assert.Throws<COMException>(() => retriever.GetDocument(App("MSPROJ", "Plan.mpp - Project")));
	}

	[Fact]
	public void AcrobatAsksAcrobatForItsProcessInAnyCase()
	{
		var retriever = TestHost.Start().DocumentRetrievers().OfType<AcrobatRetreiver>().Single();
		var lastTitle = typeof(AcrobatRetreiver).GetField("previousWindowTitle", BindingFlags.NonPublic | BindingFlags.Instance)!;

		Assert.Null(retriever.GetDocument(App("notepad", "a.pdf - Adobe Acrobat")));
		Assert.Null(lastTitle.GetValue(retriever));
		// Acrobat can't be reached over COM here: the lookup finds nothing, and that is kept for the title.
		Assert.Null(retriever.GetDocument(App("ACROBAT", "a.pdf - Adobe Acrobat")));
		Assert.Equal("a.pdf - Adobe Acrobat", lastTitle.GetValue(retriever));
	}
}
