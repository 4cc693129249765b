// Stand-in for the JumpList package, which is not served: reads the DestList stream of an
// automatic-destinations jump list (*.automaticDestinations-ms, an OLE compound file) through
// OpenMcdf, with the members that the custom title part uses.
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
	public class AutomaticDestination
	{
		private const int HeaderSize = 32;

		public AutomaticDestination(string sourceFile)
		{
			SourceFile = sourceFile;
			using var root = RootStorage.OpenRead(sourceFile);
			using var stream = root.OpenStream("DestList");
			var data = new byte[stream.Length];
			stream.ReadExactly(data);
			DestListEntries = ReadDestList(data);
		}

		public string SourceFile { get; }

		public IReadOnlyList<DestListEntry> DestListEntries { get; }

		/// <summary>
		/// A 32-byte header (version, entry count, ...) and the entries. An entry holds droid ids
		/// and the host name, its number at 88, its last use (FILETIME) at 96, then the path's
		/// length in characters and the UTF-16 path: at 112 in version 1 (Windows 7), at 124 in the
		/// later versions, where 4 more bytes follow the path.
		/// </summary>
		private static List<DestListEntry> ReadDestList(byte[] data)
		{
			var version = BitConverter.ToInt32(data, 0);
			var count = BitConverter.ToInt32(data, 4);
			var pathLengthOffset = version == 1 ? 112 : 124;
			var entries = new List<DestListEntry>(count);
			var offset = HeaderSize;
			for (var i = 0; i < count; i++)
			{
				var entryNumber = BitConverter.ToInt32(data, offset + 88);
				var lastModified = DateTimeOffset.FromFileTime(BitConverter.ToInt64(data, offset + 96));
				var pathLength = BitConverter.ToUInt16(data, offset + pathLengthOffset);
				var path = Encoding.Unicode.GetString(data, offset + pathLengthOffset + 2, pathLength * 2);
				entries.Add(new DestListEntry(entryNumber, path, lastModified.ToUniversalTime()));
				offset += pathLengthOffset + 2 + pathLength * 2 + (version == 1 ? 0 : 4);
			}
			return entries;
		}
	}

	public record DestListEntry(int EntryNumber, string Path, DateTimeOffset LastModified);
}
