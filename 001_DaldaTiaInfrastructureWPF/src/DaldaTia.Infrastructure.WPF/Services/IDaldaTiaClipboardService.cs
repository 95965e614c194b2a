/*
 * The clipboard contract that DaldaTiaClipboardService fulfils through the system clipboard.
 */
namespace DaldaTia.Infrastructure.WPF.Services;

public interface IDaldaTiaClipboardService
{
    void SetText(string text);
}
