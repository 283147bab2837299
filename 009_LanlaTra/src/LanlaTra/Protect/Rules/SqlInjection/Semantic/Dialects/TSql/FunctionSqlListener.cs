/*
 * Walks a T-SQL parse tree and records a FunctionConstruct for each function call, each procedure
 * named in an EXECUTE body, and each KILL, EXECUTE, WAITFOR, SHUTDOWN or RECONFIGURE statement it
 * enters. The constructs are appended in the order the walker enters the nodes. EXECUTE statements
 * also get traits for dynamic code and for LOGIN or USER context switches. Qualified names are
 * split by resolveProcedure into server, database, schema and procedure parts, with delimiters
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    public class FunctionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Filled by every Enter handler; the linked list keeps constructs in insertion order,
        /// which is the walker's pre-order over the tree.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

        public override void EnterKill_statement(TSqlParser.Kill_statementContext context)
        {
            _constructs.Add(new FunctionConstruct { FunctionName = context.KILL().GetText(), Context = context.GetFindingContext() });

            base.EnterKill_statement(context);
        }

        /// <summary>
        /// An EXEC of a named procedure yields two constructs: this one, named by the EXECUTE
        /// keyword text, and then the procedure construct from EnterExecute_body, since a parent is
        /// entered before its children.
        /// </summary>
        public override void EnterExecute_statement(TSqlParser.Execute_statementContext context)
        {
            var node = new FunctionConstruct();
            node.FunctionName = context.EXECUTE().GetText();
            node.Context = context.GetFindingContext();

            var executeBody = context.execute_body();
            if (executeBody != null)
            {
                var containsExpression = executeBody.expression() != null;
                // Executing an expression or one or more string variables runs text built at run
                // time, so it is marked as arbitrary code; comparing with true makes a null list
                // count as none.
                if (containsExpression
                    || executeBody.execute_var_string()?.Any() == true)
                {
                    node.Traits.Add(FunctionTrait.ArbitraryCode);
                }

                // EXECUTE AS LOGIN or AS USER switches the security context and is recorded as an
                // elevation attempt.
                if (executeBody.LOGIN() != null
                    || executeBody.USER() != null)
                {
                    node.Traits.Add(FunctionTrait.ElevationAttempt);
                }
            }

            _constructs.Add(node);

            base.EnterExecute_statement(context);
        }

        public override void EnterExecute_body(TSqlParser.Execute_bodyContext context)
        {
            // Only a body that names a procedure adds a construct here; a body that executes
            // strings is covered by the traits set in EnterExecute_statement.
            var proc = context.func_proc_name_server_database_schema();
            if (proc != null)
            {
                var node = resolveProcedure(proc);
                node.Context = context.GetFindingContext();
                _constructs.Add(node);
            }

            base.EnterExecute_body(context);
        }

        public override void EnterWaitfor_statement(TSqlParser.Waitfor_statementContext context)
        {
            _constructs.Add(new FunctionConstruct { FunctionName = context.WAITFOR().GetText(), Context = context.GetFindingContext() });

            base.EnterWaitfor_statement(context);
        }

        public override void EnterShutdown_statement(TSqlParser.Shutdown_statementContext context)
        {
            _constructs.Add(new FunctionConstruct { FunctionName = context.SHUTDOWN().GetText(), Context = context.GetFindingContext() });

            base.EnterShutdown_statement(context);
        }

        public override void EnterReconfigure_statement(TSqlParser.Reconfigure_statementContext context)
        {
            _constructs.Add(new FunctionConstruct { FunctionName = context.RECONFIGURE().GetText(), Context = context.GetFindingContext() });

            base.EnterReconfigure_statement(context);
        }

        public override void EnterEveryRule(ParserRuleContext context)
        {
            // Labeled alternatives of function_call get contexts derived from
            // Function_callContext, so this one type test catches all of them without overriding
            // each alternative's Enter method.
            var ruleContext = context as TSqlParser.Function_callContext;
            if (ruleContext != null)
            {
                resolveFunction(ruleContext);
            }

            base.EnterEveryRule(context);
        }

        private void resolveFunction(TSqlParser.Function_callContext ctx)
        {
            var scalarFuncContext = ctx as TSqlParser.SCALAR_FUNCTIONContext;
            FunctionConstruct node;
            // Only a scalar function with a qualified name is split into parts; other call forms
            // fall through to a name taken from the text.
            if (scalarFuncContext?.scalar_function_name()?.func_proc_name_server_database_schema() != null)
            {
                node = resolveProcedure(scalarFuncContext.scalar_function_name().func_proc_name_server_database_schema());
            }
            else
            {
                // GetText joins tokens without whitespace, so for COUNT(*) the first '(' is at
                // index 5 and the name becomes COUNT; text with no '(' is used whole.
                var textName = ctx.GetText();
                var openParenIndex = textName.IndexOf('(');
                var funcName = openParenIndex != -1 ? textName.Substring(0, openParenIndex) : textName;
                node = new FunctionConstruct { FunctionName = funcName };
            }
            node.Context = ctx.GetFindingContext();
            _constructs.Add(node);
        }

        /// <summary>
        /// Hands out the listener's own collection rather than a copy, so it holds only what the
        /// walk has added so far.
        /// </summary>
        public IEnumerable<ISqlConstruct> ResolveConstructs()
        {
            return _constructs;
        }

        private static FunctionConstruct resolveProcedure(TSqlParser.Func_proc_name_server_database_schemaContext funcOrProcedureContext)
        {
            if (funcOrProcedureContext == null)
            {
                throw new ArgumentNullException(nameof(funcOrProcedureContext));
            }

            // A qualified name can nest up to three levels, so each part comes from the first
            // level that labels it; the server exists only on the outermost level and the database
            // only on the first two.
            var procedureIdContext = funcOrProcedureContext.procedure ?? funcOrProcedureContext.func_proc_name_database_schema()?.procedure ?? funcOrProcedureContext.func_proc_name_database_schema()?.func_proc_name_schema()?.procedure;

            var schemaIdContext = funcOrProcedureContext.schema ?? funcOrProcedureContext.func_proc_name_database_schema()?.schema ?? funcOrProcedureContext.func_proc_name_database_schema()?.func_proc_name_schema()?.schema;

            var databaseIdContext = funcOrProcedureContext.database ?? funcOrProcedureContext.func_proc_name_database_schema()?.database;

            var serverIdContext = funcOrProcedureContext.server;

            var procedureName = getIdText(procedureIdContext);
            var schemaName = getIdText(schemaIdContext);
            var databaseName = getIdText(databaseIdContext);
            var serverName = getIdText(serverIdContext);

            var node = new FunctionConstruct { FunctionName = procedureName, SchemaName = schemaName, DatabaseName = databaseName, ServerName = serverName };
            return node;
        }

        /// <summary>
        /// A missing part gives null; a part written as [my proc] or "my proc" loses its first and
        /// last characters, giving my proc, and any other identifier is returned as written.
        /// </summary>
        private static string getIdText(TSqlParser.IdContext idContext)
        {
            if (idContext == null)
            {
                return null;
            }

            var regularIdContext = idContext.DOUBLE_QUOTE_ID();
            if (regularIdContext != null || idContext.SQUARE_BRACKET_ID() != null)
            {
                var tempText = idContext.GetText();
                return tempText.Substring(1, tempText.Length - 2);
            }

            return idContext.GetText();
        }
    }
}
