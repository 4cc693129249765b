using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a document's full path in the automatic-destinations jump lists of the user's Recent
/// folder. Each jump list is read again only when its file changes.
/// </summary>
public class JumpListRecentFileRetriever
{
	private readonly object _lock = new();

	private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new(StringComparer.OrdinalIgnoreCase);

	public bool IsEnabled { get; private set; }

	public void SetIsEnabled(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	private static string JumpListFolder =>
		Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"Microsoft", "Windows", "Recent", "AutomaticDestinations");

	/// <summary>
	/// The path of the newest jump-list entry whose file name is the document group name, or null;
	/// and whether jump lists are kept at all, so that a lookup without a file is worth another
	/// try. Jump lists are named by application id, not process, so all of them are searched.
	/// </summary>
	public (string? RecentFilePath, bool RecentFilePathDocument) GetRecentFilePathDocument(string documentGroupName, int processId)
	{
		lock (_lock)
		{
			var jumpLists = ReadJumpLists();
			var newest = jumpLists
				.SelectMany(j => j.AutomaticDestination.DestListEntries)
				.Where(e => string.Equals(e.Path.Split('\\', '/').Last(), documentGroupName, StringComparison.OrdinalIgnoreCase))
				.MaxBy(e => e.LastModified);
			return (newest?.Path, jumpLists.Count > 0);
		}
	}

	private List<AutomaticDestinationWithTimestamp> ReadJumpLists()
	{
		var files = Directory.Exists(JumpListFolder) ? Directory.GetFiles(JumpListFolder, "*.automaticDestinations-ms") : [];
		foreach (var removed in _jumpLists.Keys.Except(files, StringComparer.OrdinalIgnoreCase).ToList())
			_jumpLists.Remove(removed);

		foreach (var file in files)
		{
			var timestamp = File.GetLastWriteTimeUtc(file);
			if (_jumpLists.TryGetValue(file, out var known) && known.Timestamp == timestamp)
				continue;
			try
			{
				_jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
			}
		}
		return _jumpLists.Values.ToList();
	}
}
