/*
 * Code-behind for the main window: it builds the view model with dialog and clipboard services and
 * a close callback, then binds it as DataContext. It also cancels closing whenever the view model
 * declines.
 */
using DaldaTia.Infrastructure.WPF.Services;
using DaldaTia.Utilities.TSqlFormatter.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace DaldaTia.Utilities.TSqlFormatter;

public partial class DaldaTiaMainWindow
{
	private MainWindowViewModel ViewModel { get; }

	public DaldaTiaMainWindow()
	{
		InitializeComponent();

		var dialogService = new DaldaTiaDialogService(this);
		var clipboardService = new DaldaTiaClipboardService();
		ViewModel = new MainWindowViewModel(Title, DaldaTiaToolTipSmartHelpHeader, dialogService, clipboardService)
		{
			RequestClose = Close
		};

		DataContext = ViewModel;
	}

	private void DaldaTiaBaseWindow_Loaded(object sender, RoutedEventArgs e)
	{
		// Discovery must come first: LoadSettings picks SelectedStyle from AvailableStyles, which
		// would otherwise be empty.
		ViewModel.DiscoverStyles();
		ViewModel.LoadSettings();
	}

	private void DaldaTiaBaseWindow_Closing(object sender, CancelEventArgs e)
	{
		if (!ViewModel.ConfirmClose())
		{
			e.Cancel = true;
			return;
		}
	}
}
