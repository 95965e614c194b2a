using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DaldaTia.Infrastructure.WPF;

/// <summary>
/// A markup extension that gives a tooltip showing <see cref="Lines"/>, one a line:
/// <c>ToolTip="{local:MyToolTipLines}"</c>.
/// </summary>
public abstract class DaldaTiaToolTipLinesMarkupExtensionBase : MarkupExtension
{
    protected abstract ObservableCollection<string> Lines { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return new ToolTip
        {
            Content = new TextBlock { Text = string.Join(Environment.NewLine, Lines) }
        };
    }
}
