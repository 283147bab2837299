/*
 * Builds trees of SQL expressions from a T-SQL parse tree by listening to an ANTLR tree walk. When
 * the walk enters a rule it pushes a matching node onto the current channel's stack. When it
 * leaves that rule it pops the node and hands it to AttachToParent. That method nests the node
 * under the container on top of the stack, or records it as a finished construct when the stack is
 * empty. Constants and data types are attached as leaves without being pushed. Subqueries and
 * SELECT list elements switch between channels, each holding a separate stack, so some expressions
 * nest into their enclosing query, some become separate constructs, and top-level select items are
 * dropped.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using Antlr4.Runtime.Tree;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime;
using Telrario.Antlr.Grammars.TSql;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;
#pragma warning disable RCS1175 // Unused `this` parameter.

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    /// <summary>
    /// Expression listener for the TSql dialect.
    /// </summary>
    public class ExpressionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Factories turn the operator, function, condition and CASE/WHEN texts found in the tree
        /// into expression nodes; they are set only by the constructor.
        /// </summary>
        private readonly IOperatorFactory _operatorFactory;
        private readonly IFunctionFactory _functionFactory;
        private readonly IConditionFactory _conditionFactory;
        private readonly IFlowControlFactory _controlFactory;
        /// <summary>
        /// Holds one expression stack per channel; the Context property reads its current stack on
        /// every access, so a channel switch redirects all later pushes and pops.
        /// </summary>
        private readonly ChannelContainers _channels = new ChannelContainers();
        /// <summary>
        /// Receives each expression tree that finishes with an empty stack on any channel except
        /// the black hole channel.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();
        /// <summary>
        /// Counts how many subquery rules the walk is inside; query specifications and select list
        /// elements only use channels when it is above zero.
        /// </summary>
        private int _subQueryDepth;

        /// <summary>
        /// Private Context stack.
        /// </summary>
        private Stack<SqlExpression> Context => _channels.Context;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionSqlListener" /> class.
        /// </summary>
        /// <param name="operatorFactory">Handles determining the SqlExpressionOperator Object.</param>
        /// <param name="functionFactory">
        /// Handles creating and populating the various DatabaseFunctionExpression objects.
        /// </param>
        public ExpressionSqlListener(IOperatorFactory operatorFactory, IFunctionFactory functionFactory, IConditionFactory conditionFactory, IFlowControlFactory controlFactory)
        {
            this._operatorFactory = operatorFactory;
            this._functionFactory = functionFactory;
            this._conditionFactory = conditionFactory;
            this._controlFactory = controlFactory;
        }

        #region ISqlListener members

        /// <summary>
        /// Gets constructs created by the listener.
        /// Analyze them with the <see cref="ISemanticAnalyzer" />.
        /// </summary>
        public IEnumerable<ISqlConstruct> ResolveConstructs()
        {
            // Returns the listener's own collection rather than a copy, and nothing here clears
            // it, so a second walk with the same listener adds to the same results.
            return this._constructs;
        }

        #endregion ISqlListener members

        #region TSqlParserBaseListener overrides

        #region OR

        /// <inheritdoc />
        public override void EnterSearch_condition(TSqlParser.Search_conditionContext context)
        {
            // OrCondition is used only when this level has at least one OR; otherwise a plain
            // container passes its single child upward. For example, "a = 1 AND b = 2" yields a
            // container wrapping an AndCondition.
            var temp = context.OR()?.Any() == true ? new OrCondition() : new ContainerSqlExpression();
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterSearch_condition(context);
        }

        /// <inheritdoc />
        public override void ExitSearch_condition(TSqlParser.Search_conditionContext context)
        {
            // Guards against an empty stack; the node is popped only after all of its children
            // have been attached to it.
            if (Context.Any())
            {
                var currExpresion = Context.Pop();
                AttachToParent(currExpresion);
            }
            base.ExitSearch_condition(context);
        }

        #endregion OR

        #region AND

        /// <inheritdoc />
        public override void EnterSearch_condition_and(TSqlParser.Search_condition_andContext context)
        {
            // AndCondition is used only when AND appears at this level; otherwise a pass-through
            // container keeps the nesting aligned with the grammar.
            var temp = context.AND()?.Any() == true ? new AndCondition() : new ContainerSqlExpression();
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterSearch_condition_and(context);
        }

        /// <inheritdoc />
        public override void ExitSearch_condition_and(TSqlParser.Search_condition_andContext context)
        {
            if (Context.Any())
            {
                var currExpresion = Context.Pop();
                AttachToParent(currExpresion);
            }
            base.ExitSearch_condition_and(context);
        }

        #endregion AND

        #region NOT

        /// <inheritdoc />
        public override void EnterSearch_condition_not(TSqlParser.Search_condition_notContext context)
        {
            // A NOT at this level becomes a NotCondition whose children are the negated condition;
            // without NOT, a container is pushed so the matching exit still has a node to pop.
            var temp = context.NOT() != null ? new NotCondition() : new ContainerSqlExpression();
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterSearch_condition_not(context);
        }

        /// <inheritdoc />
        public override void ExitSearch_condition_not(TSqlParser.Search_condition_notContext context)
        {
            if (Context.Any())
            {
                var currExpresion = Context.Pop();
                AttachToParent(currExpresion);
            }
            base.ExitSearch_condition_not(context);
        }

        #endregion NOT

        #region PREDICATE

        /// <inheritdoc />
        public override void EnterPredicate(TSqlParser.PredicateContext context)
        {
            SqlExpression temp = null;
            // A nested search condition means a parenthesised condition; the container lets its
            // OR/AND nodes attach here.
            if (context.search_condition() != null)
            {
                temp = new ContainerSqlExpression();
            }
            else
            {
                var comparisonOperator = context.comparison_operator()?.GetText();
                // Only the first keyword found in this order is used, and only when there is no
                // comparison operator.
                var conditionType = context.EXISTS()?.GetText() ?? context.BETWEEN()?.GetText() ?? context.IN()?.GetText() ?? context.LIKE()?.GetText() ?? context.IS()?.GetText();

                if (comparisonOperator != null)
                {
                    var op = _operatorFactory.Create(comparisonOperator);
                    // A quantifier such as ALL in "x > ALL (subquery)" is stored as the operator's
                    // right modifier; it is skipped when the factory returns no operator.
                    var quantifier = context.ALL()?.GetText() ?? context.SOME()?.GetText() ?? context.ANY()?.GetText();
                    if(op != null && quantifier != null)
                    {
                        op.RightModifier = context.ALL()?.GetText() ?? context.SOME()?.GetText() ?? context.ANY()?.GetText();
                    }

                    temp = op;
                }
                else if (conditionType != null)
                {
                    temp = _conditionFactory.Create(conditionType);
                }
            }
            // When the factory does not recognise the text, or the predicate matches neither
            // branch, an UnknownSqlExpression is pushed so the matching exit still pops one node.
            if (temp == null)
            {
                temp = new UnknownSqlExpression();
            }
            // Both "x NOT IN (...)" and "x IS NOT NULL" wrap the node in a NotCondition. The
            // wrapper is what gets pushed and receives the context, so the predicate's operands
            // attach to the wrapper.
            if (context.NOT() != null || context.null_notnull()?.NOT() != null)
            {
                temp = new NotCondition(temp);
            }
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterPredicate(context);
        }

        /// <inheritdoc />
        public override void ExitPredicate(TSqlParser.PredicateContext context)
        {
            if (Context.Any())
            {
                var currExpresion = Context.Pop();
                AttachToParent(currExpresion);
            }

            base.ExitPredicate(context);
        }

        #endregion PREDICATE

        #region EXPRESSION_LIST

        /// <inheritdoc />
        public override void EnterExpression_list(TSqlParser.Expression_listContext context)
        {
            // Groups a list such as the items of IN (1, 2, 3) under one container, so the list
            // reaches its predicate as a single child.
            SqlExpression temp = new ContainerSqlExpression();
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterExpression_list(context);
        }

        /// <inheritdoc />
        public override void ExitExpression_list(TSqlParser.Expression_listContext context)
        {
            if (Context.Any())
            {
                var curExpression = Context.Pop();
                AttachToParent(curExpression);
            }
            base.ExitExpression_list(context);
        }

        #endregion EXPRESSION_LIST

        #region SELECT LIST

        /// <inheritdoc />
        public override void EnterSubquery(TSqlParser.SubqueryContext context)
        {
            // The depth is raised before the subquery's query specification is entered, which is
            // what makes that specification open a new channel.
            _subQueryDepth++;
            base.EnterSubquery(context);
        }

        /// <inheritdoc />
        public override void ExitSubquery(TSqlParser.SubqueryContext context)
        {
            _subQueryDepth--;
            base.ExitSubquery(context);
        }

        /// <inheritdoc />
        public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // Inside a subquery, a SubQuerySqlExpression is pushed onto the current stack first,
            // then a fresh empty channel one higher is opened. For "x IN (SELECT b FROM u WHERE y
            // = 1)" the node sits on channel 0 above the IN condition, and "y = 1" is built on
            // channel 1.
            if (_subQueryDepth > 0)
            {
                var temp = new SubQuerySqlExpression();
                temp.Context = context.GetFindingContext();
                Context.Push(temp);
                // Because the new channel starts empty, expressions such as the subquery's WHERE
                // condition empty its stack and are recorded as separate constructs instead of
                // nesting into the outer query.
                _channels.SwitchToCleanChannel(_channels.CurrentChannel + 1);
            }

            base.EnterQuery_specification(context);
        }

        /// <inheritdoc />
        public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
        {
            if (_subQueryDepth > 0)
            {
                // Returns to the channel whose top is the SubQuerySqlExpression, so popping it
                // here attaches it to the enclosing node, such as the IN predicate.
                _channels.SwitchToChannel(_channels.CurrentChannel - 1);

                if (Context.Any())
                {
                    var currExpression = Context.Pop();
                    AttachToParent(currExpression);
                }
            }

            base.ExitQuery_specification(context);
        }

        /// <inheritdoc />
        public override void EnterSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            // Inside a subquery, a select item is built on the channel one lower, where the
            // SubQuerySqlExpression is on top, so the selected expressions become its children.
            if (_subQueryDepth > 0)
            {
                _channels.SwitchToChannel(_channels.CurrentChannel - 1);
            }
            else if (_subQueryDepth == 0)
            {
                // A top-level select item goes to a freshly emptied black hole channel; anything
                // that would finish there is discarded by AttachToParent instead of becoming a
                // construct.
                _channels.SwitchToCleanChannel(ChannelContainers.BlackHoleChannel);
            }

            base.EnterSelect_list_elem(context);
        }

        /// <inheritdoc />
        public override void ExitSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            // Going back up one channel after the select item restores the subquery's channel
            // number but empties its stack.
            if (_subQueryDepth > 0)
            {
                _channels.SwitchToCleanChannel(_channels.CurrentChannel + 1);
            }
            else if (_subQueryDepth == 0)
            {
                // Switches back to the default channel without clearing it, so WHERE conditions
                // and other top-level expressions continue on the main stack.
                _channels.SwitchToChannel(ChannelContainers.DefaultChannel);
            }

            base.ExitSelect_list_elem(context);
        }

        #endregion SELECT LIST

        #region EXPRESSION

        /// <inheritdoc />
        public override void EnterExpression(TSqlParser.ExpressionContext context)
        {
            SqlExpression temp = null;
            // These alternatives have their own rules (bracket, function call, primitive, CASE)
            // that push or attach the real node, so a container here only passes it upward.
            if (context.bracket_expression() != null || context.function_call() != null || context.primitive_expression() != null || context.case_expression() != null)
            {
                temp = new ContainerSqlExpression();
            }
            else
            {
                // The operator text is taken from, in order, a unary bit-not, another unary
                // operator, a binary operator, a comparison or an assignment; the first one
                // present wins.
                var expressionType = context.unary_operator_expression()?.BIT_NOT()?.GetText() ?? context.unary_operator_expression()?.op?.Text ?? context.op?.Text ?? context.comparison_operator()?.GetText() ?? context.assignment_operator()?.GetText();

                if (expressionType != null)
                {
                    temp = _operatorFactory.Create(expressionType);
                }
            }
            // An unknown operator, or an expression form matching none of the checks, still pushes
            // a node so that ExitExpression pops a matching one.
            if (temp == null)
            {
                temp = new UnknownSqlExpression();
            }
            temp.Context = context.GetFindingContext();
            Context.Push(temp);
            base.EnterExpression(context);
        }

        /// <inheritdoc />
        public override void ExitExpression(TSqlParser.ExpressionContext context)
        {
            if (Context.Any())
            {
                var lastExpression = Context.Pop();
                AttachToParent(lastExpression);
            }
            base.ExitExpression(context);
        }

        #endregion EXPRESSION

        #region FLOWCONTROL

        /// <inheritdoc />
        public override void EnterCase_expression(TSqlParser.Case_expressionContext context)
        {
            // Creates the CASE node from the keyword's text as written; its WHEN sections and
            // operands attach to it as children.
            var caseExpression = _controlFactory.Create(context.CASE().GetText());
            caseExpression.Context = context.GetFindingContext();
            Context.Push(caseExpression);
            base.EnterCase_expression(context);
        }

        /// <inheritdoc />
        public override void ExitCase_expression(TSqlParser.Case_expressionContext context)
        {
            if (Context.Any())
            {
                var lastExp = Context.Pop();
                AttachToParent(lastExp);
            }
            base.ExitCase_expression(context);
        }

        /// <inheritdoc />
        public override void EnterSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            // Each WHEN ... THEN section of a searched CASE gets its own node under the CASE node,
            // holding its condition and result.
            var caseExpression = _controlFactory.Create(context.WHEN().GetText());
            caseExpression.Context = context.GetFindingContext();
            Context.Push(caseExpression);
            base.EnterSwitch_search_condition_section(context);
        }

        /// <inheritdoc />
        public override void ExitSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            if (Context.Any())
            {
                var lastExp = Context.Pop();
                AttachToParent(lastExp);
            }
            base.ExitSwitch_search_condition_section(context);
        }

        /// <inheritdoc />
        public override void EnterSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            // Each WHEN ... THEN section of a simple CASE gets its own node, pushed onto the stack
            // like a searched section.
            var caseExpression = _controlFactory.Create(context.WHEN().GetText());
            caseExpression.Context = context.GetFindingContext();
            Context.Push(caseExpression);
            base.EnterSwitch_section(context);
        }

        /// <inheritdoc />
        public override void ExitSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            if (Context.Any())
            {
                var lastExp = Context.Pop();
                AttachToParent(lastExp);
            }
            base.ExitSwitch_section(context);
        }

        #endregion

        #region FUNCTIONS

        /// <inheritdoc />
        public override void EnterEveryRule(ParserRuleContext context)
        {
            // Function calls are caught here for every rule whose context is a
            // Function_callContext, which includes context types derived from it such as
            // DATENAMEContext. ANTLR calls this before the rule-specific enter method, so the
            // function node is pushed before its arguments are walked.
            if (context is TSqlParser.Function_callContext fc)
            {
                EnterFunction_call(fc);
            }

            base.EnterEveryRule(context);
        }

        /// <inheritdoc />
        public override void ExitEveryRule(ParserRuleContext context)
        {
            // ANTLR calls this after the rule-specific exit method, so the function node is popped
            // once all of its arguments have been attached.
            if (context is TSqlParser.Function_callContext fc)
            {
                ExitFunction_call(fc);
            }
            base.EnterEveryRule(context);
        }

        private void EnterFunction_call(TSqlParser.Function_callContext context)
        {
            var functionText = context.GetText();
            // The parse tree text has no whitespace, so "DATEADD(day,1,@d)" gives "DATEADD"; text
            // with no "(" after its first character is used whole as the name.
            var openParenIndex = functionText.IndexOf('(');
            var functionName = openParenIndex > 0 ? functionText.Substring(0, openParenIndex) : functionText;

            var expression = _functionFactory.Create(functionName);
            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            // The date part argument of these four functions is parsed as a bare ID token, not an
            // expression, so no expression rule visits it. Adding it here on entry also places it
            // before the argument expressions that the walk attaches next.
            switch (expression.FunctionName)
            {
                case "DATENAME":
                    if (context is TSqlParser.DATENAMEContext datename)
                    {
                        expression.AddExpression(datename.ID().Symbol.GetIdentifierConstantSqlExpression());
                    }

                    break;
                    
                case "DATEPART":
                    if (context is TSqlParser.DATEPARTContext datepart)
                    {
                        expression.AddExpression(datepart.ID().Symbol.GetIdentifierConstantSqlExpression());
                    }

                    break;
                
                case "DATEADD":
                    if (context is TSqlParser.DATEADDContext dateadd)
                    {
                        expression.AddExpression(dateadd.ID().Symbol.GetIdentifierConstantSqlExpression());
                    }
                    break;
                
                case "DATEDIFF":
                    if (context is TSqlParser.DATEDIFFContext datediff)
                    {
                        expression.AddExpression(datediff.ID().Symbol.GetIdentifierConstantSqlExpression());
                    }
                    break;
            }
        }

        private void ExitFunction_call(TSqlParser.Function_callContext context)
        {
            if (Context.Any())
            {
                var currExpression = Context.Pop();
                AttachToParent(currExpression);
            }
        }
        #endregion

        #region PRIMITIVE EXPRESSION
        /// <inheritdoc />
        public override void EnterPrimitive_expression(TSqlParser.Primitive_expressionContext context)
        {
            SqlExpression expr = null;
            // Constants are recognised by token type. A constant whose text fails to parse leaves
            // expr null and becomes an UnknownSqlExpression.
            if (context.constant() != null)
            {
                var ctx = context.constant();
                //Check all types of constants
                if (ctx.STRING() != null)
                {
                    // Only quoted strings parse; the quotes are stripped but doubled inner quotes
                    // are kept, so 'it''s' gives it''s.
                    if (TryParseString(ctx.GetText(), out var val))
                    {
                        expr = new StringConstantSqlExpression() { Value = val };
                    }
                }
                else if (ctx.BINARY() != null)
                {
                    expr = new BinaryConstantSqlExpression() { Value = ctx.GetText() };
                }
                else if (ctx.DECIMAL() != null)
                {
                    // A value outside the Int64 range fails to parse and falls back to an unknown
                    // node.
                    if (Int64.TryParse(ctx.DECIMAL().GetText(), out var temp))
                    {
                        // The sign is a separate token, so "-5" is parsed as 5 and multiplied by
                        // -1.
                        var sign = ctx.sign()?.GetText() == "-" ? -1 : 1;
                        expr = new IntegerConstantSqlExpression() { Value = temp * sign };
                    }
                }
                else if (ctx.REAL() != null || ctx.FLOAT() != null)
                {
                    var num = ctx.REAL()?.GetText() ?? ctx.FLOAT()?.GetText();
                    // NumberStyles.Float with the invariant culture accepts exponents and a dot
                    // separator, so "1.5E3" gives 1500 regardless of the machine's locale.
                    if (Decimal.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var temp))
                    {
                        var sign = ctx.sign()?.GetText() == "-" ? -1 : 1;
                        expr = new FloatingConstantSqlExpression() { Value = temp * sign };
                    }
                }
            }
            else if(context.NULL() != null)
            {
                expr = new NullConstantSqlExpression();
            }
            else if(context.DEFAULT() != null)
            {
                expr = new DefaultConstantSqlExpression();
            }
            else if(context.LOCAL_ID() != null)
            {
                // Keeps the variable name exactly as written, including its leading @, for example
                // "@id".
                expr = new VariableReferenceConstantSqlExpression() { ReferenceName = context.LOCAL_ID().GetText() };
            }

            if (expr == null)
            {
                expr = new UnknownSqlExpression();
            }
            expr.Context = context.GetFindingContext();

            // Primitives are leaves: they attach straight to the node on top of the stack and are
            // never pushed, so no exit handler is needed.
            AttachToParent(expr);
            base.EnterPrimitive_expression(context);
        }


        /// <inheritdoc />
        public override void EnterData_type(TSqlParser.Data_typeContext context)
        {
            SqlExpression expr = null;
            // The type name comes from an identifier or one of the listed numeric keywords, in
            // that order; other type forms give an unknown node.
            var typeName = context.id()?.GetText() ?? context.DOUBLE()?.GetText() ?? context.INT()?.GetText() ?? context.TINYINT()?.GetText() ?? context.SMALLINT()?.GetText() ?? context.BIGINT()?.GetText();

            if (typeName != null) {
                // MAX wins over a number, and only the first DECIMAL token is kept, so
                // "varchar(50)" gives length "50" and "decimal(10,2)" gives "10". With neither
                // present, Length is null.
                var length = context.MAX()?.GetText() ?? context.DECIMAL().FirstOrDefault()?.GetText();
                expr = new DataTypeConstantSqlExpression() { Name = typeName, Length = length};
            }

            if(expr == null)
            {
                expr = new UnknownSqlExpression();
            }

            expr.Context = context.GetFindingContext();
            AttachToParent(expr);
            base.EnterData_type(context);
        }
        #endregion

        #endregion TSqlParserBaseListener overrides

        #region Utilities
        /// <summary>
        /// Attaches the specified expression to the current parent expression.
        /// </summary>
        /// <param name="expression">The expression.</param>
        private void AttachToParent(SqlExpression expression)
        {
            // A node with a parent on the stack is nested into it; the stack top is never changed
            // here.
            if (Context.Any())
            {
                // A top that is not a ContainerSqlExpression takes no children, so the expression
                // is dropped without being recorded anywhere.
                var parent = Context.Peek() as ContainerSqlExpression;
                parent?.AddExpression(expression);
            }
            else if(_channels.CurrentChannel != ChannelContainers.BlackHoleChannel)
            {

                // An empty stack means a complete tree; it is recorded unless the current channel
                // is the black hole used for top-level select items.
                _constructs.Add(new ExpressionConstruct() { Context = expression.Context, Expression = expression });
            }
        }

        /// <summary>
        /// Strips the N' or ' prefix and the final character. For example, "N'abc'" (length 6)
        /// gives Substring(2, 3), "abc". Text starting with neither prefix, and null or empty text,
        /// return false with result "".
        /// </summary>
        private static bool TryParseString(string value, out string result)
        {
            result = "";
            if(string.IsNullOrEmpty(value))
            {
                return false;
            }
            
            if (value.StartsWith(@"N'"))
            {
                // Length minus three removes the two prefix characters and the closing quote.
                result = value.Substring(@"N'".Length, value.Length - @"N''".Length);
            }
            else if (value.StartsWith(@"'"))
            {
                // Length minus two removes the opening and closing quotes.
                result = value.Substring(@"'".Length, value.Length - @"''".Length);
            }
            else
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Channels
        private class Channel
        {
            /// <summary>
            /// Each channel owns its own stack, so switching channels never mixes partial trees.
            /// </summary>
            public Stack<SqlExpression> Context { get; set; } = new Stack<SqlExpression>();
        }

        /// <summary>
        /// Maps channel numbers to stacks and exposes the current one. The constructor starts on an
        /// empty default channel, so Context is never null.
        /// </summary>
        private class ChannelContainers
        {
            public const int DefaultChannel = 0;
            /// <summary>
            /// Equal to int.MinValue, so it cannot collide with the default channel or the channels
            /// counted up from it for nested subqueries.
            /// </summary>
            public const int BlackHoleChannel = -2147483648;
            /// <summary>
            /// Refers to the current channel's stack itself, so pushes made through it stay in that
            /// channel when the channel is left and later resumed.
            /// </summary>
            public Stack<SqlExpression> Context { get; private set; }
            public int CurrentChannel { get; private set; }
            private readonly IDictionary<int, Channel> _channels = new Dictionary<int, Channel>();
            public ChannelContainers()
            {
                SwitchToCleanChannel(ChannelContainers.DefaultChannel);
            }
            /// <summary>
            /// Creates the channel on first use, but otherwise resumes its existing stack with any
            /// pending nodes.
            /// </summary>
            public void SwitchToChannel(int channel)
            {
                if (!_channels.ContainsKey(channel))
                {
                    _channels.Add(channel, new Channel());
                }

                Context = _channels[channel].Context;
                CurrentChannel = channel;
            }

            /// <summary>
            /// Always starts the channel with a new empty stack, discarding any nodes left in it
            /// from earlier use.
            /// </summary>
            public void SwitchToCleanChannel(int channel)
            {
                if (!_channels.ContainsKey(channel))
                {
                    _channels.Add(channel, new Channel());
                }
                else
                {
                    _channels[channel] = new Channel();
                }

                Context = _channels[channel].Context;
                CurrentChannel = channel;
            }

        }
        #endregion Channels
    }
}
