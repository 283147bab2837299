using System;
using System.Linq;
using System.Collections.Generic;

using Antlr4.Runtime;

using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    /// <summary>
    /// Defines a listener that parses the AST of a TSQL query and determines all of the functions
    /// that it calls.
    /// </summary>
    public class FunctionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        #region ISemanticSqlListener Members

        /// <summary>
        /// Called when entering a kill statement.
        /// </summary>
        /// <param name="context">The syntax context of the kill statement.</param>
        public override void EnterKill_statement(TSqlParser.Kill_statementContext context)
        {
            // Each KILL statement is recorded as a call named by its keyword token, with no
            // schema, database or server parts.
            _constructs.Add(new FunctionConstruct
            {
                FunctionName = context.KILL().GetText(),
                Context      = context.GetFindingContext(),
            });

            // The base call comes after the add, so anything recorded while the children are
            // walked follows this construct.
            base.EnterKill_statement(context);
        }

        /// <summary>
        /// Called when entering an execute statement.
        /// </summary>
        /// <param name="context">The syntax context of the execute statement.</param>
        public override void EnterExecute_statement(TSqlParser.Execute_statementContext context)
        {
            // The EXECUTE keyword itself becomes the function name; the procedure it runs is
            // recorded separately by EnterExecute_body.
            var construct = new FunctionConstruct
            {
                FunctionName = context.EXECUTE().GetText(),
                Context      = context.GetFindingContext(),
            };

            var body = context.execute_body();

            // Any string or variable form of EXECUTE counts as running arbitrary code, because its
            // text is only known when it runs.
            var stringLiterals = body?.execute_var_string();
            if (stringLiterals?.Any() ?? false)
            {
                construct.Traits.Add(FunctionTrait.ArbitraryCode);
            }

            // EXECUTE AS LOGIN or EXECUTE AS USER switches identity, so it is marked as an
            // elevation attempt.
            if (!(body?.LOGIN() is null) || !(body?.USER() is null))
            {
                construct.Traits.Add(FunctionTrait.ElevationAttempt);
            }

            _constructs.Add(construct);

            base.EnterExecute_statement(context);
        }

        /// <summary>
        /// Called when entering a function or procedure.
        /// </summary>
        /// <param name="context">The syntax context of the function or procedure.</param>
        public override void EnterExecute_body(TSqlParser.Execute_bodyContext context)
        {
            // Only a named procedure target yields a construct here; bodies without a
            // func_proc_name_server_database_schema add nothing.
            switch (context.func_proc_name_server_database_schema())
            {
                case TSqlParser.Func_proc_name_server_database_schemaContext funcOrProcedureContext:
                {
                    var construct = CreateFunctionFromContext(funcOrProcedureContext);
                    // The location covers the whole execute body rather than just the name, so a
                    // finding points at the full call.
                    construct.Context = context.GetFindingContext();
                    _constructs.Add(construct);
                    break;
                }
            }

            base.EnterExecute_body(context);
        }

        /// <summary>
        /// Called when entering a wait for statement.
        /// </summary>
        /// <param name="context">The syntax context of the wait for statement.</param>
        public override void EnterWaitfor_statement(TSqlParser.Waitfor_statementContext context)
        {
            _constructs.Add(new FunctionConstruct
            {
                FunctionName = context.WAITFOR().GetText(),
                Context      = context.GetFindingContext(),
            });

            base.EnterWaitfor_statement(context);
        }

        /// <summary>
        /// Called when entering a shutdown statement.
        /// </summary>
        /// <param name="context">The syntax context of the shutdown statement.</param>
        public override void EnterShutdown_statement(TSqlParser.Shutdown_statementContext context)
        {
            _constructs.Add(new FunctionConstruct
            {
                FunctionName = context.SHUTDOWN().GetText(),
                Context      = context.GetFindingContext(),
            });

            base.EnterShutdown_statement(context);
        }

        /// <summary>
        /// Called when entering a reconfigure statement.
        /// </summary>
        /// <param name="context">The syntax context of the reconfigure statement.</param>
        public override void EnterReconfigure_statement(TSqlParser.Reconfigure_statementContext context)
        {
            _constructs.Add(new FunctionConstruct
            {
                FunctionName = context.RECONFIGURE().GetText(),
                Context      = context.GetFindingContext(),
            });

            base.EnterReconfigure_statement(context);
        }

        /// <summary>
        /// Called when entering any rule.
        /// </summary>
        /// <param name="context">The syntax context of the rule.</param>
        public override void EnterEveryRule(ParserRuleContext context)
        {
            // Function_call is matched here by type, not by its own Enter method, so that every
            // subclass reaches EnterFunction_call.
            var functionCallContext = context as TSqlParser.Function_callContext;
            if (!(functionCallContext is null))
            {
                EnterFunction_call(functionCallContext);
            }

            base.EnterEveryRule(context);
        }

        /// <summary>
        /// Called when entering a function.
        /// </summary>
        /// <param name="context">The syntax context of the function.</param>
        private void EnterFunction_call(TSqlParser.Function_callContext context)
        {
            FunctionConstruct construct;

            // Only scalar function calls carry a parsed multi-part name; other call forms fall
            // back to their raw text.
            var scalarFunctionContext = context as TSqlParser.SCALAR_FUNCTIONContext;
            var scalarFunctionName    = scalarFunctionContext?.scalar_function_name();
            var functionNameContext   =
                scalarFunctionName?.func_proc_name_server_database_schema();

            if (!(functionNameContext is null))
            {
                construct = CreateFunctionFromContext(
                    scalarFunctionContext.scalar_function_name()
                                         .func_proc_name_server_database_schema());
            }
            else
            {
                // GetText joins tokens without spaces, so "GETDATE()" gives "GETDATE" and text
                // with no parenthesis is kept whole.
                var text     = context.GetText();
                var parenIdx = text.IndexOf('(');

                var functionName = parenIdx != -1
                    ? text.Substring(0, parenIdx)
                    : text;

                construct = new FunctionConstruct
                {
                    FunctionName = functionName,
                };
            }

            construct.Context = context.GetFindingContext();

            _constructs.Add(construct);
        }

        /// <summary>
        /// Resolves all of the constructs that represent function calls.
        /// </summary>
        /// <returns>All of the function SQL constructs.</returns>
        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;
        #endregion

        /// <summary>
        /// Create a function construct from the given context.
        /// </summary>
        /// <param name="funcOrProcedureContext">The function or procedure context.</param>
        /// <returns>A function construct.</returns>
        private static FunctionConstruct CreateFunctionFromContext(
            TSqlParser.Func_proc_name_server_database_schemaContext funcOrProcedureContext)
        {
            // Callers pass a context that the parser has already matched, so a null here is a
            // broken precondition.
            if (funcOrProcedureContext == null)
            {
                throw new ArgumentNullException(nameof(funcOrProcedureContext));
            }

            // The procedure name can sit at any of three nesting levels, depending on how many
            // dot-separated parts were written; the first non-null one wins.
            var procedureContext = funcOrProcedureContext.procedure ??
                                   funcOrProcedureContext.func_proc_name_database_schema()
                                                         ?.procedure ??
                                   funcOrProcedureContext.func_proc_name_database_schema()
                                                         ?.func_proc_name_schema()
                                                         ?.procedure;

            // The schema is looked up at the same three levels as the procedure name.
            var schemaContext = funcOrProcedureContext.schema ??
                                funcOrProcedureContext.func_proc_name_database_schema()
                                                      ?.schema ??
                                funcOrProcedureContext.func_proc_name_database_schema()
                                                      ?.func_proc_name_schema()
                                                      ?.schema;

            var databaseContext = funcOrProcedureContext.database ??
                                  funcOrProcedureContext.func_proc_name_database_schema()
                                                        ?.database;

            // Only the four-part form carries a server, so no nested level is searched.
            var serverContext  = funcOrProcedureContext.server;
            // A part that was not written stays null instead of becoming an empty string.
            var functionName   = NormalizeIdContext(procedureContext);
            var schemaName     = NormalizeIdContext(schemaContext);
            var databaseName   = NormalizeIdContext(databaseContext);
            var serverName     = NormalizeIdContext(serverContext);

            return new FunctionConstruct
            {
                FunctionName = functionName,
                SchemaName   = schemaName,
                DatabaseName = databaseName,
                ServerName   = serverName,
            };
        }

        /// <summary>
        /// Normalize the symbol that represents an identifier.
        /// </summary>
        /// <param name="id">The identifier from the database.</param>
        /// <returns>The normalized version of the identifier.</returns>
        private static string NormalizeIdContext(TSqlParser.IdContext id)
        {
            // Missing name parts stay null, so callers can tell an omitted part from an empty one.
            if (id is null)
            {
                return null;
            }

            var text = id.GetText();

            // switch (true) with guarded cases checks each delimiter kind in order; only the first
            // match runs.
            switch (true)
            {
                case bool _ when id.DOUBLE_QUOTE_ID() != null:
                    // Strips the delimiters, so "\"dbo\"" becomes "dbo" and "[dbo]" becomes "dbo";
                    // escaped inner delimiters are kept as written.
                    return text.Substring(1, text.Length - 2);
                case bool _ when id.SQUARE_BRACKET_ID() != null:
                    return text.Substring(1, text.Length - 2);
                default:
                    return id.GetText();
            }
        }

        /// <summary>
        /// A linked list keeps constructs in the order they were entered during the walk.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs =
            new LinkedList<ISqlConstruct>();
    }
}
