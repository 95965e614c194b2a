using CommunityToolkit.Mvvm.ComponentModel;
using DaldaTia.Infrastructure.WPF.Services;

namespace DaldaTia.Infrastructure.WPF;

/// <summary>
/// The base of a main window's view model: the window title and smart-help header for binding,
/// the close request the window hands in, and the confirmation asked before closing.
/// </summary>
public abstract class DaldaTiaShellViewModelBase(string windowTitle, string toolTipSmartHelpHeader, IDaldaTiaDialogService dialogService)
    : ObservableObject
{
    public string WindowTitle { get; } = windowTitle;

    public string ToolTipSmartHelpHeader { get; } = toolTipSmartHelpHeader;

    public Action RequestClose { get; set; }

    public bool ConfirmClose()
    {
        return dialogService.Confirm("Are you sure you want to close " + WindowTitle + "?", WindowTitle);
    }
}
