/*
 * Runs when a database command starts executing and maps the command object's runtime type to a
 * database dialect. It then passes the first argument, as query text, to two checks. The
 * input-tracing rule sees every call that has arguments. The semantic rules processor is skipped
 * when the stack holds a known schema creation or migration method. Dialects are cached per
 * concrete type once a recognized class name is found in its hierarchy, so that type's base-type
 * walk runs only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class DbQueryExecuteEnter : MethodEventHandlers.IMethodEnter
    {
        /// <summary>
        /// Shared across calls to Enter. When two threads resolve the same type, GetOrAdd keeps
        /// whichever value was stored first.
        /// </summary>
        private readonly ConcurrentDictionary<Type, DatabaseType> _commandDbTypeCache =
            new ConcurrentDictionary<Type, DatabaseType>();

        private readonly SqlInjectionInputTracingProtectRule _sqlInjectionRule;
        private readonly ISqlSemanticRulesProcessor _sqlSemanticRulesProcessor;
        private readonly IStackTraceCache _stackTraceCache;

        public DbQueryExecuteEnter(
            SqlInjectionInputTracingProtectRule sqlInjectionRule,
            ISqlSemanticRulesProcessor sqlSemanticRulesProcessor,
            IStackTraceCache stackTraceCache)
        {
            _sqlInjectionRule = sqlInjectionRule;
            _sqlSemanticRulesProcessor = sqlSemanticRulesProcessor;
            _stackTraceCache = stackTraceCache;
        }

        public void Enter(ref DataFlowContext context)
        {
            // Without arguments there is no query to inspect; the query is taken from the first
            // argument.
            if (context.ParamArray == null || context.ParamArray.Length == 0)
            {
                return;
            }

            // A null target yields Unknown, which leads to the default scanner.
            var type = context.ThisObject?.GetType();
            DatabaseType dbType = GetDatabaseType(type);

            // A non-string argument gives a null query, which the tracing rule returns on at once.
            var query = context.ParamArray[0] as string;

            _sqlInjectionRule.OnDatabaseQueryIssued(dbType, query);

            // The migration check runs after the tracing rule, so injection reporting and blocking
            // still apply to migration queries. Only the semantic analysis is suppressed.
            if (IsMigrating(ref context))
            {
                Logging.LogVerbose(
                    () =>
                        "Detected that database command was executed from the context of an automated database migration. Semantic analysis was suppressed to reduce false positives.");
                return;
            }

            _sqlSemanticRulesProcessor.OnDatabaseQueryIssued(dbType, query);
        }

        /// <summary>
        /// find the specific database type for the given MSIL command type=
        /// use an efficient inheritance search because GetInterface is expensive
        /// </summary>
        /// <param name="commandType"></param>
        /// <returns></returns>
        private DatabaseType GetDatabaseType(Type commandType)
        {
            if (commandType == null)
            {
                return DatabaseType.Unknown;
            }

            if (_commandDbTypeCache.TryGetValue(commandType, out DatabaseType foundDatabaseType))
            {
                return foundDatabaseType;
            }

            // Compares class names only, walking from the concrete type up through its base types.
            // A class derived from a known command therefore maps to that command's dialect; for
            // example, a subclass of SqlCommand yields Sqlserver.
            foreach (Type type in GetInheritanceHierarchy(commandType))
            {
                switch (type.Name)
                {
                    case "DB2Command":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.DB2);

                    case "SqlCommand":
                    case "EntityCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Sqlserver);

                    case "OracleCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Oracle);

                    case "NpgsqlCommand":
                    case "PgSqlCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Postgres);

                    case "MySqlCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Mysql);

                    case "SqliteCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Sqlite);

                    // Generic drivers are cached as Unknown, so their hierarchy is not walked
                    // again.
                    case "OdbcCommand":
                    case "OleDbCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Unknown);
                }
            }

            // Hierarchies with no recognized name are not cached and are walked again on every
            // call.
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Compares each frame signature of the stack trace with exact signatures of schema
        /// creation and migration methods. A match in any frame returns true.
        /// </summary>
        private bool IsMigrating(ref DataFlowContext context)
        {
            foreach (string signature in context.GetStackTrace(_stackTraceCache))
            {
                switch (signature)
                {
                    case "System.Data.Entity.Internal.InternalContext.PerformDatabaseInitialization()":
                    case "System.Data.Entity.Migrations.DbMigrator.Update()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreated()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeleted()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureCreatedAsync()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.EnsureDeletedAsync()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTables()":
                    case "Microsoft.EntityFrameworkCore.Storage.RelationalDatabaseCreator.CreateTablesAsync()":
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// this is not very fast so we cache types that we have verified
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            // Yields the type itself first, then each base type in turn until BaseType is null.
            for (var current = type; current != null; current = current.BaseType)
                yield return current;
        }
    }
}
