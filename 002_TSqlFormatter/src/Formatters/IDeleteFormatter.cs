/*
 * Contract for rendering a ScriptDom DELETE statement as text with context.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal interface IDeleteFormatter
{
	string FormatDelete( DeleteStatement stmt, FormatContext ctx );
}
