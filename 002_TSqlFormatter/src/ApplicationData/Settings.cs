/*
 * Root settings object whose only setting is AllSettings. It passes default initialization and
 * validation on to that child.
 */
using DaldaTia.Infrastructure.Settings;

namespace DaldaTia.Utilities.TSqlFormatter.ApplicationData;

public sealed class Settings :
	DaldaTiaSettingsBase<Settings>,
	IDaldaTiaSettings
{
	#region IDaldaTiaSettings

	public void InitializeDefaultSettings()
	{
		AllSettings.InitializeDefaultSettings();
	}

	public void ValidateSettings()
	{
		AllSettings.ValidateSettings();
	}

	#endregion

	#region settings

	/// <summary>
	/// Starts non-null, so the delegating calls above work even when nothing was loaded.
	/// </summary>
	public SettingsAll AllSettings { get; set; } = new SettingsAll();

	#endregion
}
