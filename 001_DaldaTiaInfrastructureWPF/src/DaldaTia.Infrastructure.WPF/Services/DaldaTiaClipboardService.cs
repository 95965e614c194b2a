using System.Windows;

namespace DaldaTia.Infrastructure.WPF.Services;

/// <summary>Puts text on the system clipboard.</summary>
public sealed class DaldaTiaClipboardService : IDaldaTiaClipboardService
{
    public void SetText(string text)
    {
        Clipboard.SetText(text);
    }
}
