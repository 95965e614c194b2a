/*
 * Contract for rendering a ScriptDom MERGE statement as text with context.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal interface IComfortableMergeFormatter
{
	string FormatMerge( MergeStatement stmt, FormatContext ctx );
}
