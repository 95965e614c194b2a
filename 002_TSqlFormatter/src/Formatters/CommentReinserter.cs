using DaldaTia.Infrastructure.Extensions;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Text;

namespace DaldaTia.Utilities.TSqlFormatter.Formatters;

/// <summary>
/// Re-places comment tokens (trivia) that ScriptDom's generator dropped.
/// Works by aligning the pre-format and post-format code-token sequences,
/// mapping each comment to a stable anchor around its original code context,
/// and inserting the comment text at the corresponding line of the formatted output.
/// </summary>
internal static class CommentReinserter
{
	//########################################################
	// constants
	//########################################################

	/// <summary>
	/// Anchor column meaning "attach the comment at the end of its target line".
	/// </summary>
	private const int EndOfLineAnchor = int.MaxValue;

	/// <summary>
	/// A standalone comment whose following code token is preceded by more than this
	/// many code tokens on its formatted line is kept inline at that token's column.
	/// </summary>
	private const int CollapsedLineTokens = 8;

	/// <summary>
	/// Segments larger than this product are split at the middle instead of aligned by a direct LCS.
	/// </summary>
	private const int MaxDirectLcsCells = 10_000_000;

	//########################################################
	// public methods
	//########################################################

	/// <summary>
	/// Re-places dropped comments; returns the formatted text unchanged if the
	/// code stream cannot be parsed or alignment fails.
	/// </summary>
	public static string Reinsert(string formatted, TSqlFragment root, StyleBase style)
	{
		// Without a token stream there are no comment tokens to recover, so the text passes
		// through unchanged.
		if (root.ScriptTokenStream is not { Count: > 0 } origStream)
		{
			return formatted;
		}

		// Original comments and the original code-token sequence with its offsets
		var comments                    = ExtractComments(origStream);
		if (comments.Count               == 0)
			return formatted;

		var origCode                    = origStream.Where(IsCodeToken).ToList();

		// Baseline output of the style, parsed for its code-token sequence
		var baseline                    = style.GenerateBaseline(root);
		// Parse errors are discarded; only a missing fragment or token stream aborts. The same
		// parser instance parses both the baseline and the formatted text.
		var parser                      = new TSql180Parser(true);
		var baseFragment                = parser.Parse(new StringReader(baseline), out _);
		if (baseFragment?.ScriptTokenStream == null)
			return formatted;

		var baseCode                    = baseFragment.ScriptTokenStream.Where(IsCodeToken).ToList();

		// The formatted text itself, parsed, for line offsets
		var fmtFragment                 = parser.Parse(new StringReader(formatted), out _);
		if (fmtFragment?.ScriptTokenStream == null)
			return formatted;

		var fmtCode                     = fmtFragment.ScriptTokenStream.Where(IsCodeToken).ToList();
		if (fmtCode.Count                == 0)
			return formatted;

		// orig code index -> baseline code index -> formatted code index (-1 if unmapped)
		var origToBase                  = BuildTokenMap(origCode, baseCode);
		var baseToFmt                   = BuildTokenMap(baseCode, fmtCode);
		// A token maps to the formatted output only when both hops succeed: original to baseline,
		// then baseline to formatted. A -1 from either hop leaves the entry at -1.
		var origToFinal                 = new int[origCode.Count];

		Array.Fill(origToFinal, -1);

		for (var i = 0; i < origCode.Count; i++)
		{
			var baseIdx                 = origToBase[i];
			if (baseIdx >= 0 && baseIdx < baseToFmt.Length && baseToFmt[baseIdx] >= 0)
			{
				origToFinal[i]          = baseToFmt[baseIdx];
			}
		}

		// Indices into lines and lineStarts are used interchangeably below, so both must split the
		// formatted text at the same newlines.
		var lines                       = formatted.SplitLines().ToList();
		var lineStarts                  = BuildLineStarts(formatted);
		var placements                  = new List<CommentPlacement>();
		// Sequence number in comment order. It keeps placements on the same line in their original
		// order when they are applied in reverse.
		var order                       = 0;

		foreach (var comment in comments)
		{
			// Comments trailing the script after a final comma are not placed, nor those
			// after a trailing GO, which the script's formatter re-emits after its GO
			if (comment.NextCodeIndex < 0
				&& comment.PrevCodeIndex >= 0 
				&& origCode[comment.PrevCodeIndex].TokenType is TSqlTokenType.Comma or TSqlTokenType.Go)
			{
				continue;
			}

			// Trailing CR/LF is dropped so that appending the comment to a line, or inserting it
			// as lines, adds no empty line.
			var text     = comment.Token.Text.TrimEnd('\r', '\n');

			if (comment.IsInline)
			{
				// attach to previous code token's line at its column, if mapped
				if (comment.PrevCodeIndex < 0 || origToFinal[comment.PrevCodeIndex] < 0)
				{
					// fall back to line of the token after it
					var targetLine = NearestMappedLine(comment, origToFinal, fmtCode, lineStarts);
					// Placed as an unindented standalone line at the nearest mapped line. When no
					// code token around it is mapped, the comment is dropped.
					if (targetLine >= 0)
						placements.Add(new CommentPlacement(targetLine, false, text, order++, false));
				}
				else
				{
					var prev            = fmtCode[origToFinal[comment.PrevCodeIndex]];
					var line            = GetLineForOffset(lineStarts, prev.Offset);
					// Column just past the previous token. Example: a 4-character token at offset
					// 14 on a line starting at offset 10 gives column 4 + 4 = 8.
					var prevCol         = prev.Offset - lineStarts[line] + (prev.Text?.Length ?? 0);
					var prevType        = origCode[comment.PrevCodeIndex].TokenType;

					// A comment spanning lines cannot sit mid-line, so it is forced to the line
					// end (the EndOfLineAnchor value).
					if (text.Contains('\n'))
						prevCol         = int.MaxValue;

					// A previous token whose text spans lines gets the comment as an unindented
					// standalone line, inserted above the line where that token starts.
					if ((prev.Text ?? string.Empty).Contains('\n'))
					{
						// multi-line token text — placed on its own line
						placements.Add(new CommentPlacement(line, false, text, order++, false));
					}
					else
					{
						// Exact comparison: only a ')' with no indentation and no other text moves
						// the comment to the line above.
						if (prevType == TSqlTokenType.RightParenthesis 
							&& line > 0 
							&& lines[line] == ")")
						{
							// the ')' sits alone on its line: attach the comment
							// to the end of the line before it
							line--;
							prevCol                 = int.MaxValue;
						}
						placements.Add(new CommentPlacement(line, true, text, order++, false, prevCol));
					}
				}
			}
			else
			{
				// standalone (own line): at the line of the following code token,
				// else after the line of the preceding code token, else at the
				// nearest mapped line
				int insertAfterIndex;

				string indent;
				string textWithIndent;

				if (comment.NextCodeIndex >= 0 
					&& comment.NextCodeIndex < origToFinal.Length
					&& origToFinal[comment.NextCodeIndex] >= 0)
				{
					var next    = fmtCode[origToFinal[comment.NextCodeIndex]];
					var line    = GetLineForOffset(lineStarts, next.Offset);

					// Count the code tokens on the same line before the next token
					var start   = lineStarts[line];
					// Relies on fmtCode being in offset order; the count stops at the first token
					// that starts before this line.
					var codesBefore = CodeTokensBefore(fmtCode, origToFinal[comment.NextCodeIndex], start);

					// With more than CollapsedLineTokens tokens before it (for example nine), the
					// comment is spliced into the line at the next token's column instead of
					// getting its own line above it.
					if (line < lines.Count && codesBefore > CollapsedLineTokens)
					{
						// Many code tokens precede the next token on its line:
						// keep the comment inline at that token's column
						var col     = next.Offset - lineStarts[line];

						placements.Add(new CommentPlacement(line, true, text, order++, false, col));
						continue;
					}

					// Standalone lines are inserted at this index, so the comment ends up directly
					// above the line holding the next token.
					insertAfterIndex = line;
				}
				else if (comment.PrevCodeIndex >= 0 && origToFinal[comment.PrevCodeIndex] >= 0)
				{
					// The line after the previous token may equal lines.Count, in which case the
					// comment is appended after the last line.
					var prev    = fmtCode[origToFinal[comment.PrevCodeIndex]];
					
					// After the line of the preceding code token
					insertAfterIndex = GetLineForOffset(lineStarts, prev.Offset) + 1;
				}
				else
				{
					var targetLine = NearestMappedLine(comment, origToFinal, fmtCode, lineStarts);

					// When no code token is mapped at all, the comment goes to the top of the
					// output.
					insertAfterIndex = targetLine >= 0 ? targetLine : 0;
				}

				// lines.Count is allowed here and means append at the end; the indent is then
				// empty.
				if (insertAfterIndex >= 0 && insertAfterIndex <= lines.Count)
				{
					// Indent to match the code context at the insertion point
					indent          = insertAfterIndex          < lines.Count
										? GetLeadingWhitespace(lines[insertAfterIndex])
										: "";

					// Two-dash comments just get the indent; slash-star comments are
					// re-indented line by line.
					if (comment.Token.TokenType == TSqlTokenType.SingleLineComment)
					{
						textWithIndent          = indent + text;
					}
					else
					{
						textWithIndent          = ReindentBlockComment(text, indent);
					}
					placements.Add(new CommentPlacement(insertAfterIndex, false, textWithIndent, order++, comment.HasPrecedingBlankLine));
				}
			}
		}

		// Place comments starting from the highest target line. This way actual ptr to insert is not influenced by
		// previous insertions affecting line numbers.
		foreach (var group in placements.GroupBy(p => p.TargetLine).OrderByDescending(g => g.Key))
		{
			// Within one target line, inline placements run before standalone ones. A standalone
			// insert at the target index pushes the code line down, so an inline comment applied
			// afterwards would land on the inserted comment line.
			var target = group.Key;

			// (0) Count how often each inline comment text already occurs on the target line;
			//    that many placements with the same text are not added again.
			var endOfLineNeeded             = new Dictionary<string, int>(StringComparer.Ordinal);

			// NearestMappedLine can return one past the last line. Inline comments have no line to
			// attach to there and are skipped below.
			if (target < lines.Count)
			{
				foreach (var text in group.Where(p => p.IsInline).Select(p => p.Text).Distinct(StringComparer.Ordinal))
				{
					// Inline comments already present on this line are counted, so that many
					// placements with the same text are skipped rather than duplicated.
					endOfLineNeeded[text]   = CountOccurrences(lines[target], text);
				}
			}
			
			// (a) Inline comments first, at their column slot
			foreach (var p in group.Where(p => p.IsInline).OrderByDescending(p => p.AnchorColumn).ThenByDescending(p => p.Order))
			{
				if (target >= lines.Count)
					continue;

				// Skip this comment if it's already present on this line
				if (endOfLineNeeded.TryGetValue(p.Text, out var remaining) && remaining > 0)
				{
					endOfLineNeeded[p.Text] = remaining - 1;
				}
				else
				{
					// Inline placements are taken in descending column order, so splicing at one
					// column never shifts the text left of a column still to be processed.
					var line                        = lines[target];
					var col                         = p.AnchorColumn;

					// Determine whether to append at the line end or interleave at a specific column.
					var appendToEnd                 = col == int.MaxValue || col >= line.TrimEnd().Length;

					if (appendToEnd)
					{
						lines[target]               = line.TrimEnd() + " " + p.Text;
						continue;
					}

					// col is below the trimmed length here, so both Substring calls stay in range.
					var before                      = line.Substring(0, col).TrimEnd();
					var afterStr                    = line.Substring(col).Trim();

					if (afterStr == ";" || afterStr == ",")
					{
						// Only a terminator follows: append at the end of the line
						lines[target]               = line.TrimEnd() + " " + p.Text;
					}
					else if (p.Text.StartsWith("/*", StringComparison.Ordinal))
					{
						// Block comment: interleave at the column, without a space before closing punctuation
						var closesNext              = afterStr.Length > 0 && afterStr[0] is ')' or ',' or ';' or ']';

						lines[target]               = before + " " + p.Text + (closesNext ? string.Empty : " ") + afterStr;
					}
					else
					{
						// Line comment: it ends the line, the remaining code moves to the next line
						lines[target]               = before + " " + p.Text;
						// Example: "    SELECT a, b" with "-- x" at column 13 becomes "    SELECT
						// a, -- x" followed by a new line "    b".
						lines.Insert(target + 1, GetLeadingWhitespace(line) + afterStr);
					}
				}
			}

			// (b) Standalone comments: own line(s) at the target line
			foreach (var p in group.Where(p => !p.IsInline).OrderByDescending(p => p.Order))
			{
				// target == lines.Count is allowed and appends after the last line.
				if (target > lines.Count)
					continue;
				var parts                   = p.Text.SplitLines();

				// Placements come in descending Order and each is inserted at the same index, so
				// earlier comments end up above later ones. Parts are inserted bottom-up for the
				// same reason.
				for (var i = parts.Length - 1; i >= 0; i--)
				{
					lines.Insert(target, parts[i]);
				}

				// separate standalone comments set off from code with a blank line
				if (p.HasPrecedingBlankLine && target > 0 && !string.IsNullOrWhiteSpace(lines[target - 1]))
				{
					// Inserted at target, this blank line ends up above the comment block just
					// added. It is skipped when the line above is already blank or the comment is
					// at the top.
					lines.Insert(target, string.Empty);
				}
			}
		}

		// Final cleanup: remove the blank line between a line ending in "END;" and an
		// indented comment line that follows it.
		for (var i = lines.Count - 1; i >= 2; i--)
		{
			// Runs backwards so RemoveAt does not shift lines still to be checked. Only space
			// indentation qualifies; a tab-indented comment line is left as is.
			if (string.IsNullOrWhiteSpace(lines[i - 1])
				&& lines[i].Length > 0 
				&& lines[i][0] == ' '
				&& (lines[i].TrimStart().StartsWith("--", StringComparison.Ordinal) 
					|| lines[i].TrimStart().StartsWith("/*", StringComparison.Ordinal))
				&& lines[i - 2].TrimEnd().EndsWith("END;", StringComparison.OrdinalIgnoreCase))
			{
				lines.RemoveAt(i - 1);
			}
		}

		// Lines are joined with Environment.NewLine, whatever line endings the input used.
		return FormatterHelper.TrimTrailingWhitespacePreservingStrings(string.Join(Environment.NewLine, lines));
	}

	//########################################################
	// methods
	//########################################################

	/// <summary>
	/// Collects all comment tokens with their surrounding code-token anchors.
	/// </summary>
	private static List<CommentInfo> ExtractComments(IList<TSqlParserToken> tokens)
	{
		var comments = new List<CommentInfo>();

		// For each comment, find prev/next code token *indices* into the code-token list
		var codeIndex                   = new Dictionary<int, int>();

		var c = 0;

		// Uses the same IsCodeToken filter as origCode in Reinsert, so codeIndex values are valid
		// indices into that list.
		for (var i = 0; i < tokens.Count; i++)
		{
			if (IsCodeToken(tokens[i]))
				codeIndex[i]            = c++;
		}

		// Walk the full token stream tracking the latest code token seen so far
		var lastCodeIdx                 = -1; // index into `tokens` of most recent code token

		for (var i = 0; i < tokens.Count; i++)
		{
			var tok                     = tokens[i];

			if (IsCodeToken(tok))
			{
				lastCodeIdx             = i;
				continue;
			}

			if (tok.TokenType != TSqlTokenType.SingleLineComment && tok.TokenType != TSqlTokenType.MultilineComment)
				continue;

			// Is it an inline comment (i.e., on the same line as the previous code token)?
			var isInline = false;

			// A comment before the first code token is never inline.
			if (lastCodeIdx >= 0)
			{
				var anyNewline      = false;
				// scan text between lastCodeIdx and i for a newline
				for (var j = lastCodeIdx + 1; j < i; j++)
				{
					// A newline in any intervening token counts, including one inside another
					// comment.
					if (tokens[j].Text?.Contains('\n') == true)
					{
						anyNewline      = true;
						break;
					}
				}
				isInline            = !anyNewline;
			}

			var prevCodeIdx = lastCodeIdx >= 0 ? codeIndex[lastCodeIdx] : -1;
			var nextCodeIdx = -1;

			// The next code token is found by a forward scan. The index stays -1 when only
			// comments and whitespace follow.
			for (var j = i + 1; j < tokens.Count; j++)
			{
				if (IsCodeToken(tokens[j]))
				{
					nextCodeIdx = codeIndex[j];
					break;
				}
			}

			// Detect a blank line before standalone comments.
			// Count the newlines in the whitespace tokens directly preceding this comment; ≥ 2 means a blank line.
			var hasPrecedingBlankLine = false;

			if (!isInline)
			{
				var newlineCount        = 0;
				var scan                = i - 1;

				// Only whitespace tokens directly before the comment are counted; another comment
				// in between stops the scan. Example: "\r\n\r\n" holds two newlines and marks a
				// blank line.
				while (scan >= 0 && tokens[scan].TokenType == TSqlTokenType.WhiteSpace)
				{
					var text            = tokens[scan].Text ?? string.Empty;
					
					for (var k = 0; k < text.Length; k++)
					{
						if (text[k] == '\n')
							newlineCount++;
					}
					scan--;
				}

				hasPrecedingBlankLine = newlineCount >= 2;
			}

			comments.Add(new CommentInfo(
					tok,
					isInline,
					prevCodeIdx,
					nextCodeIdx,
					hasPrecedingBlankLine));
		}

		return comments;
	}

	/// <summary>
	/// Nearest formatted line for a comment whose own mapping failed.
	/// </summary>
	private static int NearestMappedLine(CommentInfo comment, int[] origToFinal, List<TSqlParserToken> finalCode, int[] lineStarts)
	{
		// Skipped when NextCodeIndex is -1. Otherwise it returns the line of the first mapped code
		// token after the comment.
		for (var i = comment.NextCodeIndex; i >= 0 && i < origToFinal.Length; i++)
		{
			if (origToFinal[i] >= 0)
				return GetLineForOffset(lineStarts, finalCode[origToFinal[i]].Offset);
		}

		// Min keeps the start inside the array. The result is the line after the mapped token,
		// which can equal the line count.
		for (var i = Math.Min(comment.PrevCodeIndex, origToFinal.Length - 1); i >= 0; i--)
		{
			if (origToFinal[i] >= 0)
				return GetLineForOffset(lineStarts, finalCode[origToFinal[i]].Offset) + 1;
		}

		// -1 only when no code token on either side of the comment is mapped.
		return -1;
	}

	/// <summary>
	/// Maps token indices of <paramref name="origCode"/> onto indices of
	/// <paramref name="fmtCode"/>. -1 marks tokens that could not be mapped.
	/// </summary>
	private static int[] BuildTokenMap(List<TSqlParserToken> origCode, List<TSqlParserToken> fmtCode)
	{
		var map                         = new int[origCode.Count];

		Array.Fill(map, -1);

		if (origCode.Count == 0 || fmtCode.Count == 0)
			return map;

		MapSegment                      (origCode,  fmtCode,   0, origCode.Count,   0, fmtCode.Count, map);

		return map;
	}

	/// <summary>
	/// Aligns <paramref name="origCode"/>[<paramref name="origFrom"/>..<paramref name="origTo"/>)
	/// against <paramref name="fmtCode"/>[<paramref name="fmtFrom"/>..<paramref name="fmtTo"/>):
	/// peels matching leading and trailing tokens, anchors on token values present
	/// exactly once in both segments and recurses on the sides around them, and
	/// falls back to an LCS over the remaining middle.
	/// </summary>
	private static void MapSegment
	(
		List<TSqlParserToken> origCode,
		List<TSqlParserToken> fmtCode,
		int origFrom,
		int origTo,
		int fmtFrom,
		int fmtTo,
		int[] map
	)
	{
		// Prefix and suffix peeling map identical runs directly, so unchanged stretches never
		// reach the anchor search or the LCS.
		while (origFrom < origTo && fmtFrom < fmtTo 
				&& TokensMatch(origCode[origFrom], fmtCode[fmtFrom]))
		{
			map[origFrom]               = fmtFrom;
			origFrom++;
			fmtFrom++;
		}

		// origTo > origFrom keeps the suffix from overlapping tokens the prefix loop already
		// mapped.
		while (origTo > origFrom && fmtTo > fmtFrom
				&& TokensMatch(origCode[origTo - 1], fmtCode[fmtTo - 1]))
		{
			origTo--;
			fmtTo--;
			map[origTo]                 = fmtTo;
		}

		var origCount                   = origTo - origFrom;
		var fmtCount                    = fmtTo  - fmtFrom;

		if (origCount == 0 || fmtCount == 0)
			return;

		var anchors                     = FindAnchors(origCode, fmtCode, origFrom, origTo, fmtFrom, fmtTo);

		if (anchors.Count == 0)
		{
			// The product is taken as long so two large counts cannot overflow int. Example: 5,000
			// × 3,000 = 15,000,000 cells exceeds the limit, so the segment is split.
			if ((long) origCount * fmtCount <= MaxDirectLcsCells)
			{
				MapByLcs        (origCode, fmtCode, origFrom, origTo, fmtFrom, fmtTo, map);
				return;
			}

			// Too large for a direct LCS; split at the middle and try again
			var midOrig                 = origFrom + (origCount / 2);
			var midFmt                  = fmtFrom + (fmtCount / 2);

			MapSegment(origCode,        fmtCode,   origFrom,   midOrig,  fmtFrom, midFmt, map);
			MapSegment(origCode,        fmtCode,   midOrig,    origTo,   midFmt,  fmtTo,  map);
			return;
		}

		var prevOrig                    = origFrom;
		var prevFmt                     = fmtFrom;

		// Anchors increase strictly in both sequences, so every sub-range passed here has from <=
		// to.
		foreach (var (o, f) in anchors)
		{
			MapSegment                  (origCode, fmtCode, prevOrig, o, prevFmt, f, map);

			map[o]                      = f;
			prevOrig                    = o + 1;
			prevFmt                     = f + 1;
		}

		MapSegment                      (origCode, fmtCode,  prevOrig,  origTo,   prevFmt, fmtTo,   map);
	}

	/// <summary>
	/// Finds token values (trimmed, case-insensitive) that occur exactly once in
	/// both segments, orders the pairs by original position, and keeps each pair
	/// whose formatted position is greater than that of the last kept pair.
	/// </summary>
	private static List<(int origIndex, int fmtIndex)> FindAnchors
	(
		List<TSqlParserToken> origCode,
		List<TSqlParserToken> fmtCode,
		int origFrom,
		int origTo,
		int fmtFrom,
		int fmtTo
	)
	{
		var origCounts                  = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var origLast                    = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		for (var i = origFrom; i < origTo; i++)
		{
			// Keys use the same trimmed, case-insensitive text as TokensMatch, so every anchor
			// pair also satisfies TokensMatch.
			var value                   = origCode[i].Text?.Trim() ?? string.Empty;

			origCounts[value]           = origCounts.TryGetValue(value, out var count) ? count + 1 : 1;
			// For a value seen once, the last position is its only position.
			origLast[value]             = i;
		}

		var fmtCounts                   = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		var fmtLast                     = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		for (var i = fmtFrom; i < fmtTo; i++)
		{
			var value                   = fmtCode[i].Text?.Trim() ?? string.Empty;

			fmtCounts[value]            = fmtCounts.TryGetValue(value, out var count) ? count + 1 : 1;
			fmtLast[value]              = i;
		}

		var candidates                  = new List<(int orig, int fmt)>();

		foreach (var (value, count) in origCounts)
		{
			if (count == 1 && fmtCounts.TryGetValue(value, out var fmtCount) && fmtCount == 1)
				candidates.Add((origLast[value], fmtLast[value]));
		}

		// keep a run that is strictly increasing in both sequences
		candidates.Sort                 ((a, b) => a.orig.CompareTo(b.orig));

		var chain                       = new List<(int orig, int fmt)>(candidates.Count);
		var lastFmt                     = int.MinValue;

		foreach (var candidate in candidates)
		{
			// This is greedy, not a longest increasing run. With formatted positions 5, 2, 3 in
			// original order, only the pair at 5 is kept.
			if (candidate.fmt <= lastFmt) 
				continue;

			chain.Add(candidate);
			lastFmt                     = candidate.fmt;
		}

		return chain;
	}

	/// <summary>
	/// Strict LCS alignment for windows small enough to hold the DP table.
	/// </summary>
	private static void MapByLcs(List<TSqlParserToken> origCode, List<TSqlParserToken> fmtCode, int origFrom,   
									int origTo,  int fmtFrom,    int fmtTo,   int[] map)
	{
		var origCount                   = origTo - origFrom;
		var fmtCount                    = fmtTo - fmtFrom;
		// The caller bounds the cells by MaxDirectLcsCells, so the table holds at most about 10
		// million ints (about 40 MB).
		var table                       = new int[origCount + 1, fmtCount + 1];

		// table[i, j] is the LCS length of the suffixes starting at i and j; the extra last row
		// and column stay 0.
		for (var i = origCount - 1; i >= 0; i--)
		{
			for (var j = fmtCount - 1; j >= 0; j--)
			{
				if (TokensMatch(origCode[origFrom + i], fmtCode[fmtFrom + j]))
				{
					table[i, j]         = table[i + 1, j + 1] + 1;
				}
				else
				{
					table[i, j]         = Math.Max(table[i + 1, j], table[i, j + 1]);
				}
			}
		}

		var oi                          = 0;
		var fj                          = 0;

		while (oi < origCount && fj < fmtCount)
		{
			// Matching equal heads greedily is consistent with the table, because equal heads
			// always belong to some longest common subsequence.
			if (TokensMatch(origCode[origFrom + oi], fmtCode[fmtFrom + fj]))
			{
				map[origFrom + oi]      = fmtFrom + fj;
				oi++;
				fj++;
			}
			else if (table[oi, fj + 1] >= table[oi + 1, fj])
			{
				// On a tie, the formatted side advances first.
				fj++;
			}
			else
			{
				oi++;
			}
		}
	}

	/// <summary>
	/// True when two tokens carry the same (trimmed, case-insensitive) text.
	/// </summary>
	private static bool TokensMatch(TSqlParserToken a, TSqlParserToken b)
	{
		// Two null texts compare equal.
		return string.Equals(a.Text?.Trim(), b.Text?.Trim(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// A "code" token is any token other than whitespace, comments and the EOF marker.
	/// </summary>
	private static bool IsCodeToken(TSqlParserToken t)
	{
		return t.TokenType != TSqlTokenType.WhiteSpace
			&& t.TokenType != TSqlTokenType.SingleLineComment
			&& t.TokenType != TSqlTokenType.MultilineComment
			&& t.TokenType != TSqlTokenType.EndOfFile;
	}

	/// <summary>
	/// How many code tokens precede - and sit on the line of - the token at
	/// <paramref name="index"/>.
	/// </summary>
	private static int CodeTokensBefore(List<TSqlParserToken> tokens, int index, int lineStart)
	{
		var count                       = 0;

		// Assumes tokens are in offset order; stops at the first token that starts before the
		// line.
		for (var i = index - 1; i >= 0 && tokens[i].Offset >= lineStart; i--)
			count++;

		return count;
	}

	/// <summary>
	/// Absolute start offset of every line (line i spans [lineStart[i], lineStart[i+1])).
	/// </summary>
	private static int[] BuildLineStarts(string sql)
	{
		var starts                      = new List<int> { 0 };

		for (var i = 0; i < sql.Length; i++)
		{
			// Only '\n' starts a line; with "\r\n" the '\r' stays in the previous line's range.
			// Example: "a\r\nb" gives starts [0, 3].
			if (sql[i] == '\n')
				starts.Add(i + 1);
		}

		return starts.ToArray();
	}

	/// <summary>
	/// Number of non-overlapping occurrences of <paramref name="value"/> in <paramref name="line"/>.
	/// </summary>
	private static int CountOccurrences(string line, string value)
	{
		if (string.IsNullOrEmpty(value))
			return 0;

		var count                       = 0;

		// Non-overlapping: "aa" occurs twice in "aaaa", not three times.
		for (var i = line.IndexOf(value, StringComparison.Ordinal); i >= 0; i = line.IndexOf(value, i + value.Length, StringComparison.Ordinal))
			count++;

		return count;
	}

	/// <summary>
	/// Index of the line containing <paramref name="offset" /> (binary search over line starts).
	/// </summary>
	private static int GetLineForOffset(int[] lineStarts, int offset)
	{
		var lo                          = 0;
		var hi                          = lineStarts.Length - 1;

		while (lo < hi)
		{
			var mid                     = (lo + hi + 1) / 2;

			if (lineStarts[mid] <= offset)
				lo = mid;
			else
				hi = mid - 1;
		}

		return lo;
	}

	/// <summary>
	/// Leading spaces/tabs of a line.
	/// </summary>
	private static string GetLeadingWhitespace(string line)
	{
		var len                         = 0;

		// Only spaces and tabs count as indentation here.
		while (len < line.Length && (line[len] == ' ' || line[len] == '\t'))
			len++;

		return line.Substring(0, len);
	}

	/// <summary>
	/// Re-indent a slash-star block comment: the first and last lines are anchored at the
	/// target indentation, and interior lines have their shared minimum whitespace
	/// stripped so that their relative indentation is preserved after the target indent.
	/// </summary>
	private static string ReindentBlockComment(string commentText, string indent)
	{
		var lines                       = commentText.SplitLines();

		// Single line: just prepend the indent
		if (lines.Length <= 1)
			return indent + commentText.TrimStart();

		// Multi-line: compute minimum leading whitespace of the interior lines
		var interiorMinWhitespace       = int.MaxValue;

		// The first and last lines are excluded because they are re-anchored to indent with
		// TrimStart.
		for (var i = 1; i < lines.Length - 1; i++)
		{
			if (!string.IsNullOrWhiteSpace(lines[i]))
			{
				var leadingWhitespace   = lines[i].Length - lines[i].TrimStart().Length;

				interiorMinWhitespace   = Math.Min(interiorMinWhitespace, leadingWhitespace);
			}
		}

		// If no non-blank interior lines exist, set minimum to 0 (no whitespace to strip)
		if (interiorMinWhitespace == int.MaxValue)
			interiorMinWhitespace = 0;

		// Rebuild: all lines get 'indent' prepended.
		// Interior lines get their shared minimum whitespace stripped.
		var result                      = new StringBuilder();

		result.Append                   (indent + lines[0].TrimStart());

		var continuationIndent          = indent;

		for (var i = 1; i < lines.Length - 1; i++)
		{
			result.Append               (Environment.NewLine);
			if (string.IsNullOrWhiteSpace(lines[i]))
			{
				// Blank interior lines keep only the indent.
				result.Append           (continuationIndent);
			}
			else
			{
				// Example: interior lines indented 6 and 8 spaces both lose 6, keeping their
				// 2-space step below indent.
				result.Append           (continuationIndent + lines[i].Substring(Math.Min(interiorMinWhitespace, lines[i].Length)));
			}
		}

		// Last line anchored to indent
		result.Append                   (Environment.NewLine);
		result.Append                   (indent + lines[lines.Length - 1].TrimStart());

		return result.ToString();
	}

	//########################################################
	// inner types
	//########################################################

	private record CommentInfo
	(
		/// <summary>
		/// The actual comment token (includes original text).
		/// </summary>
		TSqlParserToken Token,

		/// <summary>
		/// true when the comment is on the same line as the preceding code token.
		/// </summary>
		bool IsInline,

		/// <summary>
		/// The index of the code token that precedes this comment, or -1 if none.
		/// </summary>
		int PrevCodeIndex,

		/// <summary>
		/// The index of the code token that follows this comment, or -1 if none.
		/// </summary>
		int NextCodeIndex,

		/// <summary>
		/// true when the comment was separated from preceding code by at least one blank line.
		/// </summary>
		bool HasPrecedingBlankLine
	);

	/// <summary>
	/// Planned comment insertion. Inline comments are attached on <see cref="TargetLine"/>
	/// at their column, or at its end for <see cref="EndOfLineAnchor"/>; standalone
	/// comments are inserted as their own lines at <see cref="TargetLine"/>.
	/// </summary>
	private record CommentPlacement
	(
		/// <summary>
		/// Formatted line the comment applies to.
		/// </summary>
		int TargetLine,

		/// <summary>
		/// Inline comments keep their column slot; standalone comments get their own lines.
		/// </summary>
		bool IsInline,

		/// <summary>
		/// Comment text (standalone comments already indented).
		/// </summary>
		string Text,

		/// <summary>
		/// Tie-break order for processing multiple comments in the same input order.
		/// </summary>
		int Order,

		/// <summary>
		/// <c>true</c> when this comment was preceded by a blank line in the original SQL;
		/// a standalone comment then gets a blank line separator before it.
		/// </summary>
		bool HasPrecedingBlankLine = false,

		/// <summary>
		/// 0-based column on the target line, or <see cref="EndOfLineAnchor"/>.
		/// </summary>
		int AnchorColumn = EndOfLineAnchor
	);
}
