/*
 * Raises Changed when one file is created, modified, deleted or renamed, or when its folder is
 * renamed to or from its place with the file present. Start rebuilds two FileSystemWatcher
 * instances rooted one level above the file's folder, so events keep arriving after that folder is
 * renamed. Stop detaches and disposes them. Both run under _syncRoot, and OnFileChanged checks
 * _fileWatcher under that lock so late callbacks after Stop are dropped.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object _syncRoot = new object();

	public event EventHandler Changed = delegate
	{
	};

	private FileSystemWatcher _fileWatcher;

	private FileSystemWatcher _folderWatcher;

	private readonly string _filePath;

	private readonly string _fileName;

	private readonly string _directory;

	private readonly string _parentDirectory;

	/// <summary>
	/// For C:\a\b\title.txt this gives file name title.txt, folder C:\a\b and watch root C:\a.
	/// </summary>
	public CustomTitleFileWatcher(string path)
	{
		_filePath = path;
		_fileName = Path.GetFileName(path);
		_directory = Path.GetDirectoryName(path);
		_parentDirectory = Path.GetDirectoryName(_directory);
	}

	public void Start()
	{
		lock (_syncRoot)
		{
			try
			{
				// Stopping first lets repeated Start calls replace the watchers rather than stack
				// new ones; any exception is logged, not rethrown.
				Stop();
				_fileWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
				_fileWatcher.Changed += OnFileChanged;
				_fileWatcher.Created += OnFileChanged;
				_fileWatcher.Deleted += OnFileChanged;
				_fileWatcher.Renamed += OnFileChanged;
				// The name filter matches title.txt in any folder below the root, so OnFileChanged
				// keeps only events whose full path equals the watched path, ignoring case.
				_fileWatcher.IncludeSubdirectories = true;
				_fileWatcher.EnableRaisingEvents = true;
				_folderWatcher = new FileSystemWatcher(_parentDirectory);
				_folderWatcher.Renamed += OnFolderRenamed;
				_folderWatcher.IncludeSubdirectories = true;
				_folderWatcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
	}

	public void Stop()
	{
		lock (_syncRoot)
		{
			if (_fileWatcher != null)
			{
				_fileWatcher.EnableRaisingEvents = false;
				_fileWatcher.Changed -= OnFileChanged;
				_fileWatcher.Created -= OnFileChanged;
				_fileWatcher.Deleted -= OnFileChanged;
				_fileWatcher.Renamed -= OnFileChanged;
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}
			if (_folderWatcher != null)
			{
				_folderWatcher.EnableRaisingEvents = false;
				_folderWatcher.Renamed -= OnFolderRenamed;
				_folderWatcher.Dispose();
				_folderWatcher = null;
			}
		}
	}

	private void OnFileChanged(object sender, FileSystemEventArgs e)
	{
		bool changed;
		lock (_syncRoot)
		{
			changed = _fileWatcher != null && string.Compare(e.FullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0;
		}
		// Raised outside the lock, so a handler that waits for its owner's lock while the owner
		// stops this watcher can't deadlock.
		if (changed)
		{
			EmitChanged();
		}
	}

	private void OnFolderRenamed(object sender, RenamedEventArgs e)
	{
		// Fires when the watched folder is renamed away or another folder is renamed into its
		// place while the file exists there, or when the file itself is renamed away.
		if ((string.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) || (string.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName))) || string.Compare(e.OldFullPath, _filePath, StringComparison.OrdinalIgnoreCase) == 0)
		{
			EmitChanged();
		}
	}

	private void EmitChanged()
	{
		Changed(this, EventArgs.Empty);
	}
}
