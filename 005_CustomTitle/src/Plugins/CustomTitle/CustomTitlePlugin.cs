/*
 * Sets up the custom title plugin when it is constructed. It subscribes to settings changes that
 * toggle the jump-list retriever, and it applies the current snapshot once. It then moves any
 * rules file from the data directory to the local rules path, and writes a template there if no
 * file exists. Dispose ends the subscription and disposes the title retriever.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
	private readonly CustomTitleRetreiver customTitleRetreiver;
	private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
	private readonly IDisposable disposable;

	public CustomTitlePlugin(GlobalAppSettings appSettings,
		JumpListRecentFileRetriever jumpListRecentFileRetriever,
		CustomTitleRetreiver customTitleRetreiver
	)
	{
		this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
		this.customTitleRetreiver = customTitleRetreiver;
		// The subscription handle is kept so Dispose can end it. The explicit call below applies
		// the current snapshot at construction.
		disposable = appSettings.SafeSubscribe(UpdateJumpListConfig);
		var settings = appSettings.GetSnapshot();
		UpdateJumpListConfig(settings);
		// This must run before UpdateCustomTitleConfig, because a file moved here stops the
		// template from being written over it.
		MoveData(Path.Combine(settings.DataDir(), ResourceStrings.GetString(28969)), this.customTitleRetreiver.GetLocalRulesFilePath());
		UpdateCustomTitleConfig(this.customTitleRetreiver.GetLocalRulesFilePath());
	}

	private void UpdateJumpListConfig(IGlobalAppSettingsSnapshot settings)
	{
		var customTitleEnabled = settings.Get<bool?>("customtitle.additionalfiles.progid.enabled:42336EB2AC51470EBA5BA6C2A5F94CD7");
		// A missing setting counts as disabled.
		jumpListRecentFileRetriever.SetIsEnabled(customTitleEnabled ?? false);
	}

	private void MoveData(string source, string target)
	{
		try {
			if (!File.Exists(source))
			{
				return;
			}
			// A source still holding the template text is deleted. Otherwise it is moved if the
			// target is absent, or it replaces the target only when the target still holds the
			// template. An edited target is kept, and the source is left in place.
			if (File.ReadAllText(source) == Resource.LocalizedString)
			{
				File.Delete(source);
			}
			else if (!File.Exists(target))
			{
				EnsureDirectoryPath(target);
				File.Move(source, target);
			}
			else if (File.ReadAllText(target) == Resource.LocalizedString)
			{
				File.Delete(target);
				File.Move(source, target);
			}
		}
		catch (Exception ex)
		{
			// Errors are logged, not thrown, so plugin construction continues.
			ApplicationLog.WriteError(ex);
		}
	}

	private void UpdateCustomTitleConfig(string localRulesPath)
	{
		try {
			if (!File.Exists(localRulesPath))
			{
				EnsureDirectoryPath(localRulesPath);
				File.WriteAllText(localRulesPath, Resource.LocalizedString);
				ApplicationLog.WriteInfo("Created custom title config template at '{0}', please edit it to include your valid rules.", localRulesPath);
			}
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
	}

	private static void EnsureDirectoryPath(string path) {
		string? directoryName = Path.GetDirectoryName(path);
		if (directoryName != null && !Directory.Exists(directoryName)) {
			Directory.CreateDirectory(directoryName);
		}
	}

	public void Dispose()
	{
		disposable.Dispose();
		customTitleRetreiver.Dispose();
	}
}
