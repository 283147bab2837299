/*
 * Walks a T-SQL parse tree as an ANTLR listener and builds trees of SqlExpression nodes from
 * search conditions, predicates, expressions, function calls, CASE branches and literals. Each
 * completed root tree is collected as an ExpressionConstruct. Enter handlers push a node on the
 * active stack, and the matching Exit handlers pop it and pass it to AttachToParent, which nests
 * it under the container below or records it as a root when the stack is empty. Leaves such as
 * literals and data types are attached at once without a push. Channels give each subquery its own
 * stack and send top-level SELECT list items to a channel whose roots are dropped, so every push
 * and its pop must happen on the same channel. Callers read the result through ResolveConstructs
 * after the walk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    /// <summary>
    /// Implements ISemanticSqlListener on top of the generated base listener, so the ANTLR walker
    /// drives it and ResolveConstructs hands out what the walk collected.
    /// </summary>
    public class ExpressionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        #region Channel Declarations

        /// <summary>
        /// A class that bundles a <see cref="Stack{SqlExpression}"/> to indicate the separation of isolated SQL syntax trees
        /// </summary>
        private class Channel
        {
            /// <summary>
            /// Gets or sets the AST representation of the current state of the created <see cref="SqlExpression"/>
            /// </summary>
            public Stack<SqlExpression> Context { get; set; } = new Stack<SqlExpression>();
        }

        /// <summary>
        /// Defines a class that uses a Dictionary to access a <see cref="Channel"/> instance by its integer ID
        /// </summary>
        private class ChannelContainers
        {
            /// <summary>
            /// Channel used from construction onward, and the one returned to when a top-level
            /// SELECT list item ends.
            /// </summary>
            public const int DefaultChannel = 0;
            /// <summary>
            /// AttachToParent does not record roots completed while this channel is active, so
            /// expressions in top-level SELECT list items produce no constructs.
            /// </summary>
            public const int BlackHoleChannel = int.MinValue;

            /// <summary>
            /// Gets the AST representation of the current state of the created <see cref="SqlExpression"/>
            /// </summary>
            public Stack<SqlExpression> Context { get; private set; }

            /// <summary>
            /// Gets the current channel of the <see cref="ChannelContainers"/> instance
            /// </summary>
            public int CurrentChannel { get; private set; }

            /// <summary>
            /// Holds one Channel per ID. A channel is created on first use and kept until
            /// SwitchToCleanChannel replaces it.
            /// </summary>
            private readonly IDictionary<int, Channel> _channels = new Dictionary<int, Channel>();

            /// <summary>
            /// Initializes a new instance of the <see cref="ChannelContainers"/> class
            /// </summary>
            public ChannelContainers()
            {
                // Starting on a clean default channel sets Context before any handler pushes or
                // pops.
                this.SwitchToCleanChannel(DefaultChannel);
            }

            /// <summary>
            /// Switches to the specified channel, creating a new <see cref="Channel"/> when necessary
            /// </summary>
            /// <param name="channel">The <see cref="Channel"/> to switch to</param>
            public void SwitchToChannel(int channel)
            {
                // A known channel keeps its existing stack, so nodes left on it before a switch
                // are still there after switching back.
                if (!_channels.ContainsKey(channel))
                {
                    _channels.Add(channel, new Channel());
                }
                this.Context = _channels[channel].Context;
                this.CurrentChannel = channel;
            }

            /// <summary>
            /// Switches to the specified channel, creating a new <see cref="Channel"/> when necessary or replacing it with a clean <see cref="Channel"/> when needed
            /// </summary>
            /// <param name="channel">The <see cref="Channel"/> to switch to</param>
            public void SwitchToCleanChannel(int channel)
            {
                if (!_channels.ContainsKey(channel))
                {
                    _channels.Add(channel, new Channel());
                }
                else
                {
                    // Replacing the Channel discards whatever its old stack held; for example, a
                    // second subquery that reaches channel 1 starts from an empty stack, not the
                    // one the earlier subquery left.
                    _channels[channel] = new Channel(); // cleanup when re-used
                }
                this.Context = _channels[channel].Context;
                this.CurrentChannel = channel;
            }
        }

        #endregion

        #region Class Variables

        /// <summary>
        /// Keeps track of the separated <see cref="SqlExpression"/> structures
        /// </summary>
        private readonly ChannelContainers _channels = new ChannelContainers();

        /// <summary>
        /// Contains the current state of all <see cref="ISqlConstruct"/> instances detected in the analyzed <see cref="SqlExpression"/> structure
        /// </summary>
        private readonly ICollection<ISqlConstruct> _constructs = new LinkedList<ISqlConstruct>();

        /// <summary>
        /// Gets the current state of the <see cref="SqlExpression"/>
        /// </summary>
        private Stack<SqlExpression> Context => _channels.Context;

        /// <summary>
        /// Gets the <see cref="IOperatorFactory"/> implementation used to create <see cref="OperatorSqlExpression"/> instances
        /// </summary>
        private readonly IOperatorFactory _operatorFactory;

        /// <summary>
        /// Gets the <see cref="IFunctionFactory"/> implementation used to create <see cref="FunctionSqlExpression"/> instances
        /// </summary>
        private readonly IFunctionFactory _functionFactory;

        /// <summary>
        /// Gets the <see cref="IConditionFactory"/> implementation used to create <see cref="OperatorSqlExpression"/> instances that represent conditions
        /// </summary>
        private readonly IConditionFactory _conditionFactory;

        /// <summary>
        /// Gets the <see cref="IFlowControlFactory"/> implementation used to create <see cref="ControlFlowExpression"/> instances
        /// </summary>
        private readonly IFlowControlFactory _controlFactory;

        /// <summary>
        /// Keeps track of the <see cref="SqlExpression"/> subquery depth
        /// </summary>
        private int _subQueryDepth;

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ExpressionSqlListener"/> class
        /// </summary>
        /// <param name="operatorFactory">The <see cref="IOperatorFactory"/> implementation used to create <see cref="OperatorSqlExpression"/> instances</param>
        /// <param name="functionFactory">The <see cref="IFunctionFactory"/> implementation used to create <see cref="FunctionSqlExpression"/> instances</param>
        /// <param name="conditionFactory">The <see cref="IConditionFactory"/> implementation used to create <see cref="OperatorSqlExpression"/> instances that represent conditions</param>
        /// <param name="controlFactory">The <see cref="IFlowControlFactory"/> implementation used to create <see cref="ControlFlowExpression"/> instances</param>
        public ExpressionSqlListener(IOperatorFactory operatorFactory, IFunctionFactory functionFactory, IConditionFactory conditionFactory, IFlowControlFactory controlFactory)
        {
            // The factories turn operator, function, condition and control-flow keyword text into
            // nodes; the handlers below treat a null result from the operator or condition factory
            // as unknown.
            _operatorFactory = operatorFactory;
            _functionFactory = functionFactory;
            _conditionFactory = conditionFactory;
            _controlFactory = controlFactory;
        }

        /// <inheritdoc />
        public IEnumerable<ISqlConstruct> ResolveConstructs() => _constructs;

        #endregion

        #region Search Condition - IF (1 = 1) OR (1 = 1)

        /// <inheritdoc />
        public override void EnterSearch_condition(TSqlParser.Search_conditionContext context)
        {
            SqlExpression expression;

            // NOT is tested as a list because the rule can hold several NOT tokens. The checks run
            // in the order NOT, AND, OR, so a condition with both NOT and AND becomes a
            // NotCondition, and one with none of them becomes a plain grouping container.
            if (context.NOT().Any())
            {
                expression = new NotCondition();
            }
            else if (context.AND() != null)
            {
                expression = new AndCondition();
            }
            else if (context.OR() != null)
            {
                expression = new OrCondition();
            }
            else
            {
                expression = new ContainerSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            // The node stays on the stack while its child predicates and conditions are walked, so
            // they attach under it.
            Context.Push(expression);

            base.EnterSearch_condition(context);
        }

        /// <inheritdoc />
        public override void ExitSearch_condition(TSqlParser.Search_conditionContext context)
        {
            // An empty stack means there is nothing to pop for this rule, so the exit step is
            // skipped instead of throwing.
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitSearch_condition(context);
        }

        #endregion

        #region Predicate - 1 = 1

        /// <inheritdoc />
        public override void EnterPredicate(TSqlParser.PredicateContext context)
        {
            // Returns the first keyword present, in the order EXISTS, BETWEEN, IN, LIKE, IS, or
            // null when none is; this text selects the node from the condition factory.
            string GetMatchPart()
            {
                return context.EXISTS()?.GetText()
                       ?? context.BETWEEN()?.GetText()
                       ?? context.IN()?.GetText()
                       ?? context.LIKE()?.GetText()
                       ?? context.IS()?.GetText();
            }

            SqlExpression expression = null;
            var operatorText = context.comparison_operator()?.GetText();
            var conditionText = GetMatchPart();

            // A comparison operator takes priority over the keywords; for example, "x = 1" goes to
            // the operator factory with "=", while "x LIKE 'a%'" goes to the condition factory
            // with "LIKE".
            if (operatorText != null)
            {
                var operatorExpression = _operatorFactory.Create(operatorText);
                var rightModifier = context.ALL()?.GetText() ?? context.SOME()?.GetText() ?? context.ANY()?.GetText();
                // A quantifier such as ALL in "x > ALL (SELECT ...)" is stored on the operator
                // node; when the factory returned null, the quantifier is ignored.
                if (operatorExpression != null && rightModifier != null)
                {
                    operatorExpression.RightModifier = context.ALL()?.GetText() ?? context.SOME()?.GetText() ?? context.ANY()?.GetText();
                }

                expression = operatorExpression;
            }
            else if (conditionText != null)
            {
                expression = _conditionFactory.Create(conditionText);
            }

            // A predicate with neither an operator nor a keyword, or one whose factory returned
            // null, still gets an UnknownSqlExpression so that ExitPredicate has a node to pop.
            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            // Negation wraps the chosen node: "x NOT IN (1, 2)" becomes a NotCondition around the
            // IN condition, and "x IS NOT NULL" is caught through the NOT inside null_notnull.
            if (context.NOT().Any() || context.null_notnull()?.NOT() != null)
            {
                expression = new NotCondition(expression);
            }

            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            base.EnterPredicate(context);
        }

        /// <inheritdoc />
        public override void ExitPredicate(TSqlParser.PredicateContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitPredicate(context);
        }

        #endregion

        #region Expression List - IN (1, 2)

        /// <inheritdoc />
        public override void EnterExpression_list(TSqlParser.Expression_listContext context)
        {
            // Groups every item of the list, for example both 1 and 2 in IN (1, 2), under one
            // container that ExitExpression_list attaches to the enclosing node.
            var expression = new ContainerSqlExpression();

            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            base.EnterExpression_list(context);
        }

        /// <inheritdoc />
        public override void ExitExpression_list(TSqlParser.Expression_listContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitExpression_list(context);
        }

        #endregion

        #region Subquery - IN (SELECT * FROM Table WHERE 1 = 1)

        /// <inheritdoc />
        public override void EnterSubquery(TSqlParser.SubqueryContext context)
        {
            // Counts nesting so query specifications can tell a subquery from the top-level
            // SELECT; a SELECT inside IN (SELECT ...) sees depth 1.
            _subQueryDepth += 1;
            base.EnterSubquery(context);
        }

        /// <inheritdoc />
        public override void ExitSubquery(TSqlParser.SubqueryContext context)
        {
            _subQueryDepth -= 1;
            base.ExitSubquery(context);
        }

        /// <inheritdoc />
        public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // Only subqueries get their own channel; the top-level query specification leaves the
            // active channel as it is.
            if (_subQueryDepth > 0)
            {
                var subquery = new SubQuerySqlExpression();
                subquery.Context = context.GetFindingContext();
                // The subquery node is pushed on the outer stack before the switch, so it waits
                // there while the subquery body runs on the new stack.
                Context.Push(subquery);

                // Each nesting level takes the next channel ID with an empty stack, such as 0 to 1
                // and then 1 to 2 for a nested subquery. Roots completed there, such as the
                // subquery's WHERE condition, find that stack empty and are recorded as constructs
                // of their own.
                _channels.SwitchToCleanChannel(_channels.CurrentChannel + 1);
            }

            base.EnterQuery_specification(context);
        }

        /// <inheritdoc />
        public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
        {
            if (_subQueryDepth > 0)
            {
                // The channel must switch back before the pop because the subquery node lives on
                // the outer stack; popping first would take from the subquery's own stack.
                _channels.SwitchToChannel(_channels.CurrentChannel - 1);
                if (Context.Any())
                {
                    var expression = Context.Pop();
                    AttachToParent(expression);
                }
            }

            base.ExitQuery_specification(context);
        }

        /// <inheritdoc />
        public override void EnterSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            if (_subQueryDepth > 0)
            {
                // Inside a subquery, select items are walked on the outer channel, so their
                // expressions are offered through AttachToParent to the SubQuerySqlExpression on
                // top of that stack.
                _channels.SwitchToChannel(_channels.CurrentChannel - 1);
            }
            else if (_subQueryDepth == 0)
            {
                // At the top level, select items go to a freshly emptied black-hole channel, so
                // anything they complete as a root is discarded.
                _channels.SwitchToCleanChannel(ChannelContainers.BlackHoleChannel);
            }

            base.EnterSelect_list_elem(context);
        }

        /// <inheritdoc />
        public override void ExitSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            if (_subQueryDepth > 0)
            {
                // Goes back up to the subquery's channel number with a fresh stack, so anything
                // left on that channel before the select item is dropped.
                _channels.SwitchToCleanChannel(_channels.CurrentChannel + 1);
            }
            else if (_subQueryDepth == 0)
            {
                // Returns to the default channel, which keeps its stack, so clauses after the
                // select list continue on the stack they had before.
                _channels.SwitchToChannel(ChannelContainers.DefaultChannel);
            }

            base.ExitSelect_list_elem(context);
        }

        #endregion

        #region Expressions - (1 + 3)

        /// <inheritdoc />
        public override void EnterExpression(TSqlParser.ExpressionContext context)
        {
            SqlExpression expression = null;

            if (context.bracket_expression() != null
                || context.function_call() != null
                || context.primitive_expression() != null
                || context.case_expression() != null)
            {
                //
                // function calls, primitives and case-expressions are resolved in their own rules and attached to this container
                //
                expression = new ContainerSqlExpression();
            }
            else
            {
                //
                // any other case is handled by an operation expression
                //
                var text
                    = context.unary_operator_expression()?.BIT_NOT()?.GetText()
                      ?? context.unary_operator_expression()?.op?.Text
                      ?? context.op?.Text; // any other case - where no specific unary operator is present

                // For example, "1 + 3" gives "+" and "~x" gives the BIT_NOT text; a form with no
                // operator leaves text null and the node becomes unknown.
                if (text != null)
                {
                    expression = _operatorFactory.Create(text);
                }
            }

            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            // The node is pushed even when unknown, so the pop in ExitExpression stays paired and
            // the operands walked next attach under this node.
            Context.Push(expression);

            base.EnterExpression(context);
        }

        /// <inheritdoc />
        public override void ExitExpression(TSqlParser.ExpressionContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitExpression(context);
        }

        #endregion

        #region Case-Expressions - IIF(..), CASE ... WHEN ... END

        /// <inheritdoc />
        public override void EnterCase_expression(TSqlParser.Case_expressionContext context)
        {
            // The CASE token text selects a control-flow node, which stays on the stack while its
            // WHEN sections are walked so they are offered to it through AttachToParent.
            var expression = _controlFactory.Create(context.CASE().GetText());
            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            base.EnterCase_expression(context);
        }

        /// <inheritdoc />
        public override void ExitCase_expression(TSqlParser.Case_expressionContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitCase_expression(context);
        }

        /// <inheritdoc />
        public override void EnterSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            // Each WHEN branch gets its own node from the WHEN token text, and the branch's
            // condition and result attach beneath it until the exit pops it.
            var expression = _controlFactory.Create(context.WHEN().GetText());
            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            base.EnterSwitch_search_condition_section(context);
        }

        /// <inheritdoc />
        public override void ExitSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitSwitch_search_condition_section(context);
        }

        /// <inheritdoc />
        public override void EnterSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            // This other kind of WHEN section has its own grammar rule and is handled the same
            // way, paired with the pop in ExitSwitch_section.
            var expression = _controlFactory.Create(context.WHEN().GetText());
            expression.Context = context.GetFindingContext();
            Context.Push(expression);

            base.EnterSwitch_section(context);
        }

        /// <inheritdoc />
        public override void ExitSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }

            base.ExitSwitch_section(context);
        }

        #endregion

        #region Primitives - 1 or 'abc' or NULL

        /// <inheritdoc />
        public override void EnterEveryRule(ParserRuleContext context)
        {
            // Matching with "is" also catches subclasses, such as the DATENAMEContext form of
            // Built_in_functionsContext, so one hook covers every labelled form. The walker calls
            // EnterEveryRule before the rule's own Enter method, so the function node is pushed
            // before its arguments are walked.
            if (context is TSqlParser.Function_callContext functionCall)
            {
                EnterFunction_call(functionCall);
            }

            if (context is TSqlParser.Built_in_functionsContext builtInCall)
            {
                EnterBuilt_in_functions(builtInCall);
            }

            base.EnterEveryRule(context);
        }

        /// <inheritdoc />
        public override void ExitEveryRule(ParserRuleContext context)
        {
            // Only function calls need an exit step; built-in function handling pushes nothing, so
            // it has nothing to pop.
            if (context is TSqlParser.Function_callContext functionCall)
            {
                ExitFunction_call(functionCall);
            }

            base.EnterEveryRule(context);
        }

        private void EnterFunction_call(TSqlParser.Function_callContext context)
        {
            var name = context.GetText();

            // if the string contains '(', only the part before it names the function (e.g., CONVERT/CAST)
            var bracketIdx = name.IndexOf('(');
            // The text includes the arguments: "CONVERT(int,@x)" has '(' at index 7 and yields
            // "CONVERT". Without '(' the whole text is used, and a '(' at index 0 also keeps the
            // whole text because the test is greater than zero.
            var functionName = bracketIdx > 0 ? name.Substring(0, bracketIdx) : name;
            var expression = _functionFactory.Create(functionName);

            expression.Context = context.GetFindingContext();
            // The function node stays on the stack, so its argument expressions are offered to it
            // until ExitFunction_call pops it.
            Context.Push(expression);
        }

        private void ExitFunction_call(TSqlParser.Function_callContext context)
        {
            if (Context.Any())
            {
                var expression = Context.Pop();
                AttachToParent(expression);
            }
        }

        private void EnterBuilt_in_functions(TSqlParser.Built_in_functionsContext context)
        {
            // Expects the enclosing function call's node on top of the stack; when the stack is
            // empty or the top is another kind of node, nothing is added.
            if (Context.Any())
            {
                if (Context.Peek() is FunctionSqlExpression f)
                {
                    // For these date functions the date-part argument is a bare identifier token,
                    // not an expression, so it becomes an identifier constant on the function
                    // node; DATEADD(day, 1, @d) adds one for day. Both the name and the context
                    // type must match, and any other function adds nothing here.
                    switch (f.FunctionName)
                    {
                        //
                        // Catches DATENAME(...)
                        //
                        case "DATENAME" when context is TSqlParser.DATENAMEContext expandable:
                            f.AddExpression(expandable.ID().Symbol.GetIdentifierConstantSqlExpression());
                            return;

                        //
                        // Catches DATEPART(...)
                        //
                        case "DATEPART" when context is TSqlParser.DATEPARTContext expandable:
                            f.AddExpression(expandable.ID().Symbol.GetIdentifierConstantSqlExpression());
                            return;

                        //
                        // Catches DATEADD(...)
                        //
                        case "DATEADD" when context is TSqlParser.DATEADDContext expandable:
                            f.AddExpression(expandable.ID().Symbol.GetIdentifierConstantSqlExpression());
                            return;

                        //
                        // Catches DATEDIFF(...)
                        //
                        case "DATEDIFF" when context is TSqlParser.DATEDIFFContext expandable:
                            f.AddExpression(expandable.ID().Symbol.GetIdentifierConstantSqlExpression());
                            return;
                    }
                }
            }
        }

        /// <inheritdoc />
        public override void EnterPrimitive_expression(TSqlParser.Primitive_expressionContext context)
        {
            SqlExpression expression = null;
            if (context.constant() != null)
            {
                if (context.constant().STRING() != null)
                {
                    // TryParseString strips the quotes; text it cannot parse leaves the node
                    // unknown.
                    if (TryParseString(context.constant().GetText(), out var stringValue))
                    {
                        expression = new StringConstantSqlExpression
                            {
                                Value = stringValue
                            };
                    }
                }
                else if (context.constant().BINARY() != null)
                {
                    // Binary literals keep their source text unchanged, for example 0x1F.
                    expression = new BinaryConstantSqlExpression
                        {
                            Value = context.constant().GetText()
                        };
                }
                else if (context.constant().DECIMAL() != null)
                {
                    // The sign comes from its own sign node, so -42 parses 42 and multiplies by
                    // -1. Digits beyond the range of long make TryParse fail and leave the node
                    // unknown.
                    if (long.TryParse(context.constant().DECIMAL().GetText(), out var longValue))
                    {
                        int mult = context.constant().sign()?.GetText() == "-" ? -1 : 1;
                        expression = new IntegerConstantSqlExpression
                            {
                                Value = longValue * mult
                            };
                    }
                }
                else if (context.constant().REAL() != null || context.constant().FLOAT() != null)
                {
                    var text
                        = context.constant().REAL()?.GetText()
                          ?? context.constant().FLOAT()?.GetText();

                    // Parsing uses the invariant culture and allows an exponent, so "1.5E3" gives
                    // 1500 under any locale; values outside the decimal range fail and become
                    // unknown.
                    if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var realValue))
                    {
                        int mult = context.constant().sign()?.GetText() == "-" ? -1 : 1;
                        expression = new FloatingConstantSqlExpression
                            {
                                Value = realValue * mult
                            };
                    }
                }
            }
            else if (context.NULL_() != null)
            {
                expression = new NullConstantSqlExpression();
            }
            else if (context.DEFAULT() != null)
            {
                expression = new DefaultConstantSqlExpression();
            }
            else if (context.LOCAL_ID() != null)
            {
                // Keeps the variable name as written in the source, such as @id.
                expression = new VariableReferenceConstantSqlExpression
                    {
                        ReferenceName = context.LOCAL_ID().GetText()
                    };
            }

            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            // Primitives are leaves with no Exit handler, so the node is attached at once instead
            // of pushed, usually under the expression container that EnterExpression created for
            // it.
            AttachToParent(expression);

            base.EnterPrimitive_expression(context);
        }

        /// <inheritdoc />
        public override void EnterData_type(TSqlParser.Data_typeContext context)
        {
            SqlExpression expression = null;

            var text = context.id()?.GetText() // check if we have an id || do we have a more complex data type?
                       ?? context.scaled?.Text
                       ?? context.ext_type?.GetText()
                       ?? context.double_prec?.Text;

            if (text != null)
            {
                // Length is the MAX text when present and otherwise the scale token; it stays null
                // for a type written with neither.
                var length = context.MAX()?.GetText() ?? context.scale?.Text;
                expression = new DataTypeConstantSqlExpression
                    {
                        Name = text,
                        Length = length
                    };
            }

            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            // Like primitives, the data type is attached at once to whatever container is on top
            // of the stack.
            AttachToParent(expression);

            base.EnterData_type(context);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Attaches the specified <see cref="SqlExpression"/> to the current <see cref="Context"/>
        /// </summary>
        /// <param name="expression">The <see cref="SqlExpression"/> to attach</param>
        private void AttachToParent(SqlExpression expression)
        {
            // With a non-empty stack the node is kept only when the top is a
            // ContainerSqlExpression; under any other top node it is not stored anywhere.
            if (Context.Any())
            {
                if (Context.Peek() is ContainerSqlExpression sqlContainer)
                {
                    sqlContainer.AddExpression(expression);
                }

                return;
            }

            // An empty stack makes the node a root of its channel, recorded with its finding
            // context; roots on the black-hole channel are dropped.
            if (_channels.CurrentChannel != ChannelContainers.BlackHoleChannel)
            {
                _constructs.Add(new ExpressionConstruct { Context = expression.Context, Expression = expression });
            }
        }

        /// <summary>
        /// Tries to parse the given expression as a TSQL string, resetting the charset if necessary
        /// </summary>
        /// <param name="value">The TSQL string to parse</param>
        /// <param name="result">The parsed result</param>
        /// <returns>True when the <paramref name="value"/> could be parsed as a TSQL string, False otherwise</returns>
        private static bool TryParseString(string value, out string result)
        {
            //
            // Unicode strings are wrapped in an N'<charset>' modifier, strip off the first and last characters when needed
            //
            result = string.Empty;

            // Null or empty text cannot be a string literal.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            if (value.StartsWith("N\'"))
            {
                // Removes the two-character N' prefix and the closing quote: "N'abc'" has length
                // 6, so Substring(2, 3) gives "abc".
                result = value.Substring("N\'".Length, value.Length - "N\'\'".Length);
                return true;
            }

            if (value.StartsWith("'"))
            {
                // Removes one quote at each end: "'abc'" gives Substring(1, 3), which is "abc".
                // Doubled quotes inside, as in 'it''s', are kept as written.
                result = value.Substring("\'".Length, value.Length - "\'\'".Length);
                return true;
            }

            // Text with any other start is not treated as a string, and the caller falls back to
            // UnknownSqlExpression.
            return false;
        }

        #endregion
    }
}
