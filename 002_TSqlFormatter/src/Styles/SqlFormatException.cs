using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Styles;

/// <summary>
/// Thrown when an SQL string cannot be parsed. Carries the parser's errors so a
/// caller can report them against the original source it still holds.
/// </summary>
public class SqlFormatException : Exception
{
    /// <summary>
    /// The parse errors reported while scanning and parsing, one per problem. Line and
    /// column numbers refer to the SQL as it arrives at the formatter, which matters when
    /// that text has been prepared first - see SqlBatchSeparator.
    /// </summary>
    public IList<ParseError> Errors { get; }

    /// <summary>
    /// The message holds one "Line x, Column y: message" entry per error, separated by newlines.
    /// Errors are kept as given, with no line remapping here.
    /// </summary>
    public SqlFormatException(IList<ParseError> errors) : base(FormatMessage(errors))
    {
        Errors = errors;
    }

    /// <summary>
    /// An empty error list gives an empty message.
    /// </summary>
    private static string FormatMessage(IList<ParseError> errors) =>
        string.Join(Environment.NewLine, errors.Select(
            error => $"Line {error.Line}, Column {error.Column}: {error.Message}"));
}
