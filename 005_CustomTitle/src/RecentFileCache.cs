using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

/// <summary>
/// Keeps the document found for each application window and hands it back while the window's
/// title stays the same; a new title clears it. Also counts the jump-list lookups that found no
/// file yet, so that a document is cached without one once the retries are used up.
/// </summary>
internal sealed class RecentFileCache
{
	private const int JumpListFileRetries = 5;

	private readonly Dictionary<string, Pair<string, DocumentInfo>> _documents = new();

	private int _jumpListFileMisses;

	public DocumentInfo? GetOrClearFromCache(ApplicationInfo application)
	{
		var key = GetKey(application);
		if (!_documents.TryGetValue(key, out var cached))
			return null;
		if (cached.First == application.WindowTitle)
			return cached.Second;

		_documents.Remove(key);
		_jumpListFileMisses = 0;
		return null;
	}

	public void Cache(ApplicationInfo application, DocumentInfo document)
	{
		_documents[GetKey(application)] = new Pair<string, DocumentInfo>(application.WindowTitle, document);
		_jumpListFileMisses = 0;
	}

	/// <summary>
	/// With isExit, counts one more lookup that ended without a file; true once the retries are
	/// used up.
	/// </summary>
	public bool CheckJumpListFileRetryExceeded(bool isExit)
	{
		if (isExit)
			_jumpListFileMisses++;
		return _jumpListFileMisses > JumpListFileRetries;
	}

	private static string GetKey(ApplicationInfo application) => application.ProcessName + ":" + application.ProcessId;
}
