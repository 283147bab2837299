/*
 * Decides whether semantic SQL analysis runs for a data-flow event. Analysis is skipped only when
 * the call stack contains a frame listed in SafeStacks and the current request has not flagged
 * unsafe Entity Framework signatures. The stack trace comes from the data-flow context through the
 * shared stack-trace cache. The flag is read from the metadata of the current request's
 * ProtectContext.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic;

using System.Collections.Concurrent;
using Extensions;
using Model.Http;
using Sensors.DataFlow;

/// <inheritdoc />
public class ExecuteSemanticAnalysisDecider : IExecuteSemanticAnalysisDecider
{
	/// <summary>
	/// Only key presence matters, because lookups use ContainsKey and the bool values are never
	/// read. Matching is exact and ordinal, so an entry must equal the frame text produced by
	/// GetStackTrace character for character.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, bool> SafeStacks = new ConcurrentDictionary<string, bool>(new Dictionary<string, bool>
	{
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
		{ "System.Data.Linq.DataContext.SubmitChanges()", true },
		{ "System.Data.SqlClient.SqlCommand.DeriveParameters()", true },
		{ "System.Data.SqlClient.SqlCommand.TryFetchInputParameterEncryptionInfo()", true },
		{ "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQuery()", true },
		{ "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQueryAsync()", true },
		{ "NewRelic.Parsing.SqlParser.FixParameterizedSql()", true },
		{ "NLog.Targets.DatabaseTarget.WriteEventToDatabase", true }
	}, StringComparer.Ordinal);

	private readonly IRequestContext _requestContext;
	private readonly Model.Trace.IStackTraceCache _cache;

	public ExecuteSemanticAnalysisDecider(IRequestContext requestContext, Model.Trace.IStackTraceCache cache)
	{
		_requestContext = requestContext;
		_cache = cache;
	}

	/// <inheritdoc cref="IExecuteSemanticAnalysisDecider.ShouldExecute" />
	public bool ShouldExecute(ref DataFlowContext context)
	{
		// Outside a request, Current or ProtectContext may be null, which leaves the decision to
		// the stack check alone.
		var protectContext = _requestContext.Current?.ProtectContext;

		// Because of short-circuiting, the metadata is read only when a safe frame was found. For
		// example, a stack containing DbContext.SaveChanges() with the flag set to true still runs
		// analysis: !true is false, so the flag check decides, and it returns true.
		return !IsSafeCodePath(context.GetStackTrace(_cache)) ||
			   HasUnsafeEntityFrameworkSinksExecute(protectContext);
	}

	/// <summary>
	/// Returns true only when the context exists, the metadata entry is present as a bool, and its
	/// value is true. A missing entry counts as false.
	/// </summary>
	private static bool HasUnsafeEntityFrameworkSinksExecute(ProtectContext protectContext)
	{
		return protectContext != null &&
			   protectContext.TryGetMetadata<bool>("EntityFrameworkUnsafeMethodEnter.UnsafeEntityFrameworkSignaturesDetected", out var result) &&
			   result;
	}

	/// <summary>
	/// A match anywhere in the trace marks the path as safe, not just a match in the top frame. An
	/// empty trace yields false, so analysis runs.
	/// </summary>
	private static bool IsSafeCodePath(IEnumerable<string> stackTrace) =>
		stackTrace.Any(frame => SafeStacks.ContainsKey(frame));
}
