/*
 * Reformats CREATE EVENT SESSION and DROP EVENT SESSION statements by re-reading the raw ScriptDom
 * token stream instead of walking the parsed object model. For CREATE, ParseEventSessionParts
 * walks the tokens once and builds an EventSessionParts tree: events (name, SET values, ACTION
 * list, WHERE text), targets (name, SET values) and WITH options. FormatClassic or
 * FormatComfortable then renders that tree, chosen by the style's AlignClauseBodies flag. DROP
 * needs only the session name and scope, which ExtractDropParts reads from the tokens. Each parse
 * helper advances a token index, by ref or as its return value, and leaves it on the first token
 * it did not handle, so the caller's loop can carry on from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Formats CREATE EVENT SESSION and DROP EVENT SESSION statements,
/// either in the classic (aligned) or in the comfortable layout.
///
/// Per-event format (classic):
///   ADD EVENT evt.name
///   (
///       SET  param = value,
///            param = value
///       ACTION(sqlserver.x, sqlserver.y)
///       WHERE ([pred] = value
///           AND [pred] = value)
///   )
///
/// Per-target format (classic):
///   ADD TARGET target_package.type
///   (
///       SET param = value
///   )
/// </summary>
internal sealed class EventSessionFormatter
{
  /// <summary>
  /// Supplies keyword casing and the AlignClauseBodies switch that picks the layout. It is the
  /// formatter's only instance field.
  /// </summary>
  private readonly StyleBase _style;

  public EventSessionFormatter(StyleBase style)
  {
    _style = style;
  }

  /// <summary>
  /// Formats a CREATE EVENT SESSION statement.
  /// </summary>
  public string FormatCreateEventSession(CreateEventSessionStatement node, FormatContext ctx)
  {
    // Without a token stream there is nothing to re-parse, so the statement falls back to
    // FormatterHelper.ExtractNodeText.
    var tokens = node.ScriptTokenStream;
    if (tokens is null) return FormatterHelper.ExtractNodeText(node, _style);

    // Parsing is bounded by the statement's own first and last token indexes, so other statements
    // in the same stream are not read.
    var parts = ParseEventSessionParts(tokens, node.FirstTokenIndex, node.LastTokenIndex);

    if (_style.AlignClauseBodies)
      return FormatClassic(parts, ctx);

    return FormatComfortable(parts, ctx);
  }

  /// <summary>
  /// Formats a DROP EVENT SESSION statement.
  /// </summary>
  public string FormatDropEventSession(DropEventSessionStatement node, FormatContext ctx)
  {
    // Same fallback as CREATE. ExtractDropParts indexes the stream directly and needs it.
    if (node.ScriptTokenStream is null)
      return FormatterHelper.ExtractNodeText(node, _style);

    if (_style.AlignClauseBodies)
      return FormatDropClassic(node, ctx);

    return FormatDropComfortable(node, ctx);
  }

  // ── DROP EVENT SESSION (classic — single line) ──

  private string FormatDropClassic(DropEventSessionStatement node, FormatContext ctx)
  {
    var sb = new StringBuilder();
    var outerIndent = FormatterHelper.Indent(ctx.Indent);

    // Example: `drop event session [trace] on server` gives name "[trace]" and scope "server". The
    // scope goes through ApplyKeywordCase and the name does not.
    var (name, scope) = ExtractDropParts(node);

    sb.Append(outerIndent);
    sb.Append($"{_style.ApplyKeywordCase("DROP EVENT SESSION")} {name} {_style.ApplyKeywordCase("ON")} {_style.ApplyKeywordCase(scope)}");

    // The output semicolon depends only on ctx.AddSemicolon, not on whether the input had one.
    if (ctx.AddSemicolon)
      sb.Append(';');

    return sb.ToString();
  }

  // ── CREATE EVENT SESSION (classic) ──

  private string FormatClassic(EventSessionParts parts, FormatContext ctx)
  {
    var sb = new StringBuilder();
    var outerIndent = FormatterHelper.Indent(ctx.Indent);
    // With Indent 0 and IndentSize 4, the CREATE and ADD lines sit at 0 spaces, the option
    // parentheses at 4, and SET/ACTION/WHERE at 8.
    var innerIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
    var deepIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);

    // Computed once for the whole session and passed into every event. An event whose only clause
    // is ACTION, with several actions, expands them one per line when any event in the session has
    // a WHERE that spans lines.
    var hasMultiLineWhere = parts.Events.Any(e =>
      e.WhereClause is not null && IsMultiLineWhere(e.WhereClause));

    // CREATE line
    sb.Append(outerIndent);
    // In the classic layout the name, ON and scope share the CREATE line.
    sb.Append($"{_style.ApplyKeywordCase("CREATE EVENT SESSION")} {parts.Name} {_style.ApplyKeywordCase("ON")} {_style.ApplyKeywordCase(parts.Scope)}");

    // ADD EVENT items
    for (var i = 0; i < parts.Events.Count; i++)
    {
      var evt = parts.Events[i];

      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("ADD EVENT")} {evt.Name}");

      if (evt.HasOptions)
        FormatEventOptionsClassic(sb, evt, ctx, hasMultiLineWhere);

      // Commas separate events only. The target loop writes its own commas, and no comma is
      // written between the last event and the first target.
      if (i < parts.Events.Count - 1)
        sb.Append(',');
    }

    // ADD TARGET items
    for (var t = 0; t < parts.Targets.Count; t++)
    {
      var target = parts.Targets[t];

      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("ADD TARGET")} {target.Name}");

      if (target.SetOptions.Count > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{innerIndent}(");
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("SET")} ");
        // The deep indent plus the four characters of "SET ". With Indent 0 and IndentSize 4 this
        // is column 12, so a second target option lines up under the first.
        var valCol = ctx.Indent + ctx.IndentSize * 2 + 4; // after "SET "
        FormatSetValuesContinuation(sb, target.SetOptions, valCol);
        sb.Append(Environment.NewLine);
        sb.Append($"{innerIndent})");
      }

      if (t < parts.Targets.Count - 1)
        sb.Append(',');
    }

    // WITH clause (only written when options are present)
    if (parts.WithOptions.Count > 0)
      FormatWithClauseClassic(sb, parts, ctx);

    if (ctx.AddSemicolon)
      sb.Append(';');

    return sb.ToString();
  }

  /// <summary>
  /// With two or more of SET, ACTION and WHERE, every keyword is padded to one shared width so all
  /// values start in the same column. With a single clause, the keyword is followed by one space
  /// and the value column depends on that keyword's own length.
  /// </summary>
  private void FormatEventOptionsClassic(StringBuilder sb, EventItem evt, FormatContext ctx, bool hasMultiLineWhere)
  {
    var innerIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
    var deepIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);

    sb.Append(Environment.NewLine);
    sb.Append($"{innerIndent}(");

    var clauseCount = CountClauses(evt);

    if (clauseCount > 1)
    {
      // Classic multi-clause: each keyword gets its own line, padded to a shared width
      // (7 with several SET values, otherwise 8).
      var keywordWidth = evt.SetOptions.Count > 1 ? 7 : 8;

      if (evt.SetOptions.Count > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("SET").PadRight(keywordWidth)}");
        // With Indent 0, IndentSize 4 and width 7, this is 8 + 7 = 15, so continuation SET values
        // are indented 15 spaces.
        var valCol = ctx.Indent + ctx.IndentSize * 2 + keywordWidth;
        FormatSetValuesContinuation(sb, evt.SetOptions, valCol);
      }

      if (evt.Actions.Count > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("ACTION").PadRight(keywordWidth)}");
        var valCol = ctx.Indent + ctx.IndentSize * 2 + keywordWidth;
        // Here the '(' of ACTION sits exactly at valCol, which is the column
        // FormatActionAlignedExpanded aligns its closing ')' to.
        FormatActionAlignedExpanded(sb, evt.Actions, valCol);
      }

      if (evt.WhereClause is not null)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("WHERE").PadRight(keywordWidth)}");
        var valCol = ctx.Indent + ctx.IndentSize * 2 + keywordWidth;
        FormatWhereValueClassic(sb, evt.WhereClause, valCol);
      }
    }
    else
    {
      // Single clause: keyword inline with depth+2, value at keyword + 1 space
      if (evt.SetOptions.Count > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("SET")} ");
        // Single-clause value columns are the deep indent plus the keyword and one space: +4 for
        // SET, +7 for ACTION, +6 for WHERE.
        var valCol = ctx.Indent + ctx.IndentSize * 2 + 4;
        FormatSetValuesContinuation(sb, evt.SetOptions, valCol);
      }

      if (evt.Actions.Count > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("ACTION")} ");
        var afterAction = ctx.Indent + ctx.IndentSize * 2 + 7; // deepIndent + "ACTION "
        // The session-wide flag, not this event's own WHERE, decides between expanded and inline
        // actions. A single-clause event has no WHERE of its own here.
        FormatActionSingleClauseClassic(sb, evt.Actions, afterAction, hasMultiLineWhere);
      }

      if (evt.WhereClause is not null)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}{_style.ApplyKeywordCase("WHERE")} ");
        var valCol = ctx.Indent + ctx.IndentSize * 2 + 6; // deepIndent + "WHERE "
        FormatWhereValueClassic(sb, evt.WhereClause, valCol);
      }
    }

    sb.Append(Environment.NewLine);
    sb.Append($"{innerIndent})");
  }

  /// <summary>
  /// SET values with continuation lines aligned at valCol.
  /// </summary>
  private void FormatSetValuesContinuation(StringBuilder sb, List<string> values, int valCol)
  {
    for (var i = 0; i < values.Count; i++)
    {
      if (i > 0) sb.Append(',');
      if (i > 0)
      {
        sb.Append(Environment.NewLine);
        sb.Append(FormatterHelper.Indent(valCol));
      }
      sb.Append(values[i]);
    }
  }

  /// <summary>
  /// ACTION gets its own line (aligned with SET/WHERE). A single action stays inline;
  /// several actions each go on their own line at openParenCol + 4,
  /// with the closing ) at openParenCol.
  /// </summary>
  private void FormatActionAlignedExpanded(StringBuilder sb, List<string> actions, int openParenCol)
  {
    if (actions.Count == 1)
    {
      // Single action fits inline after ACTION + space
      sb.Append($"({actions[0]})");
      return;
    }

    // Multiple actions: each on its own line, closing paren at openParenCol
    sb.Append('(');

    // Example: openParenCol 15 puts each action at column 19 and the closing ')' back at column 15
    // on its own line.
    var actionIndent = openParenCol + 4;

    for (var i = 0; i < actions.Count; i++)
    {
      sb.Append(Environment.NewLine);
      sb.Append(FormatterHelper.Indent(actionIndent));
      sb.Append(actions[i]);
      if (i < actions.Count - 1) sb.Append(',');
    }

    sb.Append(Environment.NewLine);
    sb.Append($"{FormatterHelper.Indent(openParenCol)})");
  }

  /// <summary>
  /// ACTION in single-clause context: content follows "ACTION " on the same line.
  /// Multi-action with expanded WHERE → expand ACTION too.
  /// Multi-action without expanded WHERE → inline.
  /// Single action → inline.
  /// </summary>
  private void FormatActionSingleClauseClassic(StringBuilder sb, List<string> actions, int afterAction, bool hasMultiLineWhere)
  {
    if (actions.Count == 1)
    {
      // Single action stays inline after "ACTION "
      sb.Append($"({actions[0]})");
      return;
    }

    if (hasMultiLineWhere)
    {
      // Multi-action + expanded WHERE → expand ACTION to match
      var deepIndent = afterAction;
      sb.Append('(');
      var actionIndent = deepIndent + 4;
      for (var i = 0; i < actions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append(FormatterHelper.Indent(actionIndent));
        sb.Append(actions[i]);
        if (i < actions.Count - 1) sb.Append(',');
      }
      sb.Append(Environment.NewLine);
      sb.Append($"{FormatterHelper.Indent(deepIndent)})");
    }
    else
    {
      // Multi-action, no expanded WHERE → flow inline after "ACTION "
      sb.Append('(');
      // Example: afterAction 15 with actions [sqlserver.a, sqlserver.b] gives `(sqlserver.a,`,
      // then 16 spaces and `sqlserver.b)`, so the second action starts directly under the first.
      var flowCol = afterAction + 1; // after ACTION + space + opening paren
      for (var i = 0; i < actions.Count; i++)
      {
        if (i > 0) sb.Append(',');
        if (i > 0)
        {
          sb.Append(Environment.NewLine);
          sb.Append(FormatterHelper.Indent(flowCol));
        }
        sb.Append(actions[i]);
      }
      sb.Append(')');
    }
  }

  /// <summary>
  /// WHERE value after keyword + space. Outer parens inline, AND/OR at valCol.
  /// </summary>
  private void FormatWhereValueClassic(StringBuilder sb, string whereClause, int startCol)
  {
    var clause = whereClause;

    // A clause counts as fully wrapped only when its first '(' closes at its very last character.
    // Text like "(a) AND (b)" fails that test and is split as a whole further down.
    if (clause.StartsWith('('))
    {
      var closeIdx = FindMatchingCloseParen(clause, 0);
      if (closeIdx == clause.Length - 1)
      {
        // Outer parens inline: (pred AND\n  pred)
        var inner = clause[1..^1].Trim();
        // Split parts keep their leading AND/OR, so each continuation line starts with the
        // operator.
        var parts = SplitOnTopLevelBoolOps(inner);

        if (parts.Count == 1)
        {
          // A wrapped clause with no top-level operator is written exactly as parsed, outer
          // parentheses included.
          sb.Append(clause);
        }
        else
        {
          sb.Append('(' + parts[0]);
          // Example: "([a] = 1 AND [b] = 2)" at startCol 15 gives `([a] = 1`, then a line of 16
          // spaces and `AND [b] = 2)`. The operator lines up one column past the '(', under the
          // first predicate.
          var pCol = startCol + 1; // after '('
          for (var i = 1; i < parts.Count; i++)
          {
            sb.Append(Environment.NewLine);
            sb.Append(FormatterHelper.Indent(pCol) + parts[i]);
          }
          sb.Append(')');
        }
        return;
      }
    }

    // For an unwrapped clause there is no '(' to step past, so continuation lines start at
    // startCol itself.
    var topParts = SplitOnTopLevelBoolOps(clause);
    if (topParts.Count == 1)
    {
      sb.Append(topParts[0]);
    }
    else
    {
      sb.Append(topParts[0]);
      for (var i = 1; i < topParts.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append(FormatterHelper.Indent(startCol) + topParts[i]);
      }
    }
  }

  /// <summary>
  /// Writes the WITH clause. With 7 or more events and targets it starts at the
  /// outer indent, otherwise at the clause indent.
  /// </summary>
  private void FormatWithClauseClassic(StringBuilder sb, EventSessionParts parts, FormatContext ctx)
  {
    var outerIndent = FormatterHelper.Indent(ctx.Indent);
    var innerIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
    var itemIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);

    // Option lines are at two IndentSizes in both branches. Only the positions of the WITH keyword
    // and its parentheses change with the item count.
    var totalItems = parts.Events.Count + parts.Targets.Count;

    if (totalItems >= 7)
    {
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("WITH")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}(");
      for (var i = 0; i < parts.WithOptions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{itemIndent}{FormatWithOption(parts.WithOptions[i])}");
        if (i < parts.WithOptions.Count - 1) sb.Append(',');
      }
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent})");
    }
    else
    {
      sb.Append(Environment.NewLine);
      sb.Append($"{innerIndent}{_style.ApplyKeywordCase("WITH")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{innerIndent}(");
      for (var i = 0; i < parts.WithOptions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{itemIndent}{FormatWithOption(parts.WithOptions[i])}");
        if (i < parts.WithOptions.Count - 1) sb.Append(',');
      }
      sb.Append(Environment.NewLine);
      sb.Append($"{innerIndent})");
    }
  }

  // ── DROP EVENT SESSION (comfortable — two lines) ──

  private string FormatDropComfortable(DropEventSessionStatement node, FormatContext ctx)
  {
    var sb = new StringBuilder();
    var outerIndent = FormatterHelper.Indent(ctx.Indent);
    // The keyword takes the first line. The name and scope go on the second, one IndentSize
    // deeper.
    var clauseIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);

    var (name, scope) = ExtractDropParts(node);

    sb.Append(outerIndent);
    sb.Append($"{_style.ApplyKeywordCase("DROP EVENT SESSION")}");
    sb.Append(Environment.NewLine);
    sb.Append($"{clauseIndent}{name} {_style.ApplyKeywordCase("ON")} {_style.ApplyKeywordCase(scope)}");

    if (ctx.AddSemicolon)
      sb.Append(';');

    return sb.ToString();
  }

  // ── CREATE EVENT SESSION (comfortable) ──

  private string FormatComfortable(EventSessionParts parts, FormatContext ctx)
  {
    // The comfortable layout puts each keyword on its own line and its contents one level deeper,
    // with no alignment to keyword widths. The hasMultiLineWhere flag plays no part here.
    var sb = new StringBuilder();
    var outerIndent = FormatterHelper.Indent(ctx.Indent);
    var clauseIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
    var innerIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);
    var deepIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 3);

    // CREATE line + name ON scope at +1
    sb.Append(outerIndent + _style.ApplyKeywordCase("CREATE EVENT SESSION"));
    sb.Append(Environment.NewLine);
    // The name and scope go on their own line, one IndentSize deeper than CREATE.
    sb.Append($"{clauseIndent}{parts.Name} {_style.ApplyKeywordCase("ON")} {_style.ApplyKeywordCase(parts.Scope)}");

    // ADD EVENT items
    for (var i = 0; i < parts.Events.Count; i++)
    {
      var evt = parts.Events[i];

      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("ADD EVENT")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{clauseIndent}{evt.Name}");

      if (evt.HasOptions)
        FormatEventOptionsComfortable(sb, evt, ctx);

      if (i < parts.Events.Count - 1)
        sb.Append(',');
    }

    // ADD TARGET items
    for (var t = 0; t < parts.Targets.Count; t++)
    {
      var target = parts.Targets[t];

      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("ADD TARGET")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{clauseIndent}{target.Name}");

      if (target.SetOptions.Count > 0)
      {
        // Target SET: '(' at the clause indent, SET alone at two levels, then each option at three
        // levels with a comma after all but the last.
        sb.Append(Environment.NewLine);
        sb.Append($"{clauseIndent}(");
        sb.Append(Environment.NewLine);
        sb.Append($"{innerIndent}{_style.ApplyKeywordCase("SET")}");
        for (var i = 0; i < target.SetOptions.Count; i++)
        {
          sb.Append(Environment.NewLine);
          sb.Append($"{deepIndent}{target.SetOptions[i]}");
          if (i < target.SetOptions.Count - 1) sb.Append(',');
        }
        sb.Append(Environment.NewLine);
        sb.Append($"{clauseIndent})");
      }

      if (t < parts.Targets.Count - 1)
        sb.Append(',');
    }

    // WITH clause
    if (parts.WithOptions.Count > 0)
    {
      // Unlike the classic layout, the WITH block here always sits at the outer indent, whatever
      // the number of events and targets.
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}{_style.ApplyKeywordCase("WITH")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent}(");
      for (var i = 0; i < parts.WithOptions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{clauseIndent}{FormatWithOption(parts.WithOptions[i])}");
        if (i < parts.WithOptions.Count - 1) sb.Append(',');
      }
      sb.Append(Environment.NewLine);
      sb.Append($"{outerIndent})");
    }

    if (ctx.AddSemicolon)
      sb.Append(';');

    return sb.ToString();
  }

  /// <summary>
  /// Each clause present gets its keyword on a line at two IndentSizes and its items at three.
  /// ACTION always expands its list inside its own parentheses, even for a single action.
  /// </summary>
  private void FormatEventOptionsComfortable(StringBuilder sb, EventItem evt, FormatContext ctx)
  {
    var innerIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize);
    var deepIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);
    var deeperIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 3);

    sb.Append(Environment.NewLine);
    sb.Append($"{innerIndent}(");

    if (evt.SetOptions.Count > 0)
    {
      sb.Append(Environment.NewLine);
      sb.Append($"{deepIndent}{_style.ApplyKeywordCase("SET")}");
      for (var i = 0; i < evt.SetOptions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deeperIndent}{evt.SetOptions[i]}");
        if (i < evt.SetOptions.Count - 1) sb.Append(',');
      }
    }

    if (evt.Actions.Count > 0)
    {
      sb.Append(Environment.NewLine);
      sb.Append($"{deepIndent}{_style.ApplyKeywordCase("ACTION")}");
      sb.Append(Environment.NewLine);
      sb.Append($"{deepIndent}(");
      for (var i = 0; i < evt.Actions.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deeperIndent}{evt.Actions[i]}");
        if (i < evt.Actions.Count - 1) sb.Append(',');
      }
      sb.Append(Environment.NewLine);
      sb.Append($"{deepIndent})");
    }

    if (evt.WhereClause is not null)
    {
      sb.Append(Environment.NewLine);
      sb.Append($"{deepIndent}{_style.ApplyKeywordCase("WHERE")}");
      FormatWhereComfortable(sb, evt.WhereClause, ctx);
    }

    sb.Append(Environment.NewLine);
    sb.Append($"{innerIndent})");
  }

  /// <summary>
  /// The WHERE keyword is already written; this method adds the lines after it. A fully wrapped
  /// clause gets separate '(' and ')' lines with each split part one level deeper. A clause that
  /// only begins with a parenthesized group writes that group unsplit inside its own parentheses,
  /// then each following AND/OR part at the WHERE indent. An unwrapped clause lists its parts one
  /// level deeper with no parentheses added.
  /// </summary>
  private void FormatWhereComfortable(StringBuilder sb, string whereClause, FormatContext ctx)
  {
    var deepIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 2);
    var deeperIndent = FormatterHelper.Indent(ctx.Indent + ctx.IndentSize * 3);

    var clause = whereClause;
    if (clause.StartsWith('('))
    {
      var closeIdx = FindMatchingCloseParen(clause, 0);

      if (closeIdx == clause.Length - 1)
      {
        // Entire thing in matching parens: break at top-level boolean operators
        var inner = clause[1..^1].Trim();
        var parts = SplitOnTopLevelBoolOps(inner);

        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}(");
        for (var i = 0; i < parts.Count; i++)
        {
          sb.Append(Environment.NewLine);
          sb.Append($"{deeperIndent}{parts[i]}");
        }
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent})");
      }
      else
      {
        // Example: "(a = 1 OR b = 2) AND c = 3" gives a '(' line, `a = 1 OR b = 2` one level
        // deeper, a ')' line, then `AND c = 3` at the WHERE indent.
        var firstParen = clause[1..closeIdx].Trim();
        var followUp = SplitOnTopLevelBoolOps(clause[(closeIdx + 1)..].Trim());

        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent}(");
        sb.Append(Environment.NewLine);
        sb.Append($"{deeperIndent}{firstParen}");
        sb.Append(Environment.NewLine);
        sb.Append($"{deepIndent})");

        foreach (var part in followUp)
        {
          sb.Append(Environment.NewLine);
          sb.Append($"{deepIndent}{part}");
        }
      }
    }
    else
    {
      var parts = SplitOnTopLevelBoolOps(clause);

      for (var i = 0; i < parts.Count; i++)
      {
        sb.Append(Environment.NewLine);
        sb.Append($"{deeperIndent}{parts[i]}");
      }
    }
  }

  // ── WITH clause helpers ──

  private string FormatWithOption(string option)
  {
    // Only the first '=' separates key from value. A leading '=' (index 0), or no '=' at all,
    // sends the whole option through keyword casing.
    var eqIndex = option.IndexOf('=');
    if (eqIndex > 0)
    {
      var key = option[..eqIndex].Trim();
      var value = option[(eqIndex + 1)..].Trim();
      return $"{_style.ApplyKeywordCase(key)} = {FormatWithValue(value)}";
    }

    return _style.ApplyKeywordCase(option);
  }

  private string FormatWithValue(string value)
  {
    // A value of the form "<integer> <word>" keeps the number as written and cases only the text
    // after the first space. Under an upper-casing style, "4096 kb" becomes "4096 KB". A first
    // part that fails int.TryParse, including one too large for Int32, or a value with no space,
    // is keyword-cased whole.
    var trimmed = value.Trim();

    var spaceIdx = trimmed.IndexOf(' ');
    if (spaceIdx > 0)
    {
      var numPart = trimmed[..spaceIdx];
      var identPart = trimmed[spaceIdx..].Trim();
      if (int.TryParse(numPart, out _))
        return $"{numPart} {_style.ApplyKeywordCase(identPart)}";
    }

    return _style.ApplyKeywordCase(trimmed);
  }

  // ── Helpers ──

  /// <summary>
  /// Counts how many clauses an event has (SET, ACTION, WHERE).
  /// </summary>
  private static int CountClauses(EventItem evt)
  {
    // Clauses are counted by content. A SET or ACTION that parsed to an empty list is not counted,
    // even though it set HasOptions.
    var count = 0;
    if (evt.SetOptions.Count > 0) count++;
    if (evt.Actions.Count > 0) count++;
    if (evt.WhereClause is not null) count++;
    return count;
  }

  /// <summary>
  /// Checks whether a WHERE clause string has AND/OR at top level (multi-line).
  /// </summary>
  private bool IsMultiLineWhere(string whereClause)
  {
    // Uses the same wrapped/unwrapped test as FormatWhereValueClassic. The result is true exactly
    // when that method would write the clause on more than one line.
    var clause = whereClause;
    if (clause.StartsWith('('))
    {
      var closeIdx = FindMatchingCloseParen(clause, 0);
      if (closeIdx == clause.Length - 1)
      {
        var inner = clause[1..^1].Trim();
        return SplitOnTopLevelBoolOps(inner).Count > 1;
      }
    }

    return SplitOnTopLevelBoolOps(clause).Count > 1;
  }

  /// <summary>
  /// Splits a text on top-level AND/OR keywords (not inside parentheses).
  /// </summary>
  private static List<string> SplitOnTopLevelBoolOps(string text)
  {
    // Splits only at depth 0 and only where AND/OR follows whitespace, so "BRAND" and "(x OR y)"
    // stay whole. The operator begins the next part. Example: "[a] = 1 AND [b] = 2 OR ([c] = 3 AND
    // [d] = 4)" gives ["[a] = 1", "AND [b] = 2", "OR ([c] = 3 AND [d] = 4)"].
    var result = new List<string>();
    var depth = 0;
    var start = 0;

    for (var i = 0; i < text.Length; i++)
    {
      // FormatterHelper.TrySkipDelimited advances i by ref. Positions it consumes are not checked
      // for parentheses or keywords.
      if (FormatterHelper.TrySkipDelimited(text, ref i))
        continue;

      if (text[i] == '(') depth++;
      else if (text[i] == ')') depth--;
      else if (depth == 0 && i > 0 && char.IsWhiteSpace(text[i - 1]))
      {
        if (MatchKeywordAt(text, i, "AND") || MatchKeywordAt(text, i, "OR"))
        {
          var trimmed = text[start..i].TrimEnd();
          // If the text before the operator is empty after trimming, no split happens and start
          // stays put, so the operator stays inside the current piece.
          if (trimmed.Length > 0)
          {
            result.Add(trimmed);
            start = i;
          }
        }
      }
    }

    var remaining = text[start..].Trim();
    if (remaining.Length > 0)
      result.Add(remaining);

    // Empty or all-whitespace text yields one empty string, so callers always get at least one
    // element.
    return result.Count > 0 ? result : [text.Trim()];
  }

  private static bool MatchKeywordAt(string text, int pos, string keyword)
  {
    // The match is case-insensitive and must be followed by the end of the text, whitespace or
    // '('. "ORDER" and "ANDROID" are rejected; "AND(" and "or x" are accepted. The caller checks
    // for whitespace before the keyword.
    if (pos + keyword.Length > text.Length)
      return false;
    if (!text.Substring(pos, keyword.Length).Equals(keyword, StringComparison.OrdinalIgnoreCase))
      return false;
    if (pos + keyword.Length < text.Length &&
        !char.IsWhiteSpace(text[pos + keyword.Length]) &&
        text[pos + keyword.Length] != '(')
      return false;
    return true;
  }

  private static int FindMatchingCloseParen(string text, int openPos)
  {
    // Callers compare the returned index with the last index of the text to decide whether the
    // whole clause is wrapped.
    return FormatterHelper.FindMatchingParenInCode(text, openPos);
  }

  private (string Name, string Scope) ExtractDropParts(DropEventSessionStatement node)
  {
    var tokens = node.ScriptTokenStream;
    var i = node.FirstTokenIndex;
    var last = node.LastTokenIndex;

    // SkipKeyword moves past a keyword only when it matches. If it does not match, the name and
    // scope are simply taken from whatever single tokens sit at those positions.
    i = SkipKeywords(tokens, i, last, "DROP", "EVENT", "SESSION");
    i = SkipWhitespace(tokens, i, last);

    // The session name is the text of one token, so a bracketed name keeps its brackets.
    var name = tokens[i].Text;
    i++;
    i = SkipWhitespace(tokens, i, last);
    i = SkipKeyword(tokens, i, last, "ON");
    i = SkipWhitespace(tokens, i, last);

    var scope = tokens[i].Text;

    return (name, scope);
  }

  private EventSessionParts ParseEventSessionParts(IList<TSqlParserToken> tokens, int first, int last)
  {
    var parts = new EventSessionParts();
    var i = first;

    i = SkipKeywords(tokens, i, last, "CREATE", "EVENT", "SESSION");
    i = SkipWhitespace(tokens, i, last);

    parts.Name = tokens[i].Text;
    i++;
    i = SkipWhitespace(tokens, i, last);
    i = SkipKeyword(tokens, i, last, "ON");
    i = SkipWhitespace(tokens, i, last);

    parts.Scope = tokens[i].Text;
    i++;
    i = SkipWhitespace(tokens, i, last);

    // Each ADD EVENT or ADD TARGET hands the cursor to its item parser, and WITH hands it to
    // ParseWithOptions. Commas between items are skipped, and the statement's own semicolon ends
    // parsing. Any other token is stepped over, so every pass advances i.
    while (i <= last)
    {
      i = SkipWhitespace(tokens, i, last);
      if (i > last) break;

      if (tokens[i].Text.Equals("ADD", StringComparison.OrdinalIgnoreCase))
      {
        i++;
        i = SkipWhitespace(tokens, i, last);
        // If ADD is followed by neither EVENT nor TARGET, i stays on that token. The next pass
        // sees it and steps over it, unless it is WITH, a comma or a semicolon.
        if (i > last) break;

        if (tokens[i].Text.Equals("EVENT", StringComparison.OrdinalIgnoreCase))
        {
          i++;
          i = SkipWhitespace(tokens, i, last);
          var evt = ParseEventItem(tokens, ref i, last);
          parts.Events.Add(evt);
        }
        else if (tokens[i].Text.Equals("TARGET", StringComparison.OrdinalIgnoreCase))
        {
          i++;
          i = SkipWhitespace(tokens, i, last);
          var target = ParseTargetItem(tokens, ref i, last);
          parts.Targets.Add(target);
        }
      }
      else if (tokens[i].Text.Equals("WITH", StringComparison.OrdinalIgnoreCase))
      {
        i++;
        i = SkipWhitespace(tokens, i, last);
        // The list is assigned rather than appended, so a later WITH would replace earlier
        // options.
        parts.WithOptions = ParseWithOptions(tokens, ref i, last);
      }
      else if (tokens[i].TokenType == TSqlTokenType.Comma)
      {
        i++;
      }
      else if (tokens[i].TokenType == TSqlTokenType.Semicolon)
      {
        break;
      }
      else
      {
        i++;
      }
    }

    return parts;
  }

  /// <summary>
  /// The name is collected first and the parentheses are optional. An empty "()" is consumed and
  /// leaves HasOptions false, as does having no parenthesis at all, so such an event is written
  /// with no option block. Inside the parentheses, SET, ACTION and WHERE are accepted in any order,
  /// and the closing ')' is consumed at the end.
  /// </summary>
  private EventItem ParseEventItem(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var evt = new EventItem();
    evt.Name = CollectDottedName(tokens, ref i, last);
    i = SkipWhitespace(tokens, i, last);

    if (i <= last && tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
    {
      i++;
      i = SkipWhitespace(tokens, i, last);

      if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
      {
        i++;
        return evt;
      }

      while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
      {
        i = SkipWhitespace(tokens, i, last);
        if (i > last || tokens[i].TokenType == TSqlTokenType.RightParenthesis) break;

        // Each clause parser stops on the next clause keyword or on the event's ')', which is what
        // ends this loop. ParseWhereClause returns on that unmatched ')' without consuming it.
        if (tokens[i].Text.Equals("SET", StringComparison.OrdinalIgnoreCase))
        {
          i++;
          i = SkipWhitespace(tokens, i, last);
          evt.SetOptions = ParseSetValues(tokens, ref i, last);
          // HasOptions turns true as soon as a clause keyword is seen, even if its list parses
          // empty.
          evt.HasOptions = true;
        }
        else if (tokens[i].Text.Equals("ACTION", StringComparison.OrdinalIgnoreCase))
        {
          i++;
          i = SkipWhitespace(tokens, i, last);
          evt.Actions = ParseActionValues(tokens, ref i, last);
          evt.HasOptions = true;
        }
        else if (tokens[i].Text.Equals("WHERE", StringComparison.OrdinalIgnoreCase))
        {
          i++;
          i = SkipWhitespace(tokens, i, last);
          evt.WhereClause = ParseWhereClause(tokens, ref i, last);
          evt.HasOptions = true;
        }
        else
        {
          i++;
        }
      }

      if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
        i++;
    }

    return evt;
  }

  /// <summary>
  /// Only a SET directly after '(' is parsed; everything else up to the next ')' is skipped.
  /// ParseSetValues consumes nested parentheses whole, so that ')' is the one that closes the
  /// target.
  /// </summary>
  private TargetItem ParseTargetItem(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var target = new TargetItem();
    target.Name = CollectDottedName(tokens, ref i, last);
    i = SkipWhitespace(tokens, i, last);

    if (i <= last && tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
    {
      i++;
      i = SkipWhitespace(tokens, i, last);

      if (i <= last && tokens[i].Text.Equals("SET", StringComparison.OrdinalIgnoreCase))
      {
        i++;
        i = SkipWhitespace(tokens, i, last);
        target.SetOptions = ParseSetValues(tokens, ref i, last);
      }

      while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
        i++;

      if (i <= last) i++;
    }

    return target;
  }

  /// <summary>
  /// Splits values on top-level commas. It stops without consuming at ')', ACTION or WHERE, and
  /// after a comma also at ADD or at the end of the range. Whitespace and comments become single
  /// spaces between words. A nested '(' group is copied raw through CollectParenthesized, so commas
  /// inside it never split. Example: "collect_statement = (1), max_memory = 10" gives
  /// ["collect_statement = (1)", "max_memory = 10"].
  /// </summary>
  private List<string> ParseSetValues(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var result = new List<string>();
    var current = new StringBuilder();

    while (i <= last)
    {
      if (tokens[i].TokenType == TSqlTokenType.RightParenthesis)
        break;

      if (tokens[i].Text.Equals("ACTION", StringComparison.OrdinalIgnoreCase) ||
          tokens[i].Text.Equals("WHERE", StringComparison.OrdinalIgnoreCase))
        break;

      if (tokens[i].TokenType == TSqlTokenType.Comma)
      {
        var piece = current.ToString().Trim();
        if (piece.Length > 0)
          result.Add(piece);
        current.Clear();
        i++;
        i = SkipWhitespace(tokens, i, last);

        if (i > last)
          break;

        if (tokens[i].Text.Equals("ACTION", StringComparison.OrdinalIgnoreCase) ||
            tokens[i].Text.Equals("WHERE", StringComparison.OrdinalIgnoreCase))
          break;

        // A comma followed by ADD ends the list, leaving the next ADD EVENT or ADD TARGET to the
        // caller.
        if (tokens[i].Text.Equals("ADD", StringComparison.OrdinalIgnoreCase))
          break;

        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
      {
        current.Append(CollectParenthesized(tokens, ref i, last));
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.WhiteSpace || FormatterHelper.IsCommentToken(tokens[i].TokenType))
      {
        // Leading whitespace is dropped because current is still empty. Trailing spaces are
        // trimmed when the piece is stored.
        if (current.Length > 0) current.Append(' ');
        i++;
        continue;
      }

      current.Append(tokens[i].Text);
      i++;
    }

    var final = current.ToString().Trim();
    if (final.Length > 0)
      result.Add(final);

    return result;
  }

  /// <summary>
  /// If no '(' follows, returns an empty list without moving i. Inside the parentheses, whitespace
  /// and comments are dropped entirely, so "sqlserver . sql_text" becomes "sqlserver.sql_text".
  /// Each comma closes an entry, and the closing ')' is consumed.
  /// </summary>
  private List<string> ParseActionValues(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var result = new List<string>();

    if (i > last || tokens[i].TokenType != TSqlTokenType.LeftParenthesis)
      return result;

    i++;
    i = SkipWhitespace(tokens, i, last);

    var current = new StringBuilder();
    while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
    {
      if (tokens[i].TokenType == TSqlTokenType.Comma)
      {
        var piece = current.ToString().Trim();
        if (piece.Length > 0)
          result.Add(piece);
        current.Clear();
        i++;
        i = SkipWhitespace(tokens, i, last);
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.WhiteSpace || FormatterHelper.IsCommentToken(tokens[i].TokenType))
      {
        i++;
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.Dot)
      {
        current.Append('.');
        i++;
        continue;
      }

      current.Append(tokens[i].Text);
      i++;
    }

    var final = current.ToString().Trim();
    if (final.Length > 0)
      result.Add(final);

    if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
      i++;

    return result;
  }

  /// <summary>
  /// Rebuilds the predicate token by token with normalized spacing. Stops at the first ')' that has
  /// no matching '(' inside the clause, which is the event's closing parenthesis, and leaves i on
  /// it. NOT, AND and OR are keyword-cased; all other tokens keep their text.
  /// </summary>
  private string ParseWhereClause(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var current = new StringBuilder();
    var parenDepth = 0;
    var hadSpaceBefore = false;

    while (i <= last)
    {
      var token = tokens[i];

      switch (token.TokenType)
      {
        case TSqlTokenType.LeftParenthesis:
          AppendWherePiece(current, "(", hadSpace: hadSpaceBefore, isOpenParen: true);
          parenDepth++;
          hadSpaceBefore = false;
          i++;
          break;

        case TSqlTokenType.RightParenthesis:
          // A ')' with no open '(' belongs to the enclosing ADD EVENT block, so it is left for
          // ParseEventItem to consume.
          if (parenDepth == 0)
            return current.ToString().Trim();
          parenDepth--;
          current.Append(')');
          hadSpaceBefore = false;
          i++;
          break;

        case TSqlTokenType.WhiteSpace:
          hadSpaceBefore = true;
          i++;
          break;

        case TSqlTokenType.Comma:
          current.Append(',');
          // Setting the space flag after a comma makes the next token print as ", x", whatever the
          // spacing in the input.
          hadSpaceBefore = true;
          i++;
          break;

        default:
          var text = token.Text;
          if (text.Equals("NOT", StringComparison.OrdinalIgnoreCase) ||
              text.Equals("AND", StringComparison.OrdinalIgnoreCase) ||
              text.Equals("OR", StringComparison.OrdinalIgnoreCase))
          {
            text = _style.ApplyKeywordCase(text);
          }
          AppendWherePiece(current, text, hadSpace: hadSpaceBefore, isOpenParen: false);
          hadSpaceBefore = false;
          i++;
          break;
      }
    }

    // Reached only when the token range ends before any unmatched closing parenthesis.
    return current.ToString().Trim();
  }

  /// <summary>
  /// Appends a WHERE piece, inserting a space based on whether whitespace was
  /// present in the original tokens.
  ///
  /// Rules:
  ///   - A dot, or anything after a dot or an opening paren → no space  (sqlserver.sql_text)
  ///   - Opening paren otherwise                             → space     (OR (o.is_ms...)
  ///   - Anything else after whitespace or a closing paren   → space
  ///   - Anything else                                       → no space
  /// </summary>
  private static void AppendWherePiece(StringBuilder sb, string text, bool hadSpace, bool isOpenParen)
  {
    // The first piece never gets a leading space. Example: tokens sqlserver, '.', database_id,
    // space, '=', space, 5 build "sqlserver.database_id = 5". OR, space, '(' gives "OR (".
    // ParseWhereClause appends ')' directly, so it is never preceded by a space.
    if (sb.Length == 0)
    {
      sb.Append(text);
      return;
    }

    var lastChar = sb[^1];

    bool wantSpace;
    if (text == ".")
    {
      wantSpace = false;
    }
    else if (lastChar == '.' || lastChar == '(')
    {
      wantSpace = false;
    }
    else if (isOpenParen)
    {
      // Opening parens always get a space before them (OR (, AND ()
      wantSpace = true;
    }
    else
    {
      wantSpace = hadSpace || lastChar == ')';
    }

    if (wantSpace)
      sb.Append(' ');
    sb.Append(text);
  }

  /// <summary>
  /// Reads the parenthesized WITH list into one string per option, joining tokens with a single
  /// space where whitespace or a comment stood, as in "MAX_MEMORY = 4096 KB". If no '(' follows,
  /// returns an empty list without moving i. Nested parentheses are not counted, so the first ')'
  /// ends the list and is consumed.
  /// </summary>
  private List<string> ParseWithOptions(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var result = new List<string>();

    if (i > last || tokens[i].TokenType != TSqlTokenType.LeftParenthesis)
      return result;

    i++;
    i = SkipWhitespace(tokens, i, last);

    var current = new StringBuilder();
    while (i <= last && tokens[i].TokenType != TSqlTokenType.RightParenthesis)
    {
      if (tokens[i].TokenType == TSqlTokenType.Comma)
      {
        var piece = current.ToString().Trim();
        if (piece.Length > 0)
          result.Add(piece);
        current.Clear();
        i++;
        i = SkipWhitespace(tokens, i, last);
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.WhiteSpace || FormatterHelper.IsCommentToken(tokens[i].TokenType))
      {
        if (current.Length > 0) current.Append(' ');
        i++;
        continue;
      }

      current.Append(tokens[i].Text);
      i++;
    }

    var final = current.ToString().Trim();
    if (final.Length > 0)
      result.Add(final);

    if (i <= last && tokens[i].TokenType == TSqlTokenType.RightParenthesis)
      i++;

    return result;
  }

  // ── Token collection helpers ──

  private static string CollectDottedName(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var sb = new StringBuilder();
    while (i <= last)
    {
      if (tokens[i].TokenType == TSqlTokenType.Dot)
      {
        sb.Append('.');
        i++;
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.WhiteSpace ||
          tokens[i].TokenType == TSqlTokenType.LeftParenthesis ||
          tokens[i].TokenType == TSqlTokenType.Comma ||
          tokens[i].TokenType == TSqlTokenType.Semicolon ||
          tokens[i].Text.Equals("ADD", StringComparison.OrdinalIgnoreCase) ||
          tokens[i].Text.Equals("WITH", StringComparison.OrdinalIgnoreCase))
        break;

      sb.Append(tokens[i].Text);
      i++;
    }

    return sb.ToString();
  }

  /// <summary>
  /// Must start on a '('. Copies every token's raw text, whitespace and comments included, until
  /// depth returns to zero, and leaves i just past the matching ')'. If the range ends first, the
  /// partial text is returned.
  /// </summary>
  private static string CollectParenthesized(IList<TSqlParserToken> tokens, ref int i, int last)
  {
    var sb = new StringBuilder();
    var depth = 0;

    while (i <= last)
    {
      if (tokens[i].TokenType == TSqlTokenType.LeftParenthesis)
      {
        depth++;
        sb.Append('(');
        i++;
        continue;
      }

      if (tokens[i].TokenType == TSqlTokenType.RightParenthesis)
      {
        depth--;
        sb.Append(')');
        i++;
        if (depth == 0) break;
        continue;
      }

      sb.Append(tokens[i].Text);
      i++;
    }

    return sb.ToString();
  }

  /// <summary>
  /// Skips only WhiteSpace tokens. Comment tokens stop it.
  /// </summary>
  private static int SkipWhitespace(IList<TSqlParserToken> tokens, int i, int last)
  {
    while (i <= last && tokens[i].TokenType == TSqlTokenType.WhiteSpace) i++;
    return i;
  }

  /// <summary>
  /// A keyword that does not match is tolerated and simply left in place.
  /// </summary>
  private static int SkipKeyword(IList<TSqlParserToken> tokens, int i, int last, string keyword)
  {
    if (i <= last && tokens[i].Text.Equals(keyword, StringComparison.OrdinalIgnoreCase))
      i++;
    return i;
  }

  /// <summary>
  /// Whitespace is skipped before each keyword but not after the last one, which is why callers
  /// follow this with SkipWhitespace.
  /// </summary>
  private static int SkipKeywords(IList<TSqlParserToken> tokens, int i, int last, params string[] keywords)
  {
    foreach (var kw in keywords)
    {
      i = SkipWhitespace(tokens, i, last);
      i = SkipKeyword(tokens, i, last, kw);
    }
    return i;
  }

  /// <summary>
  /// The parsed form of a CREATE statement, filled once by ParseEventSessionParts and read by both
  /// layouts. Its lists start empty, so the formatters test Count rather than null.
  /// </summary>
  private sealed class EventSessionParts
  {
    public string Name { get; set; } = "";
    public string Scope { get; set; } = "";
    public List<EventItem> Events { get; set; } = [];
    public List<TargetItem> Targets { get; set; } = [];
    public List<string> WithOptions { get; set; } = [];
  }

  /// <summary>
  /// A null WhereClause means no WHERE was parsed, and the formatters use it as the presence test.
  /// HasOptions records that at least one clause keyword appeared.
  /// </summary>
  private sealed class EventItem
  {
    public string Name { get; set; } = "";
    public List<string> SetOptions { get; set; } = [];
    public List<string> Actions { get; set; } = [];
    public string? WhereClause { get; set; }
    public bool HasOptions { get; set; }
  }

  /// <summary>
  /// A target keeps only its name and SET values. Anything else inside a target's parentheses is
  /// skipped by ParseTargetItem.
  /// </summary>
  private sealed class TargetItem
  {
    public string Name { get; set; } = "";
    public List<string> SetOptions { get; set; } = [];
  }
}
