/*
 * Exposes the application's settings through the base class's shared instance. Current casts that
 * instance to Preferences, so it throws if the instance is another type. AllSettings and DeepClone
 * reach through MySettings to the Settings root.
 */
using DaldaTia.Infrastructure.Settings;

namespace DaldaTia.Utilities.TSqlFormatter.ApplicationData;

public sealed class Preferences :
	DaldaTiaApplicationSettings<Settings>
{
	#region ctor

	public Preferences( string companyName, string appName, DaldaTiaSettingsLocationOptions location ) : base( companyName, appName, location )
	{
	}

	#endregion

	#region properties

	public static new Preferences Current => ( Preferences )Instance;

	public static SettingsAll AllSettings => Instance.MySettings.AllSettings;

	#endregion

	#region methods

	public new Settings DeepClone()
	{
		return MySettings.DeepClone();
	}

	#endregion
}
