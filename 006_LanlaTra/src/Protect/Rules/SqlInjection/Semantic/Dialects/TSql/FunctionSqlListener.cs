/*
 * Walks a T-SQL parse tree and records a FunctionConstruct for each KILL, EXECUTE, WAITFOR,
 * SHUTDOWN and RECONFIGURE statement, for each procedure named in an execute body, and for each
 * function call. Every handler appends to one linked list in the order the walker enters nodes,
 * and ResolveConstructs returns that list after the walk. The list is never cleared, so an
 * instance holds the results of every tree it has walked. CreateFunctionFromContext and
 * NormalizeIdContext split a possibly qualified name into its server, database, schema and name
 * parts and strip their delimiters.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    using global::Telrario.Antlr.Grammars.TSql;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Constructs;

    public class FunctionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Shared by all handlers. ResolveConstructs hands out this same collection, not a copy.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

        /// <summary>
        /// The keyword's own text becomes the function name. Nothing else about the statement is
        /// recorded.
        /// </summary>
        public override void EnterKill_statement(TSqlParser.Kill_statementContext context)
        {
            _constructs.Add(new FunctionConstruct
            {
                FunctionName = context.KILL().GetText(),
                Context = context.GetFindingContext()
            });
            base.EnterKill_statement(context);
        }

        public override void EnterExecute_statement(TSqlParser.Execute_statementContext context)
        {
            // The traits below are added before the construct is stored, so consumers never see a
            // partial item.
            var item = new FunctionConstruct()
            {
                FunctionName = context.EXECUTE().GetText(),
                Context = context.GetFindingContext()
            };

            // https://docs.microsoft.com/en-us/sql/t-sql/language-elements/execute-transact-sql?view=sql-server-ver15
            // The EXECUTE command itself is a tainting sink, because it can be an inline query that is dynamically constructed
            if (context.execute_body()?.expression() != null || context.execute_body()?.execute_var_string()?.Any() == true)
            {
                item.Traits.Add(FunctionTrait.ArbitraryCode);
            }

            // https://docs.microsoft.com/en-us/sql/t-sql/language-elements/execute-transact-sql?view=sql-server-ver15
            // We can use the AS clause to impersonate a user or elevate privleges
            if (context.execute_body()?.LOGIN() != null || context.execute_body()?.USER() != null)
            {
                item.Traits.Add(FunctionTrait.ElevationAttempt);
            }

            _constructs.Add(item);

            base.EnterExecute_statement(context);
        }

        /// <summary>
        /// This adds a second construct for an EXECUTE that names a procedure. For example, EXEC
        /// srv.db.dbo.proc yields the keyword-level construct from EnterExecute_statement and also
        /// this one, with name proc, schema dbo, database db and server srv.
        /// </summary>
        public override void EnterExecute_body(TSqlParser.Execute_bodyContext context)
        {
            //  https://docs.microsoft.com/en-us/sql/t-sql/language-elements/execute-transact-sql?view=sql-server-ver15
            TSqlParser.Func_proc_name_server_database_schemaContext funcOrProcedureContext = context.func_proc_name_server_database_schema();
            if (funcOrProcedureContext != null)
            {
                FunctionConstruct function = CreateFunctionFromContext(funcOrProcedureContext);
                // CreateFunctionFromContext sets no context, so the body's location is attached
                // here.
                function.Context = context.GetFindingContext();
                _constructs.Add(function);
            }
            base.EnterExecute_body(context);
        }

        public override void EnterWaitfor_statement(TSqlParser.Waitfor_statementContext context)
        {
            _constructs.Add(new FunctionConstruct()
            {
                FunctionName = context.WAITFOR().GetText(),
                Context = context.GetFindingContext(),
            });

            base.EnterWaitfor_statement(context);
        }

        public override void EnterShutdown_statement(TSqlParser.Shutdown_statementContext context)
        {
            _constructs.Add(new FunctionConstruct()
            {
                FunctionName = context.SHUTDOWN().GetText(),
                Context = context.GetFindingContext(),
            });

            base.EnterShutdown_statement(context);
        }

        public override void EnterReconfigure_statement(TSqlParser.Reconfigure_statementContext context)
        {
            _constructs.Add(new FunctionConstruct()
            {
                FunctionName = context.RECONFIGURE().GetText(),
                Context = context.GetFindingContext(),
            });

            base.EnterReconfigure_statement(context);
        }

        /// <summary>
        /// Reached only through EnterEveryRule. A scalar function with a resolvable qualified name
        /// is split into its parts. Any other call is named by its text up to the first
        /// parenthesis, so COUNT(*) gives COUNT, and text with no parenthesis is used whole.
        /// GetText joins tokens without whitespace.
        /// </summary>
        private void EnterFunction_call(TSqlParser.Function_callContext context)
        {
            FunctionConstruct item;

            if (context is TSqlParser.SCALAR_FUNCTIONContext scalF && scalF.scalar_function_name()?.func_proc_name_server_database_schema() != null)
            {
                item = CreateFunctionFromContext(scalF.scalar_function_name().func_proc_name_server_database_schema());
            } else
            {
                string contextText = context.GetText();
                int parenIndex = contextText.IndexOf('(');

                string functionName = parenIndex == -1 ? contextText : contextText.Substring(0, parenIndex);

                item = new FunctionConstruct()
                {
                    FunctionName = functionName
                };
            }

            item.Context = context.GetFindingContext();

            _constructs.Add(item);
        }

        /// <summary>
        /// Function_callContext is matched by type here, so it and its subclasses, such as
        /// SCALAR_FUNCTIONContext, are all handled in one place.
        /// </summary>
        public override void EnterEveryRule(Antlr4.Runtime.ParserRuleContext context)
        {
            if (context is TSqlParser.Function_callContext callCtx)
            {
                EnterFunction_call(callCtx);
            }
            base.EnterEveryRule(context);
        }

        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;

        /// <summary>
        /// Looks for each name part at three nesting levels: first the labels on the fully
        /// qualified rule, then the nested database-schema rule, then the nested schema rule. The
        /// server exists only at the top level. Parts that are not present stay null.
        /// </summary>
        private static FunctionConstruct CreateFunctionFromContext(TSqlParser.Func_proc_name_server_database_schemaContext funcOrProcedureContext)
        {
            if (funcOrProcedureContext == null)
            {
                throw new ArgumentNullException(nameof(funcOrProcedureContext));
            }

            // The ?? chain takes the first level where the label is set, so the most qualified
            // match is chosen.
            TSqlParser.IdContext funcProcName = funcOrProcedureContext.procedure ?? funcOrProcedureContext.func_proc_name_database_schema()?.procedure ?? funcOrProcedureContext.func_proc_name_database_schema()?.func_proc_name_schema()?.procedure;
            TSqlParser.IdContext funcProcSchema = funcOrProcedureContext.schema ?? funcOrProcedureContext.func_proc_name_database_schema()?.schema ?? funcOrProcedureContext.func_proc_name_database_schema()?.func_proc_name_schema()?.schema;
            TSqlParser.IdContext funcProcDatabase = funcOrProcedureContext.database ?? funcOrProcedureContext.func_proc_name_database_schema()?.database;
            TSqlParser.IdContext funcProcServer = funcOrProcedureContext.server;

            string funcProcNameStr = NormalizeIdContext(funcProcName);
            string funcProcSchemaStr = NormalizeIdContext(funcProcSchema);
            string funcProcDatabaseStr = NormalizeIdContext(funcProcDatabase);
            string funcProcServerStr = NormalizeIdContext(funcProcServer);

            return new FunctionConstruct
            {
                FunctionName = funcProcNameStr,
                SchemaName = funcProcSchemaStr,
                DatabaseName = funcProcDatabaseStr,
                ServerName = funcProcServerStr
            };
        }

        /// <summary>
        /// Returns null for an absent part. It drops the first and last character of a bracketed or
        /// double-quoted identifier, so [dbo] becomes dbo, and returns other identifiers as
        /// written.
        /// </summary>
        private static string NormalizeIdContext(TSqlParser.IdContext id)
        {
            if (id == null)
            {
                return null;
            }

            string funcProcName;
            if (id.DOUBLE_QUOTE_ID() != null || id.SQUARE_BRACKET_ID() != null)
            {
                string funcProcNameText = id.GetText();
                funcProcName = funcProcNameText.Substring(1, funcProcNameText.Length - 2);
            }
            else
            {
                funcProcName = id.GetText();
            }

            return funcProcName;
        }
    }
}
