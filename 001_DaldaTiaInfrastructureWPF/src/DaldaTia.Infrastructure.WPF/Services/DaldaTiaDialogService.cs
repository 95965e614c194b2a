using System.Windows;

namespace DaldaTia.Infrastructure.WPF.Services;

/// <summary>Asks through a <see cref="DaldaTiaMessageBoxWindow"/> owned by the given window.</summary>
public sealed class DaldaTiaDialogService(Window owner) : IDaldaTiaDialogService
{
    public bool Confirm(string messageText, string messageTitle)
    {
        return DaldaTiaMessageBoxWindow.Show(owner, messageText, messageTitle, DaldaTiaMessageBoxButtonOptions.YesNo)
               == DaldaTiaMessageBoxResultOptions.Yes;
    }
}
