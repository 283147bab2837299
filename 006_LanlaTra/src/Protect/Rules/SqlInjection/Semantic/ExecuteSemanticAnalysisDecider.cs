/*
 * Decides for each SQL sink call whether semantic SQL injection analysis should run, by matching
 * the call's stack frames against a fixed set of framework method names. The static constructor
 * builds that set once. ShouldExecute gets the stack trace through the injected cache. It skips
 * analysis only when some frame matches an entry and the current request has not been flagged by
 * EntityFrameworkUnsafeMethodEnter. That flag is protect metadata written earlier in the same
 * request, so the override applies only once that sink has already run.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using System;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic;

/// <summary>
/// This method determines whether or not we should execute semantic analysis based on the last few
/// frames of the given stack and the sink that was executed. If the code path does not pass through
/// "commonly false positive" code paths then we will execute semantic analysis as normal. However,
/// if evidence is present to suggest that the given stack cannot be false positive, we will switch
/// views off.
/// </summary>
public class ExecuteSemanticAnalysisDecider : IExecuteSemanticAnalysisDecider
{
    /// <summary>
    /// Frame names whose presence lets analysis be skipped. Every value is true and only key
    /// membership is ever read.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, bool> SafeStacks;

    private readonly IRequestContext _requestContext;
    private readonly IStackTraceCache _cache;

    static ExecuteSemanticAnalysisDecider()
    {
        // Keys must be written exactly as the stack trace renders frames, because a lookup matches
        // the whole frame string and not a prefix.
        var unsafeStacksDictionary = new Dictionary<string, bool>
        {
            // EF Stacks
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
            // SQL Server stacks
            { "System.Data.SqlClient.SqlCommand.DeriveParameters()", true },
            { "System.Data.SqlClient.SqlCommand.TryFetchInputParameterEncryptionInfo()", true },
            { "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQuery()", true },
            { "System.Data.SqlClient.SqlBulkCopy.CreateAndExecuteInitialQueryAsync()", true },
            // New Relic related stacks
            { "NewRelic.Parsing.SqlParser.FixParameterizedSql()", true },
            // NLog related stacks
            { "NLog.Targets.DatabaseTarget.WriteEventToDatabase", true },
        };

        // The ordinal comparer makes matching exact and case-sensitive, so a frame that differs
        // from an entry even in letter case does not match. The dictionary is only read after this
        // point.
        SafeStacks = new ConcurrentDictionary<string, bool>(unsafeStacksDictionary, StringComparer.Ordinal);
    }



    public ExecuteSemanticAnalysisDecider(IRequestContext requestContext, IStackTraceCache cache)
    {
        _requestContext = requestContext;
        _cache = cache;
    }

    public bool ShouldExecute(ref DataFlowContext context)
    {
        var protectContext = _requestContext.Current?.ProtectContext;
        // The stack trace is fetched on every call, even when there is no protect context.
        var stackTrace = context.GetStackTrace(_cache);

        // Three cases: with no matching frame the method returns true at once without reading
        // metadata. A DbContext.SaveChanges() frame with no flag returns false. The same frame
        // with the flag set to true returns true.
        return !IsSafeCodePath(stackTrace) || HasUnsafeEntityFrameworkSinksExecute(protectContext);
    }

    private static bool HasUnsafeEntityFrameworkSinksExecute(ProtectContext protectContext)
    {
        // Returns false when there is no protect context, when TryGetMetadata finds no bool under
        // the key, or when the stored value is false.
        return protectContext != null && protectContext.TryGetMetadata<bool>(EntityFrameworkUnsafeMethodEnter.ProtectMetadataKey, out var hasDetections) && hasDetections;
    }

    private static bool IsSafeCodePath(IEnumerable<string> stackTrace)
    {
        // A single matching frame anywhere in the trace is enough. An empty trace matches nothing,
        // so analysis runs.
        return stackTrace.Any(frame => SafeStacks.ContainsKey(frame));
    }
}
