/*
 * Decides whether semantic SQL analysis runs for a dataflow event. Analysis is skipped when any
 * frame of the event's stack trace exactly matches a fixed set of framework method names. A
 * metadata flag on the current thread's protect context can override that skip, forcing analysis
 * even on a listed path. Stack traces are obtained from the dataflow context through the injected
 * stack trace cache.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;

public class ExecuteSemanticAnalysisDecider : IExecuteSemanticAnalysisDecider {

	// Some ORMs (like Entity Framework) use String.Concat to build SQL statements
	// but do not parameterize query data. We maintain a list of stack frames we
	// know are safe from false positive issues here and do not run the parser at
	// these points in the call stack.

	// This dictionary is used as a concurrent hash set as .NET does not provide this type.
	// https://github.com/dotnet/runtime/issues/942

	private static readonly IReadOnlyDictionary<string, bool> SafeStacks =
		new ConcurrentDictionary<string, bool>(new Dictionary<string, bool> {
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeleted()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeletedAsync()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreated()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreatedAsync()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTables()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTablesAsync()", true },
			{ "Microsoft.EntityFrameworkCore.DbContext.SaveChanges()", true },
			{ "Microsoft.EntityFrameworkCore.DbContext.SaveChangesAsync()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.Internal.RelationalCommand.CreateCommand()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalCommand.CreateCommand()", true },
			{ "System.Data.EntityClient.EntityCommandDefinition.ExecuteStoreCommands()", true },
			{ "System.Data.Entity.Migrations.DbMigrator.Update()", true },
			{ "System.Data.Entity.Internal.InternalContext.PerformDatabaseInitialization()", true },
			{ "System.Data.Entity.Utilities.DbConnectionExtensions.GetProviderInfo()", true },
			{ "System.Data.Entity.Internal.InternalContext.SaveChanges()", true },
			{ "System.Data.Entity.Internal.InternalContext.SaveChangesAsync()", true },
			{ "System.Data.Entity.Core.Common.DbProviderServices.CreateCommand()", true },
			{ "System.Data.Entity.Core.EntityClient.Internal.EntityProviderServices.CreateCommandDefinition()", true },
			{ "System.Data.Entity.Core.EntityClient.Internal.EntityCommandDefinition.ExecuteStoreCommands()", true },
			{ "System.Data.Entity.Core.EntityClient.Internal.EntityCommandDefinition.ExecuteStoreCommandsAsync()", true },
			{ "Microsoft.EntityFrameworkCore.Storage.RelationalCommand.CreateDbCommand()", true },
			{ "System.Data.Linq.DataContext.SubmitChanges()", true },
			{ "System.Data.SqlClient.SqlCommand.DeriveParameters()", true },
			{ "System.Data.SqlClient.SqlCommand.TryFetchInputParameterEncryptionInfo()", true },
			{ "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQuery()", true },
			{ "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQueryAsync()", true },
			{ "NewRelic.Parsing.SqlParser.FixParameterizedSql()", true },
			{ "NLog.Targets.DatabaseTarget.WriteEventToDatabase", true }
		}, StringComparer.Ordinal);

	/// <summary>
	/// Passed to the dataflow context so it can supply the stack trace for the event.
	/// </summary>
	private readonly IStackTraceCache _cache;
	/// <summary>
	/// Supplies the per-thread protect context that may carry the override flag.
	/// </summary>
	private readonly IThreadDataContainer _threadDataContainer;

	public ExecuteSemanticAnalysisDecider(IThreadDataContainer threadDataContainer, IStackTraceCache cache) {
		_threadDataContainer = threadDataContainer;
		_cache = cache;
	}

	/// <summary>
	/// Returns true when no frame is listed, or when the override flag is set. Example: a stack
	/// containing the SaveChanges() entry with no flag gives false; the same stack with the flag
	/// set to true gives true. Because of the || order, the stack trace is always fetched and
	/// scanned first.
	/// </summary>
	public bool ShouldExecute(ref DataflowContext context) {
		// The protect context may be null here; the helper below treats null as no override.
		var protectContext = _threadDataContainer.ThreadData.ProtectContext;

		return !IsSafeCodePath(context.GetStackTrace(_cache)) || HasUnsafeEntityFrameworkSinksExecute(protectContext);
	}

	/// <summary>
	/// True only when the context exists, the metadata key is found as a bool, and that bool is
	/// true; a missing key or a false value keeps the stack-based decision.
	/// </summary>
	private static bool HasUnsafeEntityFrameworkSinksExecute(IProtectContext protectContext) {
		return protectContext != null &&
				protectContext.TryGetMetadata<bool>("EntityFrameworkUnsafeMethodEnter.UnsafeEntityFrameworkSignaturesDetected", out var hasData) &&
				hasData;
	}

	/// <summary>
	/// Matching is ordinal and on the whole frame string, so a frame must equal an entry exactly,
	/// with or without the trailing parentheses as written there.
	/// </summary>
	private static bool IsSafeCodePath(IEnumerable<string> stackTrace) {
		return stackTrace.Any(frame => SafeStacks.ContainsKey(frame));
	}

}
