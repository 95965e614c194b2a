/*
 * Contract for rendering a ScriptDom UPDATE statement as text with context.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal interface IComfortableUpdateFormatter
{
	string FormatUpdate( UpdateStatement stmt, FormatContext ctx );
}
