/*
 * Formats CREATE TRIGGER, CREATE OR ALTER TRIGGER and ALTER TRIGGER statements into a fixed clause
 * layout. The layout is a header line with the trigger name, then indented lines for ON, optional
 * WITH options, timing plus events, and optional NOT FOR REPLICATION. These are followed by either
 * an AS EXTERNAL NAME clause or an AS BEGIN ... END body. Each public entry point passes its own
 * keyword header to one shared builder and hands the whole statement to the FallbackFormatter if
 * building throws. Body statements are formatted by sending each one back through the
 * SqlNodeFormatter dispatcher with a deeper indent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SqlServer.TransactSql.ScriptDom;

using DaldaTia.Utilities.TSqlFormatter.Styles;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

internal sealed class TriggerFormatter
{
    // -- Construction --

    public TriggerFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback)
    {
        _dispatcher = dispatcher;
        _style = style;
        _fallback = fallback;
    }

    // -- CREATE TRIGGER --

    public string FormatCreateTrigger(CreateTriggerStatement stmt, FormatContext ctx)
    {
        // The catch-all means any exception thrown while building the layout yields the fallback
        // output for the whole statement, never a partial string.
        try
        {
            return FormatTriggerBody(stmt, _style.ApplyKeywordCase("CREATE TRIGGER"), ctx);
        }
        catch
        {
            return _fallback.Format(stmt, ctx);
        }
    }

    // -- CREATE OR ALTER TRIGGER --

    public string FormatCreateOrAlterTrigger(CreateOrAlterTriggerStatement stmt, FormatContext ctx)
    {
        try
        {
            return FormatTriggerBody(stmt, _style.ApplyKeywordCase("CREATE OR ALTER TRIGGER"), ctx);
        }
        catch
        {
            return _fallback.Format(stmt, ctx);
        }
    }

    // -- ALTER TRIGGER --

    public string FormatAlterTrigger(AlterTriggerStatement stmt, FormatContext ctx)
    {
        try
        {
            return FormatTriggerBody(stmt, _style.ApplyKeywordCase("ALTER TRIGGER"), ctx);
        }
        catch
        {
            return _fallback.Format(stmt, ctx);
        }
    }

    // -- private helpers --

    private string FormatTriggerTarget(TriggerObject target) =>
        target.TriggerScope switch
        {
            TriggerScope.Database => _style.ApplyKeywordCase("DATABASE"),
            TriggerScope.AllServer => _style.ApplyKeywordCase("ALL SERVER"),
            _ => FormatSchemaObjectName(target.Name),
        };

    /// <summary>
    /// Event actions keep their source text with whitespace collapsed. Other actions are emitted as
    /// the upper-cased enum member name, so Insert becomes INSERT, before keyword casing is
    /// applied.
    /// </summary>
    private string FormatTriggerAction(TriggerAction action) =>
        action.TriggerActionType == TriggerActionType.Event
            ? _style.ApplyKeywordCase(FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(action)))
            : _style.ApplyKeywordCase(action.TriggerActionType.ToString().ToUpperInvariant());

    private string FormatTriggerBody(TriggerStatementBody stmt, string header, FormatContext ctx)
    {
        var sb = new StringBuilder();
        int indent = ctx.Indent;
        // Every clause after the header sits one IndentSize deeper; with Indent 0 and IndentSize
        // 4, the header starts at column 0 and ON, WITH and the timing line start at column 4.
        int clauseIndent = indent + ctx.IndentSize;

        sb.AppendLine(string.Concat(FormatterHelper.Indent(indent), header, " ", FormatSchemaObjectName(stmt.Name)));
        sb.AppendLine(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("ON"), " ",
            FormatTriggerTarget(stmt.TriggerObject)));

        // A null or empty option list produces no WITH line at all.
        if (stmt.Options is { Count: > 0 })
        {
            var optionTexts = stmt.Options.Select(o =>
                o is ExecuteAsTriggerOption exOpt
                    ? FormatterHelper.FormatExecuteAsOption(exOpt.ExecuteAsClause, _style)
                    : FormatterHelper.ExtractNodeText(o, _style)).ToList();
            sb.AppendLine(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("WITH"), " ",
                string.Join(", ", optionTexts)));
        }

        // Any timing value other than the three listed is written as AFTER.
        string triggerTiming = stmt.TriggerType switch
        {
            TriggerType.After => _style.ApplyKeywordCase("AFTER"),
            TriggerType.InsteadOf => _style.ApplyKeywordCase("INSTEAD OF"),
            TriggerType.For => _style.ApplyKeywordCase("FOR"),
            _ => _style.ApplyKeywordCase("AFTER"),
        };

        string events = string.Join(", ", stmt.TriggerActions.Select(FormatTriggerAction));
        sb.AppendLine(string.Concat(FormatterHelper.Indent(clauseIndent), triggerTiming, " ", events));

        if (stmt.IsNotForReplication)
            sb.AppendLine(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("NOT FOR REPLICATION")));

        // A CLR trigger has no statement body, so the method returns right after the EXTERNAL NAME
        // line; a semicolon is added only when the context asks for one.
        if (stmt.MethodSpecifier is not null)
        {
            sb.Append(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("AS"), " ",
                _style.ApplyKeywordCase("EXTERNAL NAME"), " ",
                FormatterHelper.ExtractNodeText(stmt.MethodSpecifier, _style)));
            if (ctx.AddSemicolon) sb.Append(';');
            return sb.ToString();
        }

        // With AlignClauseBodies, END and the body shift three columns past the clause indent;
        // clauseIndent 4 gives END at 7 and, with IndentSize 4, body statements at 11. The AS
        // BEGIN line itself stays at clauseIndent.
        int bodyIndent = _style.AlignClauseBodies ? clauseIndent + 3 : clauseIndent;
        // The atomic form is used only when the body is exactly one BEGIN ATOMIC statement; its
        // options go on a WITH (...) line under AS BEGIN ATOMIC.
        var atomicBlock = GetAtomicBlock(stmt.StatementList);
        if (atomicBlock is not null)
        {
            sb.Append(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("AS"), " ",
                _style.ApplyKeywordCase("BEGIN ATOMIC")));
            sb.AppendLine();
            sb.Append(string.Concat(FormatterHelper.Indent(bodyIndent), _style.ApplyKeywordCase("WITH"), " (",
                string.Join(", ", atomicBlock.Options.Select(FormatAtomicOption)), ")"));
        }
        else
        {
            sb.Append(string.Concat(FormatterHelper.Indent(clauseIndent), _style.ApplyKeywordCase("AS"), " ", _style.ApplyKeywordCase("BEGIN")));
        }

        // In the plain case a single BEGIN...END wrapper is unwrapped, because AS BEGIN and END
        // are emitted here and would otherwise be doubled.
        IList<TSqlStatement> bodyStmts = atomicBlock is null
            ? GetBodyStatements(stmt.StatementList)
            : atomicBlock.StatementList.Statements;
        if (bodyStmts.Count > 0)
        {
            sb.AppendLine();
            int innerIndent = bodyIndent + ctx.IndentSize;
            // Semicolons are forced on for every inner statement whatever the outer context says,
            // and InStatementList marks them as members of a block.
            var innerCtx = ctx with { Indent = innerIndent, AddSemicolon = true, InStatementList = true };
            for (int i = 0; i < bodyStmts.Count; i++)
            {
                // Statements are separated by a single line break, so the body has no blank lines
                // between them.
                if (i > 0)
                    sb.AppendLine();
                sb.Append(_dispatcher.FormatNode(bodyStmts[i], innerCtx));
            }

            sb.AppendLine();
            sb.Append(string.Concat(FormatterHelper.Indent(bodyIndent), _style.ApplyKeywordCase("END")));
        }
        else
        {
            // An empty body still closes with END so that the BEGIN/END pair written above stays
            // balanced.
            sb.AppendLine();
            sb.Append(string.Concat(FormatterHelper.Indent(bodyIndent), _style.ApplyKeywordCase("END")));
        }

        if (ctx.AddSemicolon) sb.Append(';');
        return sb.ToString();
    }

    private string FormatAtomicOption(AtomicBlockOption option)
    {
        // Known option kinds get their keyword name and " = " placed before the extracted node
        // text; any other kind is emitted as the extracted text alone.
        string optionName = option.OptionKind switch
        {
            AtomicBlockOptionKind.IsolationLevel => "TRANSACTION ISOLATION LEVEL",
            AtomicBlockOptionKind.Language => "LANGUAGE",
            AtomicBlockOptionKind.DateFirst => "DATEFIRST",
            AtomicBlockOptionKind.DateFormat => "DATEFORMAT",
            AtomicBlockOptionKind.DelayedDurability => "DELAYED_DURABILITY",
            _ => null,
        };

        string optionValue = FormatterHelper.ExtractNodeText(option, _style);
        return optionName is null
            ? optionValue
            : _style.ApplyKeywordCase(optionName) + " = " + optionValue;
    }

    private static BeginEndAtomicBlockStatement GetAtomicBlock(StatementList statementList)
    {
        if (statementList is null || statementList.Statements.Count == 0)
            return null;

        // A list with more than one statement, or whose only statement is not an atomic block,
        // returns null and takes the plain BEGIN path.
        return statementList.Statements.Count == 1 && statementList.Statements[0] is BeginEndAtomicBlockStatement atomic
            ? atomic
            : null;
    }

    private static IList<TSqlStatement> GetBodyStatements(StatementList statementList)
    {
        // Returning an empty list for a null or empty statement list lets the caller rely on its
        // Count check alone.
        if (statementList is null || statementList.Statements.Count == 0)
            return [];

        return statementList.Statements.Count == 1 && statementList.Statements[0] is BeginEndBlockStatement block
            ? block.StatementList.Statements
            : statementList.Statements;
    }

    private static string FormatSchemaObjectName(SchemaObjectName name)
    {
        // Each identifier goes through the shared identifier formatter and the parts are joined
        // with dots, so the parts dbo and trg become dbo.trg, subject to that helper's quoting.
        var parts = name.Identifiers.Select(FormatterHelper.FormatIdentifier);
        return string.Join(".", parts);
    }

    private string FormatTriggerOption(TriggerOption o) =>
        o is ExecuteAsTriggerOption exOpt
            ? FormatterHelper.FormatExecuteAsOption(exOpt.ExecuteAsClause, _style)
            : FormatterHelper.ExtractNodeText(o, _style);

    // -- field references --

    private SqlNodeFormatter _dispatcher;
    private StyleBase _style;
    private FallbackFormatter _fallback;
}
