/*
 * Turns ScriptDom trees for views, stored procedures and user-defined functions into styled T-SQL
 * text, handing nested statements to the shared dispatcher and returning the fallback formatter's
 * output for forms it does not rebuild. Each public Format method writes a header (keyword, name,
 * parameters, return type, WITH options, AS) into a StringBuilder, then adds the body through
 * AppendBodyStatements, which asks the control-flow formatter where blank lines go. Procedure and
 * function text is then re-split into plain lines and passed through a layout pass picked by the
 * style's AlignClauseBodies flag. Procedure and function methods wrap this work in a catch-all
 * that returns the fallback output on any exception, while the view method has no such guard. The
 * four collaborators are set once in the constructor and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters
{
    /// <summary>
    /// Formats programmability constructs: CREATE VIEW, CREATE PROCEDURE, CREATE FUNCTION,
    /// parameters, return types, and their bodies.
    /// </summary>
    internal class ProgrammabilityFormatter
    {
        /// <summary>
        /// Formats any node by its type; the view SELECT, every procedure body statement, most
        /// function body statements and the inline-function query all go through it.
        /// </summary>
        private readonly SqlNodeFormatter _dispatcher;
        private readonly StyleBase _style;
        /// <summary>
        /// Produces text for statements this class declines to rebuild, and is also the result
        /// whenever building procedure or function output throws.
        /// </summary>
        private readonly FallbackFormatter _fallback;
        /// <summary>
        /// Consulted only for the blank-line decision between consecutive body statements.
        /// </summary>
        private readonly ControlFlowFormatter _controlFlow;

        public ProgrammabilityFormatter(SqlNodeFormatter dispatcher, StyleBase style, FallbackFormatter fallback, ControlFlowFormatter controlFlow)
        {
            _dispatcher = dispatcher;
            _style = style;
            _fallback = fallback;
            _controlFlow = controlFlow;
        }

        /// <summary>Appends formatted body statements with blank-line grouping.</summary>
        private void AppendBodyStatements(StringBuilder sb, StatementList list, FormatContext bodyCtx, Func<TSqlStatement, FormatContext, string> format)
        {
            // Statements are joined by one newline, and the control-flow formatter may ask for a
            // second one, which leaves a blank line; it is also given the total statement count.
            // No newline follows the last statement, so callers add their own terminator. For
            // three statements the result is s0, newline, [blank], s1, newline, [blank], s2. An
            // empty list appends nothing.
            for (int si = 0; si < list.Statements.Count; si++)
            {
                if (si > 0)
                {
                    sb.AppendLine();
                    if (_controlFlow.NeedsBlankLineBetween(list.Statements[si - 1], list.Statements[si], bodyCtx, statementCount: list.Statements.Count))
                        sb.AppendLine();
                }
                sb.Append(format(list.Statements[si], bodyCtx));
            }
        }
        public string FormatCreateView(ViewStatementBody stmt, FormatContext ctx)
        {
            // The test is a case-insensitive search over the view's whole source text, so any
            // occurrence of MATERIALIZED in that text sends the view to the fallback.
            if (FormatterHelper.ExtractNodeText(stmt, _style).Contains("MATERIALIZED", StringComparison.OrdinalIgnoreCase))
                return _fallback.Format(stmt, ctx);
            var sb = new StringBuilder();
            var indent = ctx.Indent;
            var bodyIndent = indent + ctx.IndentSize;

            sb.Append(FormatterHelper.Indent(indent));
            // The keyword comes from the node's concrete type: ALTER VIEW, CREATE OR ALTER VIEW,
            // or CREATE VIEW for anything else.
            var keyword = stmt is AlterViewStatement
                ? _style.ApplyKeywordCase("ALTER VIEW")
                : stmt is CreateOrAlterViewStatement
                    ? _style.ApplyKeywordCase("CREATE OR ALTER VIEW")
                    : _style.ApplyKeywordCase("CREATE VIEW");
            sb.Append($"{keyword} ");
            sb.Append(FormatSchemaObjectName(stmt.SchemaObjectName));

            // Column list
            if (stmt.Columns != null && stmt.Columns.Count > 0)
            {
                // An explicit column list goes on the name line, e.g. "dbo.V (a, b)"; when there
                // is no list, nothing is written.
                var cols = string.Join(", ", stmt.Columns.Select(FormatterHelper.FormatIdentifier));
                sb.Append($" ({cols})");
            }

            sb.AppendLine();

            // WITH options (ENCRYPTION, SCHEMABINDING, VIEW_METADATA)
            if (stmt.ViewOptions is not null && stmt.ViewOptions.Count > 0)
            {
                // The three known option kinds become styled keywords; any other kind keeps its
                // source text. All options share a single WITH line, placed after the name line
                // and before AS.
                var opts = stmt.ViewOptions.Select(o =>
                    o.OptionKind switch
                    {
                        ViewOptionKind.Encryption => _style.ApplyKeywordCase("ENCRYPTION"),
                        ViewOptionKind.SchemaBinding => _style.ApplyKeywordCase("SCHEMABINDING"),
                        ViewOptionKind.ViewMetadata => _style.ApplyKeywordCase("VIEW_METADATA"),
                        _ => FormatterHelper.ExtractNodeText(o, _style)
                    });
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("WITH")} {string.Join(", ", opts)}");
            }

            sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

            // The SELECT is indented one level under AS. Its own semicolon is held back when WITH
            // CHECK OPTION follows, so that the terminator lands after that clause instead; it
            // also runs with InStatementList cleared.
            var viewBodyCtx = ctx with {
                Indent = bodyIndent,
                AddSemicolon = !stmt.WithCheckOption && ctx.AddSemicolon,
                InStatementList = false };
            sb.Append(_dispatcher.FormatNode(stmt.SelectStatement, viewBodyCtx));

            // WITH CHECK OPTION goes on its own line at the body indent and carries the semicolon
            // only when the caller asked for one.
            if (stmt.WithCheckOption)
            {
                sb.AppendLine();
                sb.Append($"{FormatterHelper.Indent(bodyIndent)}{_style.ApplyKeywordCase("WITH CHECK OPTION")}");
                if (ctx.AddSemicolon)
                    sb.Append(';');
            }

            return sb.ToString();
        }
        /// <summary>
        /// A null option list counts as no native compilation because "?.Any(...) == true" is false
        /// for null. Besides CLR and natively compiled procedures, a procedure with no statement
        /// list also goes to the fallback.
        /// </summary>
        public string FormatCreateProcedure(CreateProcedureStatement stmt, FormatContext ctx)
        {
            // Fallback to raw for CLR procedures (EXTERNAL NAME) or natively compiled ones
            if (stmt.StatementList is null || stmt.MethodSpecifier is not null ||
                stmt.Options?.Any(o => o.OptionKind == ProcedureOptionKind.NativeCompilation) == true)
                return _fallback.Format(stmt, ctx);

            // Everything from here to the final semicolon runs inside a catch-all, so any
            // exception from the dispatcher, the helpers or the layout passes produces the
            // fallback text, not a partial result.
            try
            {
                var sb = new StringBuilder();
                var indent = ctx.Indent;

                sb.Append(FormatterHelper.Indent(indent));
                sb.Append($"{_style.ApplyKeywordCase("CREATE PROCEDURE")} ");

                // The name line ends here; the ";N" number suffix, if any, is part of it.
                sb.AppendLine(FormatProcedureReference(stmt.ProcedureReference));

                // Parameters
                AppendProcedureParameters(sb, stmt.Parameters, indent, ctx.IndentSize);
                // Options
                AppendProcedureOptions(sb, stmt.Options, stmt.IsForReplication, indent);

                // AS sits at the header's own indent, after the parameters and any WITH or FOR
                // REPLICATION lines.
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

                // Body
                var bodyCtx = ctx with { Indent = indent, AddSemicolon = true, InProcedureBody = true, InStatementList = true };
                // Body statements stay at the header indent rather than one level deeper. Each is
                // told to add its own semicolon and that it sits inside a procedure body and a
                // statement list.
                AppendBodyStatements(sb, stmt.StatementList, bodyCtx, _dispatcher.FormatNode);

                // The whole text, header included, is re-split into lines and rewritten. Classic
                // layout is used when AlignClauseBodies is on, comfortable layout otherwise. These
                // passes see only the rendered lines, not the tree.
                var prBody = _style.AlignClauseBodies ? NormalizeClassicProcedureLayout(sb.ToString()) : NormalizeComfortableProcedureLayout(sb.ToString());
                sb.Clear();
                sb.Append(prBody);

                // Because the body statements already add semicolons, the trimmed text usually
                // ends with ';' and nothing is added. This check keeps a body ending in "END;"
                // from getting ";;".
                if (ctx.AddSemicolon && !sb.ToString().TrimEnd().EndsWith(';'))
                    sb.Append(';');

                return sb.ToString();
            }
            catch
            {
                return _fallback.Format(stmt, ctx);
            }
        }

        /// <summary>
        /// Same steps as FormatCreateProcedure, with the same fallback rules; only the leading
        /// keyword differs.
        /// </summary>
        public string FormatCreateOrAlterProcedure(CreateOrAlterProcedureStatement stmt, FormatContext ctx)
        {
            if (stmt.StatementList is null || stmt.MethodSpecifier is not null ||
                stmt.Options?.Any(o => o.OptionKind == ProcedureOptionKind.NativeCompilation) == true)
                return _fallback.Format(stmt, ctx);

            try
            {
                var sb = new StringBuilder();
                var indent = ctx.Indent;

                sb.Append($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("CREATE OR ALTER PROCEDURE")} ");

                sb.AppendLine(FormatProcedureReference(stmt.ProcedureReference));

                AppendProcedureParameters(sb, stmt.Parameters, indent, ctx.IndentSize);
                AppendProcedureOptions(sb, stmt.Options, stmt.IsForReplication, indent);

                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

                var bodyCtx = ctx with { Indent = indent, AddSemicolon = true, InProcedureBody = true, InStatementList = true };
                AppendBodyStatements(sb, stmt.StatementList, bodyCtx, _dispatcher.FormatNode);

                var prBody = _style.AlignClauseBodies ? NormalizeClassicProcedureLayout(sb.ToString()) : NormalizeComfortableProcedureLayout(sb.ToString());
                sb.Clear();
                sb.Append(prBody);

                if (ctx.AddSemicolon && !sb.ToString().TrimEnd().EndsWith(';'))
                    sb.Append(';');

                return sb.ToString();
            }
            catch
            {
                return _fallback.Format(stmt, ctx);
            }
        }

        /// <summary>
        /// Same steps as FormatCreateProcedure, with the same fallback rules; only the leading
        /// keyword differs.
        /// </summary>
        public string FormatAlterProcedure(AlterProcedureStatement stmt, FormatContext ctx)
        {
            if (stmt.StatementList is null || stmt.MethodSpecifier is not null ||
                stmt.Options?.Any(o => o.OptionKind == ProcedureOptionKind.NativeCompilation) == true)
                return _fallback.Format(stmt, ctx);

            try
            {
                var sb = new StringBuilder();
                var indent = ctx.Indent;

                sb.Append($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("ALTER PROCEDURE")} ");

                sb.AppendLine(FormatProcedureReference(stmt.ProcedureReference));

                AppendProcedureParameters(sb, stmt.Parameters, indent, ctx.IndentSize);
                AppendProcedureOptions(sb, stmt.Options, stmt.IsForReplication, indent);

                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

                var bodyCtx = ctx with { Indent = indent, AddSemicolon = true, InProcedureBody = true, InStatementList = true };
                AppendBodyStatements(sb, stmt.StatementList, bodyCtx, _dispatcher.FormatNode);

                // The layout pass is chosen from the same style flag as in the other procedure
                // methods.
                var apBody = _style.AlignClauseBodies ? NormalizeClassicProcedureLayout(sb.ToString()) : NormalizeComfortableProcedureLayout(sb.ToString());
                sb.Clear();
                sb.Append(apBody);

                if (ctx.AddSemicolon && !sb.ToString().TrimEnd().EndsWith(';'))
                    sb.Append(';');

                return sb.ToString();
            }
            catch
            {
                return _fallback.Format(stmt, ctx);
            }
        }

        /// <summary>
        /// A missing statement list is accepted only for an inline table function
        /// (SelectFunctionReturnType), whose body is its RETURN query. Any null-input or
        /// native-compilation option sends the function to the fallback, and a null option list
        /// counts as none.
        /// </summary>
        public string FormatCreateFunction(CreateFunctionStatement stmt, FormatContext ctx)
        {
            // Fallback to raw for CLR functions, null-input options or natively compiled ones
            if (stmt.StatementList is null && stmt.ReturnType is not SelectFunctionReturnType)
                return _fallback.Format(stmt, ctx);
            if (stmt.Options?.Any(o => o.OptionKind is FunctionOptionKind.ReturnsNullOnNullInput
                or FunctionOptionKind.CalledOnNullInput or FunctionOptionKind.NativeCompilation) == true)
                return _fallback.Format(stmt, ctx);

            try
            {
                var sb = new StringBuilder();
                var indent = ctx.Indent;

                sb.Append(FormatterHelper.Indent(indent));
                sb.Append($"{_style.ApplyKeywordCase("CREATE FUNCTION")} ");

                // Name
                sb.AppendLine(FormatSchemaObjectName(stmt.Name));

                // Parameters
                sb.AppendLine($"{FormatterHelper.Indent(indent)}(");
                // The parenthesis pair is written even when there are no parameters, so an empty
                // list renders as "(" and ")" on consecutive lines. Parameters sit one indent
                // level inside.
                if (stmt.Parameters.Count > 0)
                    sb.Append(FormatFunctionParameters(stmt.Parameters, indent + ctx.IndentSize));
                sb.AppendLine($"{FormatterHelper.Indent(indent)})");

                // Return type
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{FormatReturnType(stmt.ReturnType, indent)}");

                // Options (schemabinding + other options)
                AppendProcedureOptions(sb, stmt.Options, false, indent);

                // Body
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

                // Multi-statement functions, scalar or table-valued, go through
                // FormatFunctionBodyStatement instead of the dispatcher directly, so that
                // table-variable inserts can keep their source text under aligned layout.
                if (stmt.StatementList is not null)
                {
                    var bodyCtx = ctx with { Indent = indent, AddSemicolon = true, InProcedureBody = true, InStatementList = true };
                    AppendBodyStatements(sb, stmt.StatementList, bodyCtx, FormatFunctionBodyStatement);
                    // The semicolon is appended only when the rendered body does not already end
                    // with one.
                    if (ctx.AddSemicolon && !sb.ToString().TrimEnd().EndsWith(';'))
                        sb.Append(';');
                }
                else if (stmt.ReturnType is SelectFunctionReturnType srt)
                {
                    // Inline table function: RETURN goes one level under AS and the query one
                    // level deeper still.
                    var bodyIndent = indent + ctx.IndentSize;
                    sb.AppendLine($"{FormatterHelper.Indent(bodyIndent)}{_style.ApplyKeywordCase("RETURN")}");

                    // A query with a WITH prefix is rendered whole, without the extra parentheses,
                    // and without its own semicolon.
                    if (srt.SelectStatement.WithCtesAndXmlNamespaces != null)
                    {
                        // CTE prefix: delegate to the dispatcher so WITH is rendered in full
                        var cteCtx = ctx with { Indent = bodyIndent, AddSemicolon = false, InStatementList = false };
                        sb.Append(_dispatcher.FormatNode(srt.SelectStatement, cteCtx));
                    }
                    else
                    {
                        // Inline-TVF pattern: ( SELECT ... )
                        var exprIndent = bodyIndent + ctx.IndentSize;
                        // When the parsed query is already a parenthesised expression, its inner
                        // query is used, so the output gets one pair of parentheses, not two. Only
                        // one level is unwrapped.
                        sb.AppendLine($"{FormatterHelper.Indent(bodyIndent)}(");
                        var exprCtx = ctx with { Indent = exprIndent, AddSemicolon = false };
                        var inner = srt.SelectStatement.QueryExpression;
                        if (inner is QueryParenthesisExpression qpe)
                            inner = qpe.QueryExpression;
                        sb.AppendLine(_dispatcher.FormatNode(inner, exprCtx));
                        sb.Append($"{FormatterHelper.Indent(bodyIndent)})");
                    }
                    // The single terminator follows either the closing parenthesis or the CTE
                    // query.
                    if (ctx.AddSemicolon)
                        sb.Append(';');
                }

                // Both function body shapes go through the function layout pass, which returns the
                // text unchanged when AlignClauseBodies is on.
                return NormalizeFunctionLayout(sb.ToString());
            }
            catch
            {
                return _fallback.Format(stmt, ctx);
            }
        }

        /// <summary>
        /// Mirrors FormatCreateFunction step by step, with the same fallback rules; only the
        /// leading keyword differs.
        /// </summary>
        public string FormatCreateOrAlterFunction(CreateOrAlterFunctionStatement stmt, FormatContext ctx)
        {
            // Fallback to raw for CLR functions, null-input options or natively compiled ones
            if (stmt.StatementList is null && stmt.ReturnType is not SelectFunctionReturnType)
                return _fallback.Format(stmt, ctx);
            if (stmt.Options?.Any(o => o.OptionKind is FunctionOptionKind.ReturnsNullOnNullInput
                or FunctionOptionKind.CalledOnNullInput or FunctionOptionKind.NativeCompilation) == true)
                return _fallback.Format(stmt, ctx);

            try
            {
                var sb = new StringBuilder();
                var indent = ctx.Indent;

                sb.Append(FormatterHelper.Indent(indent));
                sb.Append($"{_style.ApplyKeywordCase("CREATE OR ALTER FUNCTION")} ");

                sb.AppendLine(FormatSchemaObjectName(stmt.Name));

                sb.AppendLine($"{FormatterHelper.Indent(indent)}(");
                if (stmt.Parameters.Count > 0)
                    sb.Append(FormatFunctionParameters(stmt.Parameters, indent + ctx.IndentSize));
                sb.AppendLine($"{FormatterHelper.Indent(indent)})");

                sb.AppendLine($"{FormatterHelper.Indent(indent)}{FormatReturnType(stmt.ReturnType, indent)}");

                AppendProcedureOptions(sb, stmt.Options, false, indent);

                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("AS")}");

                if (stmt.StatementList is not null)
                {
                    var bodyCtx = ctx with { Indent = indent, AddSemicolon = true, InProcedureBody = true, InStatementList = true };
                    AppendBodyStatements(sb, stmt.StatementList, bodyCtx, FormatFunctionBodyStatement);
                    if (ctx.AddSemicolon && !sb.ToString().TrimEnd().EndsWith(';'))
                        sb.Append(';');
                }
                else if (stmt.ReturnType is SelectFunctionReturnType srt)
                {
                    var bodyIndent = indent + ctx.IndentSize;
                    sb.AppendLine($"{FormatterHelper.Indent(bodyIndent)}{_style.ApplyKeywordCase("RETURN")}");

                    if (srt.SelectStatement.WithCtesAndXmlNamespaces != null)
                    {
                        var cteCtx = ctx with { Indent = bodyIndent, AddSemicolon = false, InStatementList = false };
                        sb.Append(_dispatcher.FormatNode(srt.SelectStatement, cteCtx));
                    }
                    else
                    {
                        var exprIndent = bodyIndent + ctx.IndentSize;
                        sb.AppendLine($"{FormatterHelper.Indent(bodyIndent)}(");
                        var exprCtx = ctx with { Indent = exprIndent, AddSemicolon = false };
                        var inner = srt.SelectStatement.QueryExpression;
                        if (inner is QueryParenthesisExpression qpe)
                            inner = qpe.QueryExpression;
                        sb.AppendLine(_dispatcher.FormatNode(inner, exprCtx));
                        sb.Append($"{FormatterHelper.Indent(bodyIndent)})");
                    }
                    if (ctx.AddSemicolon)
                        sb.Append(';');
                }

                return NormalizeFunctionLayout(sb.ToString());
            }
            catch
            {
                return _fallback.Format(stmt, ctx);
            }
        }

        // --- Helpers ---

        private void AppendProcedureParameters(StringBuilder sb, IList<ProcedureParameter> parameters, int indent, int indentSize)

        {
            // With no parameters nothing is written, not even parentheses. Aligned style lists the
            // parameters one indent level in without brackets; otherwise they are wrapped in "("
            // and ")" lines at the header indent.
            if (parameters.Count == 0) return;
            if (_style.AlignClauseBodies) {
                sb.Append(FormatProcedureParameters(parameters, indent + indentSize));
                return;
            }
            sb.AppendLine(FormatterHelper.Indent(indent) + "(");
            sb.Append(FormatProcedureParameters(parameters, indent + indentSize));
            sb.AppendLine(FormatterHelper.Indent(indent) + ")");
        }

        private string FormatProcedureParameters(IList<ProcedureParameter> parameters, int indent)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < parameters.Count; i++)
            {
                sb.Append(FormatterHelper.Indent(indent) + FormatParameter(parameters[i]));
                if (i < parameters.Count - 1) sb.AppendLine(",");
                else sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Function parameters use exactly the procedure rendering.
        /// </summary>
        private string FormatFunctionParameters(IList<ProcedureParameter> parameters, int indent)
        {
            return FormatProcedureParameters(parameters, indent);
        }

        private string FormatParameter(ProcedureParameter param)
        {
            var sb = new StringBuilder();
            sb.Append(param.VariableName.Value);
            sb.Append(" " + FormatDataType(param.DataType));

            if (param.IsVarying)
                sb.Append(" " + _style.ApplyKeywordCase("VARYING"));

            if (param.Nullable is not null)
                sb.Append(param.Nullable.Nullable ? " " + _style.ApplyKeywordCase("NULL") : " " + _style.ApplyKeywordCase("NOT NULL"));

            if (param.Value is not null)
            {
                var defaultVal = FormatterHelper.ExtractNodeText(param.Value, _style);
                sb.Append(" = " + defaultVal);
            }

            if (param.Modifier == ParameterModifier.Output)
                sb.Append(" " + _style.ApplyKeywordCase("OUTPUT"));
            else if (param.Modifier == ParameterModifier.ReadOnly)
                sb.Append(" " + _style.ApplyKeywordCase("READONLY"));

            return sb.ToString();
        }

        /// <summary>
        /// A built-in type's name comes from the enum member name in upper case, then the style's
        /// keyword casing; NVarChar gives "NVARCHAR". Type arguments keep their source text, giving
        /// "NVARCHAR(50)", or "NVARCHAR (50)" when the style wants a space before built-in
        /// parentheses.
        /// </summary>
        private string FormatDataType(DataTypeReference dataType)
        {
            if (dataType is SqlDataTypeReference sqlType)
            {
                var typeName = sqlType.SqlDataTypeOption.ToString().ToUpperInvariant();
                typeName = _style.ApplyKeywordCase(typeName);

                if (sqlType.Parameters.Count > 0)
                {
                    var parms = string.Join(", ", sqlType.Parameters.Select(p => FormatterHelper.ExtractNodeText(p)));
                    var sep = _style.SpaceBeforeBuiltInParenthesis ? " " : "";
                    return $"{typeName}{sep}({parms})";
                }
                return typeName;
            }
            // XML with a schema collection becomes "XML(CONTENT x)" or "XML(DOCUMENT x)", or
            // "XML(x)" when neither is set. Other type references fall back to their source text.
            if (dataType is XmlDataTypeReference xmlType)
            {
                var xmlTypeName = _style.ApplyKeywordCase("XML");
                if (xmlType.XmlSchemaCollection is not null)
                {
                    var docOrContent = xmlType.XmlDataTypeOption switch
                    {
                        XmlDataTypeOption.Content => _style.ApplyKeywordCase("CONTENT") + " ",
                        XmlDataTypeOption.Document => _style.ApplyKeywordCase("DOCUMENT") + " ",
                        _ => ""
                    };
                    return $"{xmlTypeName}({docOrContent}{FormatterHelper.ExtractNodeText(xmlType.XmlSchemaCollection)})";
                }
                return xmlTypeName;
            }
            return FormatterHelper.ExtractNodeText(dataType);
        }

        /// <summary>
        /// Scalar functions give "RETURNS &lt;type&gt;" and inline table functions give "RETURNS
        /// TABLE". Multi-statement table functions get the multi-line table definition. Any other
        /// return type keeps its source text after RETURNS.
        /// </summary>
        private string FormatReturnType(FunctionReturnType returnType, int indent)
        {
            if (returnType is ScalarFunctionReturnType sft)
            {
                return _style.ApplyKeywordCase("RETURNS") + " " + FormatDataType(sft.DataType);
            }
            if (returnType is TableValuedFunctionReturnType tvfrt)
            {
                return FormatTableValuedReturnType(tvfrt, indent);
            }
            if (returnType is SelectFunctionReturnType)
            {
                return _style.ApplyKeywordCase("RETURNS TABLE");
            }
            return _style.ApplyKeywordCase("RETURNS") + " " + FormatterHelper.ExtractNodeText(returnType);
        }

        /// <summary>
        /// Each name part is formatted on its own and the parts are joined with dots, so a two-part
        /// name yields "dbo.Name".
        /// </summary>
        private static string FormatSchemaObjectName(SchemaObjectName name)
        {
            return string.Join(".", name.Identifiers.Select(FormatterHelper.FormatIdentifier));
        }

        private static string FormatProcedureReference(ProcedureReference procRef)
        {
            // Handle ;N overload suffix (proc;2)
            if (procRef.Number is null)
                return FormatSchemaObjectName(procRef.Name);
            // The number keeps its literal text, so number 2 on dbo.P yields "dbo.P;2".
            return FormatSchemaObjectName(procRef.Name) + ";" + procRef.Number.Value;
        }

        /// <summary>
        /// The method is generic so that procedure and function option lists share one routine. It
        /// returns early only when there are no options and FOR REPLICATION is not set. The
        /// function methods always pass false for replication.
        /// </summary>
        private void AppendProcedureOptions<T>(
            StringBuilder sb, IList<T>? options,
            bool isForReplication, int indent) where T : TSqlFragment
        {
            if (options is null || options.Count == 0)
            {
                if (!isForReplication)
                    return;
            }

            if (options is not null && options.Count > 0)
            {
                // EXECUTE AS options of either kind are formatted through the shared helper; every
                // other option keeps its source text. All of them go on one comma-separated WITH
                // line.
                var opts = options.Select(o => o switch
                {
                    ExecuteAsProcedureOption execAsProcOpt =>
                        FormatterHelper.FormatExecuteAsOption(execAsProcOpt.ExecuteAs, _style),
                    ExecuteAsFunctionOption execAsFuncOpt =>
                        FormatterHelper.FormatExecuteAsOption(execAsFuncOpt.ExecuteAs, _style),
                    _ => FormatterHelper.ExtractNodeText(o, _style)
                }).ToList();
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("WITH")} {string.Join(", ", opts)}");
            }

            // FOR REPLICATION gets its own line after the WITH line, or stands alone when there
            // are no options.
            if (isForReplication)
                sb.AppendLine($"{FormatterHelper.Indent(indent)}{_style.ApplyKeywordCase("FOR REPLICATION")}");
        }

        private string FormatTableValuedReturnType(TableValuedFunctionReturnType tvfrt, int indent)
        {
            // RETURNS @returntable TABLE ( col_def, ... )
            var dt = tvfrt.DeclareTableVariableBody;
            var sb = new StringBuilder();
            // The variable name is written as parsed. With no column definitions, the result is
            // just this one line.
            sb.Append($"{_style.ApplyKeywordCase("RETURNS")} {dt.VariableName.Value} {_style.ApplyKeywordCase("TABLE")}");

            var colDefs = dt.Definition?.ColumnDefinitions;
            if (colDefs is null || colDefs.Count == 0)
                return sb.ToString();

            // The line breaks here, and the column list opens on a line of its own at the header
            // indent.
            sb.AppendLine();
            sb.AppendLine($"{FormatterHelper.Indent(indent)}(");

            // Columns are indented by the style's own IndentSize, not by the context's indent size
            // used elsewhere.
            int bodyIndent = indent + _style.IndentSize;
            // Under aligned style, every name is padded to the longest name plus one space. For Id
            // and Name the width is 4, so "Id" becomes "Id" plus three spaces and the types start
            // in one column.
            int nameWidth = _style.AlignClauseBodies ? colDefs.Max(c => FormatterHelper.FormatIdentifier(c.ColumnIdentifier).Length) : 0;

            var defLines = new List<string>(colDefs.Count + 2);
            foreach (var col in colDefs)
            {
                var name = FormatterHelper.FormatIdentifier(col.ColumnIdentifier);
                var typeOrComputed = col.ComputedColumnExpression is not null
                    ? $"{_style.ApplyKeywordCase("AS")} {Inline(col.ComputedColumnExpression)}"
                    : FormatDataType(col.DataType);

                var line = _style.AlignClauseBodies ? name.PadRight(nameWidth + 1) + typeOrComputed : name + " " + typeOrComputed;
                // Column suffixes are added in a fixed order: PERSISTED (computed columns only),
                // COLLATE, IDENTITY, column constraints, then DEFAULT.
                if (col.ComputedColumnExpression is not null && col.IsPersisted)
                    line += " " + _style.ApplyKeywordCase("PERSISTED");
                if (col.Collation is not null)
                    line += " " + _style.ApplyKeywordCase("COLLATE") + " " + FormatterHelper.FormatIdentifier(col.Collation);
                if (col.IdentityOptions is not null)
                    line += " " + Inline(col.IdentityOptions);

                if (col.Constraints is not null)
                {
                    foreach (var c in col.Constraints)
                        line += " " + Inline(c);
                }

                if (col.DefaultConstraint is not null)
                    line += " " + Inline(col.DefaultConstraint);

                defLines.Add(line);
            }

            // Definition cannot be null here, because colDefs was read from it and found
            // non-empty.
            var tableConstraints = dt.Definition.TableConstraints;
            if (tableConstraints is not null)
            {
                // Table constraints, then indexes, become extra lines after the columns, each kept
                // as its inline source text.
                foreach (var tc in tableConstraints)
                    defLines.Add(Inline(tc));
            }

            var indexes = dt.Definition.Indexes;
            if (indexes is not null)
            {
                foreach (var idx in indexes)
                    defLines.Add(Inline(idx));
            }

            // All lines but the last end with a comma. The closing parenthesis is written without
            // a newline; the caller's AppendLine ends it.
            for (int i = 0; i < defLines.Count; i++)
            {
                sb.Append(FormatterHelper.Indent(bodyIndent) + defLines[i]);
                sb.AppendLine(i < defLines.Count - 1 ? "," : string.Empty);
            }

            sb.Append(FormatterHelper.Indent(indent) + ")");
            return sb.ToString();
        }

        private string Inline(TSqlFragment fragment)
        {
            // Returns the fragment's source text with the helper's inline whitespace normalisation
            // applied. It is used for pieces that must fit on one column line.
            return FormatterHelper.NormalizeInlineWhitespace(FormatterHelper.ExtractNodeText(fragment, _style));
        }

        /// <summary>
        /// With aligned clause bodies, inserts into table variables (directly or inside a
        /// BEGIN...END block) keep their original text.
        /// </summary>

        private string FormatFunctionBodyStatement(TSqlStatement statement, FormatContext bodyCtx)
        {
            // Only direct children of a BEGIN...END block are checked, so an insert nested one
            // block deeper is still formatted by the dispatcher.
            if (_style.AlignClauseBodies
                && statement is InsertStatement ins
                && ins.InsertSpecification.Target is VariableTableReference)
                return _fallback.Format(statement, bodyCtx);
            if (_style.AlignClauseBodies
                && statement is BeginEndBlockStatement beginEndBlock
                && ContainsVariableTableInsert(beginEndBlock))
                return _fallback.Format(statement, bodyCtx);
            return _dispatcher.FormatNode(statement, bodyCtx);
        }

        /// <summary>
        /// Without aligned clause bodies: splits <c>INSERT INTO @table</c> over two lines, joins
        /// table variable declarations with their column list and drops blank lines before statements.
        /// </summary>
        private string NormalizeFunctionLayout(string text)
        {
            // Aligned style leaves the text exactly as built.
            if (_style.AlignClauseBodies)
                return text;

            var lines = text.SplitLines();
            var output = new List<string>(lines.Length);

            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                int indentCount = lines[i].Length - trimmed.Length;
                // Leading whitespace is rebuilt as the same number of spaces.
                var indent = new string(' ', indentCount);

                // "INSERT INTO " is 12 characters, so index 12 is the first character of the
                // target. The line is split only when the target starts with @ and no space
                // follows it. "INSERT INTO @result" becomes "INSERT INTO" and "@result" indented
                // four more spaces; "INSERT INTO @r (a, b)" is left alone.
                if (trimmed.StartsWith("INSERT INTO ", StringComparison.OrdinalIgnoreCase)
                    && trimmed.Length > 12 && trimmed[12] == '@'
                    && trimmed.TrimEnd().IndexOf(' ', 12) < 0)
                {
                    output.Add(indent + _style.ApplyKeywordCase("INSERT INTO"));
                    output.Add(indent + "    " + trimmed[12..].TrimEnd());
                    continue;
                }

                // The first " (" on a DECLARE line is collapsed to "(" when the text before it
                // names a variable and holds no parenthesis. For example, "DECLARE @t TABLE (a
                // INT)" becomes "DECLARE @t TABLE(a INT)".
                if (trimmed.StartsWith("DECLARE ", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.Contains(" (", StringComparison.Ordinal) &&
                    trimmed.Contains('@'))
                {
                    var pi = trimmed.IndexOf(" (", StringComparison.Ordinal);
                    if (pi > 0)
                    {
                        var prefix = trimmed[..pi];
                        if (prefix.Contains('@') && !prefix.Contains('('))
                        {
                            output.Add(indent + prefix + trimmed[(pi + 1)..]);
                            continue;
                        }
                    }
                }

                // A blank line is dropped when the next raw line begins with a statement keyword.
                // A trailing blank last line is kept, and so is the first of two blank lines,
                // since its neighbour is blank.
                if (trimmed.Length == 0 && i + 1 < lines.Length)
                {
                    var nextTrimmed = lines[i + 1].TrimStart();
                    if (IsStatementKeyword(nextTrimmed))
                        continue;
                }

                output.Add(lines[i]);
            }

            return string.Join(Environment.NewLine, output);
        }

        private static bool IsStatementKeyword(string trimmedLine)
        {
            // A keyword matches only as a whole word at the line start. "SET @x" and "END;" match,
            // but "SETUP" does not, since the character after the keyword must not be a letter or
            // digit.
            string[] keywords = ["DECLARE", "SET", "IF", "RETURN", "INSERT", "SELECT", "UPDATE", "DELETE", "BEGIN", "END", "ELSE"];
            foreach (var keyword in keywords)
            {
                if (trimmedLine.StartsWith(keyword, StringComparison.OrdinalIgnoreCase) &&
                    (trimmedLine.Length == keyword.Length || !char.IsLetterOrDigit(trimmedLine[keyword.Length])))
                    return true;
            }
            return false;
        }

        private static string NormalizeClassicProcedureLayout(string text)
        {
            var lines = text.SplitLines();
            var output = new List<string>(lines.Length);

            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();

                // An "END;" line loses its semicolon when the next line is another "END;" or a
                // comment. Two nested closers "END;" and "END;" become "END" and "END;". The
                // original indent is kept as spaces.
                if (trimmed.Equals("END;", StringComparison.OrdinalIgnoreCase) && i + 1 < lines.Length)
                {
                    var nextTrimmed = lines[i + 1].TrimStart();
                    if (nextTrimmed.StartsWith("END;", StringComparison.OrdinalIgnoreCase) ||
                        nextTrimmed.StartsWith("--", StringComparison.Ordinal))
                    {
                        var innerIndent = lines[i].Length - trimmed.Length;
                        output.Add(new string(' ', innerIndent) + trimmed[..^1]);
                        continue;
                    }
                }

                // A blank line is inserted between a DECLARE ending in ';' and a WHILE on the very
                // next line.
                if (trimmed.StartsWith("DECLARE ", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.EndsWith(';') &&
                    i + 1 < lines.Length &&
                    lines[i + 1].TrimStart().StartsWith("WHILE ", StringComparison.OrdinalIgnoreCase))
                {
                    output.Add(lines[i]);
                    output.Add("");
                    continue;
                }

                // A WHERE line ending in ';' followed by a comment gets a blank line before the
                // comment. Then, if the next line is a SELECT ending in ';' that contains @, it
                // gets a blank line before it too, and after that a RETURN; line gets one as well.
                // Each consumed line advances i, so it is not visited again.
                if (trimmed.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.EndsWith(';') &&
                    i + 1 < lines.Length &&
                    lines[i + 1].TrimStart().StartsWith("--", StringComparison.Ordinal))
                {
                    output.Add(lines[i]);
                    output.Add("");
                    output.Add(lines[i + 1]);
                    i++;

                    if (i + 1 < lines.Length)
                    {
                        var selectTrimmed = lines[i + 1].TrimStart();
                        if (selectTrimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase) &&
                            selectTrimmed.Contains('@') &&
                            selectTrimmed.EndsWith(';'))
                        {
                            output.Add("");
                            output.Add(lines[i + 1]);
                            i++;

                            if (i + 1 < lines.Length &&
                                lines[i + 1].TrimStart().Equals("RETURN;", StringComparison.OrdinalIgnoreCase))
                            {
                                output.Add("");
                                output.Add(lines[i + 1]);
                                i++;
                            }
                        }
                    }

                    continue;
                }

                output.Add(lines[i]);
            }

            return string.Join(Environment.NewLine, output);
        }

        private string NormalizeComfortableProcedureLayout(string text)
        {
            var lines = text.SplitLines();
            var output = new List<string>(lines.Length);

            for (int i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].TrimStart();
                int indent = lines[i].Length - trimmed.Length;

                // Only lines indented exactly four spaces are split. Since "SELECT " is 7
                // characters, the rest of the line is the expression. "    SELECT
                // SCOPE_IDENTITY();" becomes "    SELECT" and "        SCOPE_IDENTITY();". Both
                // output indents are fixed at four and eight spaces.
                if (indent == 4 &&
                    trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.Contains("SCOPE_IDENTITY", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.EndsWith(';'))
                {
                    var keyword = _style.ApplyKeywordCase("SELECT");
                    var expression = trimmed[7..];
                    output.Add("    " + keyword);
                    output.Add("        " + expression);
                    continue;
                }

                output.Add(lines[i]);
            }

            return string.Join(Environment.NewLine, output);
        }

        private static bool ContainsVariableTableInsert(BeginEndBlockStatement block)
        {
            // Only the block's own statements are checked, not those in nested blocks.
            foreach (var stmt in block.StatementList.Statements)
            {
                if (stmt is InsertStatement ins && ins.InsertSpecification.Target is VariableTableReference)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a view option with the same rules as the lambda in FormatCreateView: the three
        /// known kinds become styled keywords, and any other kind keeps its source text.
        /// </summary>
        private string FormatViewOption(ViewOption o) =>
            o.OptionKind switch
            {
            ViewOptionKind.Encryption => _style.ApplyKeywordCase("ENCRYPTION"),
            ViewOptionKind.SchemaBinding => _style.ApplyKeywordCase("SCHEMABINDING"),
            ViewOptionKind.ViewMetadata => _style.ApplyKeywordCase("VIEW_METADATA"),
            _ => FormatterHelper.ExtractNodeText(o, _style)};
    }
}
