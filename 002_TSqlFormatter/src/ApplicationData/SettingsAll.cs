/*
 * Holds the chosen formatting style name, defaulting to "Classic". Validation replaces a name that
 * no discovered style matches.
 */
using System;
using System.Linq;
using DaldaTia.Infrastructure.Settings;
using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.ApplicationData;

public sealed class SettingsAll :
	DaldaTiaSettingsBase<SettingsAll>,
	IDaldaTiaSettings
{
	#region IDaldaTiaSettings

	public void InitializeDefaultSettings()
	{
	}

	public void ValidateSettings()
	{
		var styles = StyleDiscovery.DiscoverStyles();
		// The match ignores case, so "classic" keeps a "Classic" style. An unknown name becomes
		// the first discovered style's name, and an empty discovery makes First throw.
		if( !styles.Any( s => s.Name.Equals( FormattingStyle, StringComparison.OrdinalIgnoreCase ) ) )
			FormattingStyle = styles.First().Name;
	}

	#endregion

	#region settings

	public string FormattingStyle { get; set; } = "Classic";

	#endregion
}
