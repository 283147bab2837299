using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Method enter handler for Database sensors. Reports observed queries to the SQL injection rules processor.
    /// </summary>
    public class DbQueryExecuteEnter : IMethodEnter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("DbQueryExecuteEnter");

        private readonly ISqlInjectionInputTracingProtectRule _sqlInjectionRule;
        private readonly ISemanticSqlRulesProcessor _semanticSqlRulesProcessor;
        private readonly IExecuteSemanticAnalysisDecider _semanticAnalysisDecider;

        /// <summary>
        /// Keyed by the runtime command type, so each concrete command class walks its hierarchy
        /// once. Types matching no known name are never cached and are walked again on each call.
        /// </summary>
        private readonly ConcurrentDictionary<Type, DatabaseType> _commandDbTypeCache = new ConcurrentDictionary<Type, DatabaseType>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sqlInjectionRule">The SQL injection input tracing rule to route query events to with their database type.</param>
        /// <param name="semanticSqlRulesProcessor">The semantic SQL rules processor to route query events to with their database type.</param>
        /// <param name="semanticAnalysisDecider">The mechanism for deciding whether an exchange is eligible for semantic analysis, used to skip database migration queries to avoid false positives.</param>
        public DbQueryExecuteEnter(ISqlInjectionInputTracingProtectRule sqlInjectionRule, ISemanticSqlRulesProcessor semanticSqlRulesProcessor, IExecuteSemanticAnalysisDecider semanticAnalysisDecider)
        {
            _sqlInjectionRule = sqlInjectionRule;
            _semanticSqlRulesProcessor = semanticSqlRulesProcessor;
            _semanticAnalysisDecider = semanticAnalysisDecider;
        }

        /// <summary>
        /// Handler for method enter. Pipes SQL queries to rules, handlers and actions.
        /// </summary>
        /// <param name="context">Dataflow context for the sink.</param>
        public void Enter(ref DataflowContext context)
        {
            // Without at least one argument there is no query text, so neither rule is told
            // anything.
            if (context.ParamArray is null || context.ParamArray.Length == 0)
            {
                return;
            }

            DatabaseType databaseType = DatabaseType.Unknown;

            string query = null;

            // Get command execution database type from the runtime type of `this`.
            if (context.ThisObject?.GetType() is Type commandType)
            {
                // Get our query parameter.
                query = context.ParamArray[0] as string;

                // Get the database type.
                databaseType = GetDatabaseType(commandType);

                // Input tracing always sees the query, even when semantic analysis is skipped
                // below. The query is null when the first argument is not a string.
                _sqlInjectionRule.OnDatabaseQueryIssued(databaseType, query);

                // Skip semantic analysis for queries issued from the context of automated database migrations or trusted callers to avoid false positives
                // from idempotent administrative DDL. Input tracing analysis above remains active.
                if (!_semanticAnalysisDecider.ShouldExecute(ref context))
                {
                    Logger.Trace("Detected that database command was executed from the context of an automated database migration or trusted code path. Semantic analysis was suppressed to reduce false positives.");
                    return;
                }

                // Reached only when the decider allows it, so both rules see the same database
                // type and query text.
                _semanticSqlRulesProcessor.OnDatabaseQueryIssued(databaseType, query);
            }
        }

        /// <summary>
        /// Resolves the engine from the command's class name or any base class name, so a provider
        /// subclass such as a profiling wrapper deriving from SqlCommand still maps to Sqlserver.
        /// </summary>
        private DatabaseType GetDatabaseType(Type commandType)
        {
            if (commandType is null)
            {
                return DatabaseType.Unknown;
            }

            // Return the cached value if present.
            if (_commandDbTypeCache.TryGetValue(commandType, out DatabaseType databaseType))
            {
                return databaseType;
            }

            // Cycle the inheritance hierarchy by class name until we find an implementation
            // of IDbCommand that we know.
            foreach (Type type in GetInheritanceHierarchy(commandType))
            {
                // Matching uses the simple name only, without the namespace, so any class with one
                // of these names maps to that engine whatever its assembly.
                string typeName = type.Name;
                switch (typeName)
                {
                    case "SqlCommand":
                    case "EntityCommand":
                        // GetOrAdd rather than an indexer set, so concurrent callers resolving the
                        // same type agree on one stored value.
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Sqlserver);
                    case "OracleCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Oracle);
                    case "OdbcCommand":
                    case "OleDbCommand":
                        // ODBC and OLE DB can front any engine, so they are cached as Unknown to
                        // stop repeated hierarchy walks without claiming a dialect.
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Unknown);
                    case "NpgsqlCommand":
                    case "PgSqlCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Postgres);
                    case "MySqlCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Mysql);
                    case "SqliteCommand":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.Sqlite);
                    case "DB2Command":
                        return _commandDbTypeCache.GetOrAdd(commandType, t => DatabaseType.DB2);
                    default:
                        break;
                }
            }

            // Unrecognised hierarchies fall back to Unknown without caching.
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Yields the type itself first and then each base type up to object, so the most derived
        /// known name wins.
        /// </summary>
        private static IEnumerable<Type> GetInheritanceHierarchy(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                yield return current;
            }
        }
    }
}
