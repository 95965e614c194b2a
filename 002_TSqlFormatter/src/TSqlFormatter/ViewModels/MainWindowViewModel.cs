/*
 * View model for the main window, holding the input SQL, the formatted result, the discovered
 * styles and the chosen style, whose name is kept in preferences. Every change to the input or the
 * style starts a fresh background format and cancels the previous run. The result is then shown
 * and copied to the clipboard. DiscoverStyles must run before LoadSettings, and _isLoading keeps
 * the style assignment during loading from saving or formatting.
 */
using DaldaTia.Infrastructure.WPF;
using DaldaTia.Infrastructure.WPF.Services;
using DaldaTia.Utilities.TSqlFormatter.ApplicationData;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Threading;

namespace DaldaTia.Utilities.TSqlFormatter.ViewModels;

public partial class MainWindowViewModel(string windowTitle, string toolTipSmartHelpHeader, IDaldaTiaDialogService dialogService, IDaldaTiaClipboardService clipboardService)
	: DaldaTiaShellViewModelBase(windowTitle, toolTipSmartHelpHeader, dialogService)
{
	private readonly IDaldaTiaClipboardService _clipboardService          = clipboardService;
	/// <summary>
	/// This is replaced on each FormatSql call, so only the newest run may publish its result.
	/// </summary>
	private CancellationTokenSource?      _formatCancellation;
	/// <summary>
	/// This is true only while LoadSettings runs.
	/// </summary>
	private bool                          _isLoading;

	[ObservableProperty]
	private string                        _unformattedSql                 = string.Empty;

	[ObservableProperty]
	private string                        _formattedSql                   = string.Empty;

	[ObservableProperty]
	private IDiscoverableStyle?           _selectedStyle;

	public ObservableCollection<IDiscoverableStyle> AvailableStyles       { get; } = [];

	[RelayCommand]
	private void ClearInput()
	{
		UnformattedSql                                                      = string.Empty;
	}

	public void DiscoverStyles()
	{
		var styles                                                          = StyleDiscovery.DiscoverStyles();
		AvailableStyles.Clear();

		foreach (var style in styles)
		{
			AvailableStyles.Add(style);
		}
	}

	public void LoadSettings()
	{
		_isLoading                                                          = true;

		Preferences.Current.LoadSettings();
		var validatedStyleName                                              = Preferences.AllSettings.FormattingStyle;

		// If the saved name matches no style, the first available one is used; with no styles at
		// all, SelectedStyle is null.
		SelectedStyle                                                       = AvailableStyles.FirstOrDefault(s => s.Name == validatedStyleName)
																			?? AvailableStyles.FirstOrDefault();

		_isLoading                                                          = false;
		// Saving here persists any fallback choice, which the change handler skipped because
		// _isLoading was still true.
		SaveSettings();
	}

	public void SaveSettings()
	{
		// "Classic" is stored when nothing is selected.
		Preferences.AllSettings.FormattingStyle                             = SelectedStyle?.Name ?? "Classic";

		Preferences.Current.SaveSettings();
	}

	/// <summary>
	/// The background format task, exposed so callers can await it.
	/// </summary>
	internal Task? PendingFormat { get; private set; }

	private void FormatSql()
	{
		if (_isLoading || SelectedStyle == null)
		{
			return;
		}

		// Cancelling marks the previous run's result as stale before a new source is created.
		_formatCancellation?.Cancel();
		_formatCancellation?.Dispose();
		_formatCancellation                                                 = new CancellationTokenSource();

		PendingFormat                                                        = FormatSqlAsync(SelectedStyle, UnformattedSql.Trim(), _formatCancellation.Token);
	}

	private async Task FormatSqlAsync(IDiscoverableStyle style, string unformattedSql, CancellationToken token)
	{
		// Empty input clears the output without starting any background work.
		if (string.IsNullOrEmpty(unformattedSql))
		{
			FormattedSql                                                    = string.Empty;
			return;
		}

		string formatted;

		try
		{
			// The token only stops Task.Run before the delegate starts; a format already running
			// is not interrupted, so the check below discards stale results.
			formatted                                                       = await Task.Run(() => SqlFormatHelper.FormatOrError(style, unformattedSql), token);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// A newer request that arrived during formatting wins, and this result is dropped.
		if (token.IsCancellationRequested)
		{
			return;
		}

		FormattedSql                                                        = formatted;

		try
		{
			// Whatever FormatOrError returned is copied to the clipboard.
			_clipboardService.SetText(FormattedSql);
		}
		catch
		{
			// The clipboard occasionally refuses (contention with another
			// process). The formatted result is still on screen, so losing
			// the clipboard copy is acceptable.
		}
	}

	partial void OnUnformattedSqlChanged(string value)
	{
		FormatSql();
	}

	partial void OnSelectedStyleChanged(IDiscoverableStyle? value)
	{
		// The selection is saved only outside loading and when non-null; the current input is then
		// reformatted with the new style.
		if (!_isLoading && value != null)
		{
			SaveSettings();
		}

		FormatSql();
	}
}
