/*
 * Runs when a database command's execute method is entered: it takes the command text from the
 * first argument, maps the command object's runtime type to a database kind, and reports the query
 * to the input-tracing SQL injection rule. It then walks the current stack trace and, unless a
 * known Entity Framework schema creation or migration frame appears, also passes the query to the
 * semantic rules processor. Database kinds are cached per concrete command type in a concurrent
 * dictionary shared across calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Base method handler class for database query EXECUTE methods.
    /// </summary>
    public class DbQueryExecuteEnter : MethodEventHandlers.IMethodEnter
    {
        /// <summary>
        /// Keyed by the concrete runtime type, not the matched base type; only types whose
        /// hierarchy contains a recognised name are stored, so unrecognised types repeat the
        /// hierarchy walk on every call.
        /// </summary>
        private readonly ConcurrentDictionary<Type, DatabaseType> _databaseTypeByCommandType =
            new ConcurrentDictionary<Type, DatabaseType>();

        private readonly SqlInjectionInputTracingProtectRule _sqlInjectionRule;
        private readonly Semantic.ISqlSemanticRulesProcessor _sqlSemanticRulesProcessor;
        private readonly IStackTraceCache _stackTraceCache;

        public DbQueryExecuteEnter(SqlInjectionInputTracingProtectRule sqlInjectionRule,
            Semantic.ISqlSemanticRulesProcessor sqlSemanticRulesProcessor, IStackTraceCache stackTraceCache)
        {
            _sqlInjectionRule = sqlInjectionRule;
            _sqlSemanticRulesProcessor = sqlSemanticRulesProcessor;
            _stackTraceCache = stackTraceCache;
        }

        [SuppressMessage("ReSharper", "CommentTypo", Justification = "Explanation for suppressed semantic analysis.")]
        public void Enter(ref Sensors.DataFlow.DataFlowContext context)
        {
            // Null and empty argument arrays both yield 0 here, so calls with no arguments are
            // ignored before anything is reported.
            if ((context.ParamArray?.Length ?? 0) < 1)
            {
                return;
            }

            var databaseType = GetDatabaseType(context.ThisObject?.GetType());
            // A non-string first argument makes query null, and that null is still passed on.
            var query = context.ParamArray[0] as string;

            // This report comes before the migration check, so the input-tracing rule sees every
            // query; only the semantic analysis below is skipped for migrations.
            _sqlInjectionRule.OnDatabaseQueryIssued(databaseType, query);

            // suppress semantic analysis if in migration context to avoid excessive false positives
            if (IsMigrationContext(ref context))
            {
                Logging.LogVerbose(new LogMessageGenerator(() =>
                    "Detected that database command was executed from the context of an automated database migration. " +
                    "Semantic analysis was suppressed to reduce false positives."));

                return;
            }

            // there is currently no regular expression protection rule
            // directly evaluate command with semantic analysis instead
            _sqlSemanticRulesProcessor.OnDatabaseQueryIssued(databaseType, query);
        }

        private DatabaseType GetDatabaseType(Type commandType)
        {
            if (commandType == null)
            {
                return DatabaseType.Unknown;
            }

            // A type resolved once, even through a base type, returns here without walking its
            // hierarchy again.
            if (_databaseTypeByCommandType.TryGetValue(commandType, out var databaseType))
            {
                return databaseType;
            }

            // The walk starts at the type itself and moves up, matching only the simple type name,
            // so the nearest recognised name wins whatever its namespace. Example: a subclass
            // named ReportCommand deriving from NpgsqlCommand fails on its own name, matches on
            // the base, and ReportCommand is cached as Postgres.
            foreach (var type in EnumerateBaseTypes(commandType))
            {
                var name = type.Name;
                switch (name)
                {
                    case "DB2Command":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.DB2);
                    case "SqlCommand":
                    case "EntityCommand":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Sqlserver);
                    case "OracleCommand":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Oracle);
                    case "NpgsqlCommand":
                    case "PgSqlCommand":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Postgres);
                    case "MySqlCommand":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Mysql);
                    case "SqliteCommand":
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Sqlite);
                    case "OdbcCommand":
                    case "OleDbCommand":
                        // Cached explicitly as Unknown, so unlike unmatched types these skip the
                        // walk on later calls.
                        return _databaseTypeByCommandType.GetOrAdd(commandType, _ => DatabaseType.Unknown);
                }
            }

            return DatabaseType.Unknown;
        }

        private bool IsMigrationContext(ref Sensors.DataFlow.DataFlowContext context)
        {
            // Each frame is compared as a whole string by exact match, so a frame rendered with
            // parameters or other formatting does not count as a migration frame.
            var stackTrace = context.GetStackTrace(_stackTraceCache);
            foreach (var stackFrame in stackTrace)
            {
                if (stackFrame == null)
                {
                    continue;
                }

                switch (stackFrame)
                {
                    // EF Core - EnsureDeleted called RelationalDatabaseCreator.Execute
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeleted()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeletedAsync()":
                    // EF Core - EnsureCreated called RelationalDatabaseCreator.ExecuteNonQuery
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreated()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreatedAsync()":
                    // EF Core - CreateTables called RelationalDatabaseCreator.ExecuteNonQuery
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTables()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTablesAsync()":
                    // EF6 - Update called SqlCeDatabaseExistenceChecker.Exists
                    case "System.Data.Entity.Migrations.DbMigrator.Update()":
                    // EF6 - PerformDatabaseInitialization called SqlCeDatabaseExistenceChecker.Exists
                    case "System.Data.Entity.Internal.InternalContext.PerformDatabaseInitialization()":
                        // One matching frame anywhere in the trace is enough to treat the query as
                        // migration traffic.
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enumerate type hierarchy of CommandType as a list.
        /// </summary>
        private static IEnumerable<Type> EnumerateBaseTypes(Type commandType)
        {
            // Yields lazily from the given type up to System.Object, whose BaseType is null;
            // interfaces are not visited.
            for (var type = commandType; type != null; type = type.BaseType)
            {
                yield return type;
            }
        }
    }
}
