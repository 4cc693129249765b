using Example;
using Finkit.ManicTime.Shared.AppSettings;

namespace Plugins.Tests;

/// <summary>
/// Starts the plugins as the example does, on a settings file of its own in a new folder.
/// </summary>
public static class TestHost
{
	public static PluginHost Start(string settingsJson = "{}") => Start(settingsJson, out _);

	public static PluginHost Start(string settingsJson, out string folder)
	{
		folder = Directory.CreateTempSubdirectory("plugins-test").FullName;
		var settingsPath = Path.Combine(folder, "settings.json");
		File.WriteAllText(settingsPath, settingsJson);
		return PluginHost.Start(new GlobalAppSettings(settingsPath), TextWriter.Null);
	}
}
