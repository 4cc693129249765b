/*
 * Writes a test jump list in two steps. It first packs the DestList bytes in memory, then stores
 * them as the "DestList" stream of a new compound file through OpenMcdf, creating the target
 * folder first.
 */
using System.Text;
using OpenMcdf;

namespace Plugins.Tests;

/// <summary>
/// Writes an automatic-destinations jump list (DestList version 4) with the given entries.
/// </summary>
public static class JumpListFile
{
	public static void Write(string path, params (string Path, DateTime LastUsedUtc)[] entries)
	{
		var data = new MemoryStream();
		var writer = new BinaryWriter(data);
		writer.Write(4);
		writer.Write(entries.Length);
		writer.Write(new byte[24]);
		for (var i = 0; i < entries.Length; i++)
		{
			writer.Write(new byte[88]);
			// Each entry records its one-based position.
			writer.Write(i + 1);
			writer.Write(0);
			writer.Write(entries[i].LastUsedUtc.ToFileTimeUtc());
			writer.Write(new byte[20]);
			// This length counts UTF-16 chars, not bytes, which matches the Encoding.Unicode bytes
			// written next.
			writer.Write((ushort)entries[i].Path.Length);
			writer.Write(Encoding.Unicode.GetBytes(entries[i].Path));
			writer.Write(0);
		}
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		using var root = RootStorage.Create(path);
		using var stream = root.CreateStream("DestList");
		stream.Write(data.ToArray());
	}
}
