/*
 * Base for app windows: it holds a dialog result value, derives a smart-help header from Title,
 * and gives subclasses toolbar and visual-tree helpers. Toolbar_Loaded, when wired to a ToolBar's
 * Loaded event, hides its overflow area once the template parts can be found by name.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using DaldaTia.Infrastructure.Extensions;

namespace DaldaTia.Infrastructure.WPF;

public abstract class DaldaTiaBaseWindow : Window
{
    protected DaldaTiaMessageBoxResultOptions DaldaTiaMessageBoxResult { get; set; }

    // Pulled dynamically from the Window.Title so every dialog's smart-help tab
    // reads "<Title> Smart Help".
    public string DaldaTiaToolTipSmartHelpHeader => Title + " Smart Help";

    /// <summary>
    /// Template parts are looked up by name, and a missing part is skipped, so toolbars with other
    /// templates are left unchanged.
    /// </summary>
    protected static void HideToolbarOverflowGrid(ToolBar toolBar)
    {
        if (toolBar != null)
        {
            if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
            {
                mainPanelBorder.Margin = new Thickness(-2.0);
            }
        }
    }

    protected void Toolbar_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ToolBar toolbar)
        {
            HideToolbarOverflowGrid(toolbar);
        }
    }

    /// <summary>
    /// Walks up the visual tree and returns the first TFind. It returns null on reaching a TStopAt
    /// or the root. The match is checked first, so a node that is both types is returned.
    /// </summary>
    protected static TFind? FindAncestorStoppingAt<TFind, TStopAt>(object? source)
        where TFind : DependencyObject
        where TStopAt : DependencyObject
    {
        if (source is not DependencyObject current)
        {
            return null;
        }

        while (current != null)
        {
            if (current is TFind match)
            {
                return match;
            }

            if (current is TStopAt)
            {
                return null;
            }

            current = VisualTreeHelper.GetParent(current);

        }

        return null;
    }
}
