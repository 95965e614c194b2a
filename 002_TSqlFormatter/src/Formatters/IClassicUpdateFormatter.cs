/*
 * Contract for turning ScriptDom UPDATE and MERGE nodes into text, sharing a FormatContext.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal interface IClassicUpdateFormatter
{
	string FormatUpdateStatement( UpdateStatement node, FormatContext ctx );
	string FormatMergeStatement( MergeStatement node, FormatContext ctx );
}
