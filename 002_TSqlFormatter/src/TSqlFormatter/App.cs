/*
 * Fills in what the DaldaTiaApplication base leaves to override: a default name, the main window,
 * settings kept for this company and app, and a headless path taken only when exactly three
 * arguments are passed.
 */
using System.Windows;
using DaldaTia.Infrastructure.Settings;
using DaldaTia.Infrastructure.WPF;
using DaldaTia.Utilities.TSqlFormatter.ApplicationData;

namespace DaldaTia.Utilities.TSqlFormatter;

/// <summary>
/// The program's start: <c>TSqlFormatter &lt;style&gt; &lt;input&gt; &lt;output&gt;</c> runs headless,
/// anything else opens the main window.
/// </summary>
public sealed class App : DaldaTiaApplication
{
	[STAThread]
	public static void Main()
	{
		new App().Run();
	}

	protected override string DefaultAppName => "TSqlFormatter";

	protected override Window CreateMainWindow()
	{
		return new DaldaTiaMainWindow();
	}

	protected override void InitializeSettings(string companyName, string appName)
	{
		DaldaTiaApplicationSettings<Settings>.Initialize(new Preferences(companyName, appName, DaldaTiaSettingsLocationOptions.RoamingAppData));
	}

	protected override bool TryRunHeadless(StartupEventArgs e)
	{
		if (e.Args.Length != 3)
		{
			return false;
		}

		// The headless result, cast to int, becomes the process exit code.
		Environment.ExitCode = (int)HeadlessRunner.Run(e.Args[0], e.Args[1], e.Args[2]);
		return true;
	}
}
