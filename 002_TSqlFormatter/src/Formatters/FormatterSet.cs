/*
 * Bundles one formatter instance of each kind for a formatting session, all wired around a shared
 * dispatcher and style. CreateClassic and CreateComfortable build the graph bottom-up. The
 * fallback, case and expression formatters come first, and later formatters receive them through
 * their constructors, so every formatter in a set shares the same instances. The case and
 * expression formatters refer to each other, so the expression formatter is built with the case
 * formatter and then assigned back onto it. Callers take formatters from the properties, and which
 * optional ones stay null depends on the factory used.
 */
#region

using DaldaTia.Utilities.TSqlFormatter.Formatters.Classic;
using DaldaTia.Utilities.TSqlFormatter.Formatters.Comfortable;
using DaldaTia.Utilities.TSqlFormatter.Styles;
using Microsoft.SqlServer.TransactSql.ScriptDom;


#endregion

namespace DaldaTia.Utilities.TSqlFormatter.Formatters
{
	/// <summary>
	/// One concrete set of formatter instances for a formatting session. Two kinds exist —
	/// one built from the Classic formatters, one from the Comfortable formatters (and its statement
	/// formatters).
	/// </summary>
	internal sealed class FormatterSet
	{
		/// <summary>
		/// The seven required properties must appear in every object initializer, so both factories
		/// supply them. The properties after them are optional and may stay null depending on the
		/// factory.
		/// </summary>
		public required QuerySpecFormatter QuerySpec         { get; init; }
		public required InsertFormatter    Insert            { get; init; }
		public required CaseFormatter      Case              { get; init; }
		public required ExpressionFormatter Expression       { get; init; }
		public required FromClauseFormatter    From              { get; init; }
		public required ControlFlowFormatter   ControlFlow       { get; init; }
		public required FallbackFormatter      Fallback          { get; init; }
		/// <summary>
		/// Set only by CreateClassic. A Comfortable set leaves it null and exposes
		/// ComfortableUpdate instead.
		/// </summary>
		public           IClassicUpdateFormatter     Update            { get; init; }
		public           ProgrammabilityFormatter    Programmability   { get; init; }
		public           TriggerFormatter            Trigger           { get; init; }
		/// <summary>
		/// Both factories set Delete, each with its own implementation behind the interface.
		/// </summary>
		public           IDeleteFormatter            Delete            { get; init; }
		/// <summary>
		/// Set only by CreateComfortable, as is ComfortableMerge. A Classic set leaves both null.
		/// </summary>
		public           IComfortableUpdateFormatter ComfortableUpdate { get; init; }
		public           IComfortableMergeFormatter  ComfortableMerge  { get; init; }
		/// <summary>
		/// These standalone formatters take only the style and are built the same way by both
		/// factories.
		/// </summary>
		public           AlterDatabaseFormatter      AlterDatabase     { get; init; }
		public           EndpointFormatter           Endpoint          { get; init; }
		public           EventSessionFormatter       EventSession      { get; init; }
		public           SequenceFormatter           Sequence          { get; init; }
		public           BulkInsertFormatter         BulkInsert        { get; init; }
		public           TableTypeFormatter          TableType         { get; init; }
		public           DropStatementFormatter      DropStatement     { get; init; }

		/// <summary>
		/// Builds the Classic set. The same dispatcher and style are passed to every formatter that
		/// takes them, so all members format against one style.
		/// </summary>
		public static FormatterSet CreateClassic(SqlNodeFormatter dispatcher, StyleBase style)
		{
			// Created first because the from, query, insert, programmability and trigger
			// formatters all take it in their constructors.
			var fallbackFormatter   = new FallbackFormatter(style);
			var caseFormatter       = new Classic.CaseFormatter(style);
			var expressionFormatter = new ExpressionFormatter(dispatcher, style, caseFormatter);
			// Closes the cycle between the two formatters. The case formatter cannot receive the
			// expression formatter in its constructor, because the expression formatter needs the
			// case formatter first. This assignment must therefore follow construction and come
			// before any formatting.
			caseFormatter.ExpressionFormatter = expressionFormatter;
			var fromFormatter        = new Classic.FromClauseFormatter(dispatcher, style, fallbackFormatter, expressionFormatter);
			var queryFormatter       = new Classic.QuerySpecFormatter(dispatcher, style, fallbackFormatter, fromFormatter, expressionFormatter);
			var controlFlowFormatter = new ControlFlowFormatter(dispatcher, style, expressionFormatter);
			var updateFormatter      = new Classic.UpdateFormatter(dispatcher, style, queryFormatter, expressionFormatter, caseFormatter, fromFormatter);
			// A separate Comfortable from/query pair is built only for the Classic insert
			// formatter. These instances are not exposed on the set, and the Classic query
			// formatter remains the one in QuerySpec.
			var comfortableFromForQs = new Comfortable.FromClauseFormatter(dispatcher, style, fallbackFormatter, expressionFormatter);
			var comfortableQsForIns  = new Comfortable.QuerySpecFormatter(dispatcher, style, fallbackFormatter, comfortableFromForQs, expressionFormatter);
			var insertFormatter      = new Classic.InsertFormatter(dispatcher, style, fallbackFormatter, queryFormatter, expressionFormatter, comfortableQsForIns);
			// The Classic delete formatter also takes the query formatter, which its Comfortable
			// counterpart does not.
			var deleteFormatter      = new Classic.DeleteFormatter(dispatcher, style, fromFormatter, expressionFormatter, queryFormatter);
			var programmabilityFormatter = new ProgrammabilityFormatter(dispatcher, style, fallbackFormatter, controlFlowFormatter);
			var triggerFormatter         = new TriggerFormatter(dispatcher, style, fallbackFormatter);
			var alterDatabaseFormatter   = new AlterDatabaseFormatter(style);
			var endpointFormatter        = new EndpointFormatter(style);
			var eventSessionFormatter    = new EventSessionFormatter(style);
			var sequenceFormatter        = new SequenceFormatter(style);
			var bulkInsertFormatter      = new BulkInsertFormatter(style);
			var tableTypeFormatter       = new TableTypeFormatter(style);
			var dropStatementFormatter   = new DropStatementFormatter(style);

			// ComfortableUpdate and ComfortableMerge are not assigned here and stay null.
			return new FormatterSet
			{
				QuerySpec          = queryFormatter,
				Insert             = insertFormatter,
				Case               = caseFormatter,
				Expression         = expressionFormatter,
				From               = fromFormatter,
				ControlFlow        = controlFlowFormatter,
				Fallback           = fallbackFormatter,
				Update             = updateFormatter,
				Delete             = deleteFormatter,
				Programmability    = programmabilityFormatter,
				Trigger            = triggerFormatter,
				AlterDatabase      = alterDatabaseFormatter,
				Endpoint           = endpointFormatter,
				EventSession       = eventSessionFormatter,
				Sequence           = sequenceFormatter,
				BulkInsert         = bulkInsertFormatter,
				TableType          = tableTypeFormatter,
				DropStatement      = dropStatementFormatter,
			};
		}

		/// <summary>
		/// Builds the Comfortable set in the same order as CreateClassic. Every layered formatter
		/// uses the Comfortable variants, and no extra query formatter is needed for inserts.
		/// </summary>
		public static FormatterSet CreateComfortable(SqlNodeFormatter dispatcher, StyleBase style)
		{
			var fallbackFormatter   = new FallbackFormatter(style);
			var caseFormatter       = new Comfortable.CaseFormatter(style);
			var expressionFormatter = new ExpressionFormatter(dispatcher, style, caseFormatter);
			// This is the same back-assignment as in the Classic set, and it is needed because of
			// the mutual reference.
			caseFormatter.ExpressionFormatter = expressionFormatter;
			var fromFormatter        = new Comfortable.FromClauseFormatter(dispatcher, style, fallbackFormatter, expressionFormatter);
			var queryFormatter       = new Comfortable.QuerySpecFormatter(dispatcher, style, fallbackFormatter, fromFormatter, expressionFormatter);
			var insertFormatter      = new Comfortable.InsertFormatter(dispatcher, style, fallbackFormatter, queryFormatter, expressionFormatter);
			var controlFlowFormatter = new ControlFlowFormatter(dispatcher, style, expressionFormatter);
			var programmabilityFormatter = new ProgrammabilityFormatter(dispatcher, style, fallbackFormatter, controlFlowFormatter);
			var triggerFormatter     = new TriggerFormatter(dispatcher, style, fallbackFormatter);
			// Update and merge are exposed through ComfortableUpdate and ComfortableMerge, so the
			// Update property stays null in this set.
			var comfortableDelete    = new Comfortable.DeleteFormatter(dispatcher, style, fromFormatter, expressionFormatter);
			var comfortableUpdate    = new Comfortable.UpdateFormatter(dispatcher, style, fromFormatter, expressionFormatter, caseFormatter);
			// The merge formatter depends only on the expression formatter, not on the from or
			// query formatters.
			var comfortableMerge     = new Comfortable.MergeFormatter(dispatcher, style, expressionFormatter);
			var alterDatabaseFormatter   = new AlterDatabaseFormatter(style);
			var endpointFormatter        = new EndpointFormatter(style);
			var eventSessionFormatter    = new EventSessionFormatter(style);
			var sequenceFormatter        = new SequenceFormatter(style);
			var bulkInsertFormatter      = new BulkInsertFormatter(style);
			var tableTypeFormatter       = new TableTypeFormatter(style);
			var dropStatementFormatter   = new DropStatementFormatter(style);

			return new FormatterSet
			{
				QuerySpec         = queryFormatter,
				Insert            = insertFormatter,
				Case              = caseFormatter,
				Expression        = expressionFormatter,
				From              = fromFormatter,
				ControlFlow       = controlFlowFormatter,
				Fallback          = fallbackFormatter,
				Programmability   = programmabilityFormatter,
				Trigger           = triggerFormatter,
				Delete            = comfortableDelete,
				ComfortableUpdate = comfortableUpdate,
				ComfortableMerge  = comfortableMerge,
				AlterDatabase     = alterDatabaseFormatter,
				Endpoint          = endpointFormatter,
				EventSession      = eventSessionFormatter,
				Sequence          = sequenceFormatter,
				BulkInsert        = bulkInsertFormatter,
				TableType         = tableTypeFormatter,
				DropStatement     = dropStatementFormatter
			};
		}
	}
}
