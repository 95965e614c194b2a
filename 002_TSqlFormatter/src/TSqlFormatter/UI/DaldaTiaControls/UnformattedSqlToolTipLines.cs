/*
 * Markup extension supplying the tooltip lines for the unformatted SQL input, using shared
 * constants for bullets, indentation and line breaks so the text matches the other tooltips.
 */
using System.Collections.ObjectModel;
using System.Windows.Markup;
using DaldaTia.Infrastructure.Constants;
using DaldaTia.Infrastructure.WPF;

namespace DaldaTia.Utilities.TSqlFormatter;

public sealed class UnformattedSqlToolTipLines : DaldaTiaToolTipLinesMarkupExtensionBase
{
	protected override ObservableCollection<string> Lines
	{
		// Each read builds and returns a new collection.
		get
		{
			return
			[
				$"{DaldaTiaConstants.BULLET_POINT}Pasting [Unformatted Sql] will:",
				$"{DaldaTiaConstants.TRIPLE_SPACE}Format the Sql and display it in the [Formatted Sql] section.",
				$"{DaldaTiaConstants.TRIPLE_SPACE}Automatically copy the [Formatted Sql] to the clipboard.",
				$"{DaldaTiaConstants.TRIPLE_SPACE}Display any syntax errors in the [Formatted Sql] section.{DaldaTiaConstants.SINGLE_LINE}",
				$"{DaldaTiaConstants.BULLET_POINT}NOTE: Comments within [Unformatted Sql] will be retained when [Preserve Comments] is enabled.{DaldaTiaConstants.SINGLE_LINE}"
			];
		}
	}
}
