/*
 * Walks a T-SQL parse tree and turns search conditions, predicates, expressions, function calls,
 * CASE branches, constants and data types into trees of SqlExpression nodes, which
 * ResolveConstructs returns wrapped as ExpressionConstruct items. Each Enter callback for a
 * composite rule pushes a node on the current stack, and the matching Exit pops it and hands it to
 * AddExpression. AddExpression attaches the node to the container now on top, or records it as a
 * top-level construct when the stack is empty. Constants and data types are leaves and go straight
 * to AddExpression. A subquery depth counter and a set of numbered stacks keep a subquery's nodes
 * apart from the enclosing query, and top-level select-list items are routed to a disabled scope
 * whose roots are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;

using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql
{
    /// <summary>
    /// Node types are chosen by the four injected factories from the keyword or operator text of
    /// each rule; rule shapes the factories do not recognise fall back to UnknownSqlExpression.
    /// </summary>
    public class ExpressionSqlListener : TSqlParserBaseListener, ISemanticSqlListener
    {
        /// <summary>
        /// Keeps one expression stack per integer scope number; ExpressionStack always points at
        /// the current scope's stack, which is what the listener's Stack property reads.
        /// </summary>
        private sealed class ScopeSqlExpressions
        {
            internal const int InitialScope = 0;

            /// <summary>
            /// While this scope is current, AddExpression never records roots, so expressions
            /// finished here are lost unless they were attached to a container on the stack.
            /// </summary>
            internal const int DisabledScope = int.MinValue;

            private Stack<SqlExpression> m_expressionStack;

            private int m_currentScope;

            internal Stack<SqlExpression> ExpressionStack
            {
                get
                {
                    return m_expressionStack;
                }
                private set
                {
                    m_expressionStack = value;
                }
            }

            internal int CurrentScope
            {
                get
                {
                    return m_currentScope;
                }
                private set
                {
                    m_currentScope = value;
                }
            }

            /// <summary>
            /// Keyed by scope number; entries are created on demand and are only ever replaced,
            /// never removed.
            /// </summary>
            private readonly IDictionary<int, ExpressionSqlListener.ScopeData> m_scopes;

            internal ScopeSqlExpressions()
            {
                m_scopes = new Dictionary<int, ScopeData>();
                // Starting in scope 0 means Stack has a usable stack before the first callback.
                SwitchScope(InitialScope);
            }

            /// <summary>
            /// Reuses the existing stack, so nodes pushed earlier in that scope are still there;
            /// returning from a subquery's scope finds its SubQuerySqlExpression on top.
            /// </summary>
            internal void SwitchScope(int scope)
            {
                if (!m_scopes.ContainsKey(scope))
                {
                    m_scopes.Add(scope, new ScopeData());
                }
                ExpressionStack = m_scopes[scope].ExpressionStack;
                m_currentScope = scope;
            }

            /// <summary>
            /// Always installs an empty stack, discarding anything left from an earlier visit to
            /// the same scope number.
            /// </summary>
            internal void UpdateScope(int scope)
            {
                if (!m_scopes.ContainsKey(scope))
                {
                    m_scopes.Add(scope, new ScopeData());
                }
                else
                {
                    m_scopes[scope] = new ScopeData();
                }
                ExpressionStack = m_scopes[scope].ExpressionStack;
                m_currentScope = scope;
            }
        }

        private sealed class ScopeData
        {
            public Stack<SqlExpression> ExpressionStack
            {
                get
                {
                    return _ExpressionStack;
                }
                set
                {
                    _ExpressionStack = value;
                }
            }

            private Stack<SqlExpression> _ExpressionStack = new Stack<SqlExpression>();
        }

        /// <summary>
        /// Every push, pop and peek goes through this property, so switching scope redirects all of
        /// them at once.
        /// </summary>
        private Stack<SqlExpression> Stack
        {
            get
            {
                return _scopes.ExpressionStack;
            }
        }

        private readonly ScopeSqlExpressions _scopes = new ScopeSqlExpressions();
        /// <summary>
        /// Completed root expressions in the order they finish; the linked list keeps insertion
        /// order.
        /// </summary>
        private readonly ICollection<ISqlConstruct> _expressionContainer = new LinkedList<ISqlConstruct>();

        private readonly IOperatorFactory _operatorFactory;
        private readonly IFunctionFactory _functionFactory;
        private readonly IConditionFactory _conditionFactory;
        private readonly IFlowControlFactory _flowControlFactory;

        /// <summary>
        /// Depth of nested subquery rules; separate from the scope number held by _scopes, which
        /// also moves for select-list items.
        /// </summary>
        private int _subqueryScope = 0;

        public ExpressionSqlListener(IOperatorFactory operatorFactory, IFunctionFactory functionFactory,
            IConditionFactory conditionFactory, IFlowControlFactory controlFactory)
        {
            _operatorFactory = operatorFactory;
            _functionFactory = functionFactory;
            _conditionFactory = conditionFactory;
            _flowControlFactory = controlFactory;
        }

        /// <summary>
        /// Returns the live collection, so it is complete only after the tree walk has finished.
        /// </summary>
        public IEnumerable<ISqlConstruct> ResolveConstructs()
        {
            return _expressionContainer;
        }

        public override void EnterSearch_condition(TSqlParser.Search_conditionContext context)
        {
            // OR() lists every OR token, so a non-empty list means at least two operands; "a = 1
            // OR b = 2" yields an OrCondition holding two predicate nodes, while a condition with
            // no OR gets a plain container that only groups its single child.
            var isOr = context.OR()?.Any() == true;
            var condition = isOr ? new OrCondition() as ContainerSqlExpression : new ContainerSqlExpression();
            condition.Context = context.GetFindingContext();
            Stack.Push(condition);

            base.EnterSearch_condition(context);
        }

        public override void ExitSearch_condition(TSqlParser.Search_conditionContext context)
        {
            // The node popped here is the one pushed on entry, because each child rule popped its
            // own node on exit; the guard avoids popping an empty stack.
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitSearch_condition(context);
        }

        public override void EnterSearch_condition_and(TSqlParser.Search_condition_andContext context)
        {
            // Same scheme as the OR level: several AND tokens produce an AndCondition, otherwise a
            // plain grouping container.
            var isAnd = context.AND()?.Any() == true;
            var condition = isAnd ? new AndCondition() as ContainerSqlExpression : new ContainerSqlExpression();
            condition.Context = context.GetFindingContext();
            Stack.Push(condition);

            base.EnterSearch_condition_and(context);
        }

        public override void ExitSearch_condition_and(TSqlParser.Search_condition_andContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitSearch_condition_and(context);
        }

        public override void EnterSearch_condition_not(TSqlParser.Search_condition_notContext context)
        {
            var isNot = context.NOT() != null;
            // Without NOT a plain container passes the child through; with it the NotCondition
            // becomes the parent of the inner condition.
            var condition = isNot ? new NotCondition() as SqlExpression : new ContainerSqlExpression();
            condition.Context = context.GetFindingContext();
            Stack.Push(condition);

            base.EnterSearch_condition_not(context);
        }

        public override void ExitSearch_condition_not(TSqlParser.Search_condition_notContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitSearch_condition_not(context);
        }

        public override void EnterPredicate(TSqlParser.PredicateContext context)
        {
            SqlExpression condition = null;
            // A parenthesised search condition gets a grouping container; the nested search
            // condition's own node becomes its child.
            if (context.search_condition() != null)
            {
                condition = new ContainerSqlExpression();
            }
            else
            {
                var conditionOperator = context.comparison_operator()?.GetText();
                // Takes the keyword of the first kind present, in the order EXISTS, BETWEEN, IN,
                // LIKE, IS.
                var isIs = context.EXISTS()?.GetText()
                        ?? context.BETWEEN()?.GetText()
                        ?? context.IN()?.GetText()
                        ?? context.LIKE()?.GetText()
                        ?? context.IS()?.GetText();

                if (conditionOperator != null)
                {
                    var op = _operatorFactory.Create(conditionOperator);
                    // For "x > ALL (SELECT ...)" the operator built from ">" gets RightModifier
                    // "ALL".
                    var modifier = context.ALL()?.GetText()
                        ?? context.SOME()?.GetText()
                        ?? context.ANY()?.GetText();
                    // A null from the operator factory leaves condition null, so the Unknown
                    // fallback below applies.
                    if (op != null)
                    {
                        if (modifier != null)
                        {
                            op.RightModifier = context.ALL()?.GetText()
                                ?? context.SOME()?.GetText()
                                ?? context.ANY()?.GetText();
                        }

                        condition = op;
                    }
                }
                else if (isIs != null)
                {
                    condition = _conditionFactory.Create(isIs);
                }
            }

            if (condition == null)
            {
                condition = new UnknownSqlExpression();
            }

            // Covers NOT inside the predicate (NOT IN, NOT LIKE, NOT BETWEEN) and IS NOT NULL; "x
            // IS NOT NULL" becomes a NotCondition wrapping the IS condition.
            var isNot = context.NOT() != null || context.null_notnull()?.NOT() != null;
            if (isNot)
            {
                condition = new NotCondition(condition);
            }

            // When wrapped, the context goes on the outer NotCondition, which is the node pushed.
            condition.Context = context.GetFindingContext();

            Stack.Push(condition);

            base.EnterPredicate(context);
        }

        public override void ExitPredicate(TSqlParser.PredicateContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitPredicate(context);
        }

        public override void EnterExpression_list(TSqlParser.Expression_listContext context)
        {
            SqlExpression expression;
            // Groups the items of a list, such as the values of an IN list, under one container.
            expression = new ContainerSqlExpression();
            expression.Context = context.GetFindingContext();
            Stack.Push(expression);

            base.EnterExpression_list(context);
        }

        public override void ExitExpression_list(TSqlParser.Expression_listContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitExpression_list(context);
        }

        public override void EnterSubquery(TSqlParser.SubqueryContext context)
        {
            // Only counts depth; the actual scope change happens in EnterQuery_specification.
            _subqueryScope++;

            base.EnterSubquery(context);
        }

        public override void ExitSubquery(TSqlParser.SubqueryContext context)
        {
            _subqueryScope--;

            base.ExitSubquery(context);
        }

        public override void EnterQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // Inside a subquery the SubQuerySqlExpression is pushed on the enclosing stack, then a
            // fresh inner scope is opened; a root finished in the inner scope with an empty stack
            // is recorded as its own construct.
            if (_subqueryScope > 0)
            {
                var expression = new SubQuerySqlExpression();
                expression.Context = context.GetFindingContext();
                Stack.Push(expression);

                _scopes.UpdateScope(_scopes.CurrentScope + 1);
            }

            base.EnterQuery_specification(context);
        }

        public override void ExitQuery_specification(TSqlParser.Query_specificationContext context)
        {
            // True only inside a subquery, since the depth is compared with 0; the step back
            // restores the enclosing stack so the SubQuerySqlExpression can be popped and attached
            // to its parent.
            if (_subqueryScope > ScopeSqlExpressions.InitialScope)
            {
                _scopes.SwitchScope(_scopes.CurrentScope - 1);
                if (Stack.Any())
                {
                    var expression = Stack.Pop();
                    AddExpression(expression);
                }
            }

            base.ExitQuery_specification(context);
        }

        public override void EnterSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            // Select-list items of a subquery are built in the enclosing scope, where the
            // SubQuerySqlExpression sits on top, so AddExpression attaches them to it when it is a
            // container.
            if (_subqueryScope > ScopeSqlExpressions.InitialScope)
            {
                _scopes.SwitchScope(_scopes.CurrentScope - 1);
            }
            else if (_subqueryScope == 0)
            {
                // Top-level select-list items get a fresh disabled stack, so their finished roots
                // are not recorded.
                _scopes.UpdateScope(ScopeSqlExpressions.DisabledScope);
            }

            base.EnterSelect_list_elem(context);
        }

        public override void ExitSelect_list_elem(TSqlParser.Select_list_elemContext context)
        {
            if (_subqueryScope > ScopeSqlExpressions.InitialScope)
            {
                // Back to the inner scope with an empty stack, ready for the next item or clause
                // of the subquery.
                _scopes.UpdateScope(_scopes.CurrentScope + 1);
            }
            else if (_subqueryScope == 0)
            {
                // Returns to the top-level scope whose stack was kept intact.
                _scopes.SwitchScope(ScopeSqlExpressions.InitialScope);
            }

            base.ExitSelect_list_elem(context);
        }

        public override void EnterExpression(TSqlParser.ExpressionContext context)
        {
            SqlExpression expression = null;

            // These alternatives get their specific node from their own callbacks
            // (EnterFunctionCall, EnterPrimitive_expression, EnterCase_expression), so a plain
            // container is enough to hold it here.
            if (context.bracket_expression() != null)
            {
                expression = new ContainerSqlExpression();
            }
            else if (context.function_call() != null
                || context.primitive_expression() != null
                || context.case_expression() != null)
            {
                expression = new ContainerSqlExpression();
            }
            else
            {
                // Takes the first operator text found: unary ~, another unary operator, a binary
                // operator token, a comparison or an assignment; "a + b" gives "+".
                var op = context.unary_operator_expression()?.BIT_NOT()?.GetText()
                    ?? context.unary_operator_expression()?.op?.Text
                    ?? context.op?.Text
                    ?? context.comparison_operator()?.GetText()
                    ?? context.assignment_operator()?.GetText();

                if (op != null)
                {
                    expression = _operatorFactory.Create(op);
                }
            }

            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            Stack.Push(expression);

            base.EnterExpression(context);
        }

        public override void ExitExpression(TSqlParser.ExpressionContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitExpression(context);
        }

        public override void EnterCase_expression(TSqlParser.Case_expressionContext context)
        {
            // The CASE node is the parent for the WHEN section nodes pushed while its children are
            // walked.
            var expression = _flowControlFactory.Create(context.CASE().GetText());
            expression.Context = context.GetFindingContext();
            Stack.Push(expression);

            base.EnterCase_expression(context);
        }

        public override void ExitCase_expression(TSqlParser.Case_expressionContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitCase_expression(context);
        }

        public override void EnterSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            // Each WHEN branch becomes its own flow-control node, attached to the CASE node when
            // its section exits.
            var expression = _flowControlFactory.Create(context.WHEN().GetText());
            expression.Context = context.GetFindingContext();
            Stack.Push(expression);

            base.EnterSwitch_search_condition_section(context);
        }

        public override void ExitSwitch_search_condition_section(TSqlParser.Switch_search_condition_sectionContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitSwitch_search_condition_section(context);
        }

        public override void EnterSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            var expression = _flowControlFactory.Create(context.WHEN().GetText());
            expression.Context = context.GetFindingContext();
            Stack.Push(expression);

            base.EnterSwitch_section(context);
        }

        public override void ExitSwitch_section(TSqlParser.Switch_sectionContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }

            base.ExitSwitch_section(context);
        }

        public override void EnterEveryRule(ParserRuleContext context)
        {
            // The DATE* branches below cast function_call contexts to subclasses such as
            // DATENAMEContext, so checking the base type here catches every such alternative in
            // one place.
            if (context is TSqlParser.Function_callContext functionCallContext)
            {
                EnterFunctionCall(functionCallContext);
            }

            base.EnterEveryRule(context);
        }

        public override void ExitEveryRule(ParserRuleContext context)
        {
            if (context is TSqlParser.Function_callContext functionCallContext)
            {
                ExitFunctionCall(functionCallContext);
            }

            base.EnterEveryRule(context);
        }

        #region Functions

        private void EnterFunctionCall(TSqlParser.Function_callContext context)
        {
            var text = context.GetText();
            // "DATEADD(day,1,@d)" gives "DATEADD"; with no '(' or one at index 0 the whole text is
            // used.
            var parenthesisIndex = text.IndexOf('(');
            var functionName = parenthesisIndex > 0 ? text.Substring(0, parenthesisIndex) : text;
            var function = _functionFactory.Create(functionName);
            function.Context = context.GetFindingContext();
            // Pushed so the nodes of its arguments attach to it until ExitFunctionCall pops it.
            Stack.Push(function);

            // The date-part argument is a bare ID token rather than an expression rule, so no
            // callback here would otherwise record it; it is added as the function's first child.
            if (function.FunctionName == "DATENAME")
            {
                if (context is TSqlParser.DATENAMEContext datename)
                {
                    function.AddExpression(datename.ID().Symbol.GetIdentifierConstantSqlExpression());
                    return;
                }
            }

            if (function.FunctionName == "DATEPART")
            {
                if (context is TSqlParser.DATEPARTContext datepart)
                {
                    function.AddExpression(datepart.ID().Symbol.GetIdentifierConstantSqlExpression());
                    return;
                }
            }

            if (function.FunctionName == "DATEADD")
            {
                if (context is TSqlParser.DATEADDContext dateadd)
                {
                    function.AddExpression(dateadd.ID().Symbol.GetIdentifierConstantSqlExpression());
                    return;
                }
            }

            if (function.FunctionName == "DATEDIFF")
            {
                if (context is TSqlParser.DATEDIFFContext datediff)
                {
                    function.AddExpression(datediff.ID().Symbol.GetIdentifierConstantSqlExpression());
                    return;
                }
            }
        }

        /// <summary>
        /// Pops the node pushed by EnterFunctionCall and attaches it to its parent or records it as
        /// a root.
        /// </summary>
        private void ExitFunctionCall(TSqlParser.Function_callContext context)
        {
            if (Stack.Any())
            {
                var expression = Stack.Pop();
                AddExpression(expression);
            }
        }

        #endregion

        #region Unknown/Constants
        /// <summary>
        /// A leaf: it is attached directly without a push, so there is no matching Exit handler.
        /// </summary>
        public override void EnterPrimitive_expression(TSqlParser.Primitive_expressionContext context)
        {
            SqlExpression expression = null;

            if (context.constant() != null)
            {
                var constant = context.constant();
                // "N'abc'" becomes "abc"; if trimming fails the remaining branches are tried and
                // the result ends as Unknown.
                if (constant.STRING() != null
                && TrimString(constant.GetText(), out string value))
                {
                    expression = new StringConstantSqlExpression
                    {
                        Value = value
                    };
                }
                else if (constant.BINARY() != null)
                {
                    expression = new BinaryConstantSqlExpression
                    {
                        Value = constant.GetText()
                    };
                }
                else if (constant.DECIMAL() != null
                && long.TryParse(constant.DECIMAL().GetText(), out long integerValue))
                {
                    var sign = constant.sign()?.GetText() == "-" ? -1 : 1;
                    expression = new IntegerConstantSqlExpression
                    {
                        Value = integerValue * sign
                    };
                }
                else if ((constant.REAL() != null || constant.FLOAT() != null)
                && decimal.TryParse(constant.REAL()?.GetText() ?? constant.FLOAT()?.GetText(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal floatValue))
                {
                    var sign = constant.sign()?.GetText() == "-" ? -1 : 1;
                    expression = new FloatingConstantSqlExpression
                    {
                        Value = floatValue * sign
                    };
                }
            }
            else if (context.NULL() != null)
            {
                expression = new NullConstantSqlExpression();
            }
            else if (context.DEFAULT() != null)
            {
                expression = new DefaultConstantSqlExpression();
            }
            else if (context.LOCAL_ID() != null)
            {
                // The variable is kept by its text, for example "@id", not by any value.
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
            AddExpression(expression);

            base.EnterPrimitive_expression(context);
        }

        public override void EnterData_type(TSqlParser.Data_typeContext context)
        {
            SqlExpression expression = null;

            // The type name comes from an identifier or one of the listed keyword types, taking
            // the first present.
            var id = context.id()?.GetText()
                ?? context.DOUBLE()?.GetText()
                ?? context.INT()?.GetText()
                ?? context.TINYINT()?.GetText()
                ?? context.SMALLINT()?.GetText()
                ?? context.BIGINT()?.GetText();

            if (id != null)
            {
                // MAX wins over a number; with two numbers, as in (10,2), only the first ("10") is
                // kept; with neither, Length is null.
                var length = context.MAX()?.GetText()
                    ?? context.DECIMAL().FirstOrDefault()?.GetText();

                expression = new DataTypeConstantSqlExpression
                {
                    Name = id,
                    Length = length
                };
            }

            if (expression == null)
            {
                expression = new UnknownSqlExpression();
            }

            expression.Context = context.GetFindingContext();
            AddExpression(expression);

            base.EnterData_type(context);
        }

        /// <summary>
        /// A node whose new top is not a container is dropped; an empty stack makes it a root
        /// unless the disabled scope is current.
        /// </summary>
        private void AddExpression(SqlExpression expression)
        {
            if (Stack.Any())
            {
                var top = Stack.Peek();
                if (top is ContainerSqlExpression container)
                {
                    container.AddExpression(expression);
                }
            }
            else if (_scopes.CurrentScope != ScopeSqlExpressions.DisabledScope)
            {
                // The construct carries the same context as its expression.
                _expressionContainer.Add(new ExpressionConstruct { Context = expression.Context, Expression = expression });
            }
        }

        /// <summary>
        /// Strips the N' or ' prefix and the last character, so "N'ab'" (length 5) gives
        /// Substring(2, 2) = "ab" and "'ab'" (length 4) gives Substring(1, 2) = "ab"; doubled
        /// quotes inside are left as they are.
        /// </summary>
        private static bool TrimString(string text, out string trimmedText)
        {
            // On failure the out value is empty and the caller falls through to other branches.
            trimmedText = "";
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            if (text.StartsWith("N'"))
            {
                trimmedText = text.Substring("N'".Length, text.Length - "N''".Length);
                return true;
            }

            if (text.StartsWith("'"))
            {
                trimmedText = text.Substring("'".Length, text.Length - "''".Length);
                return true;
            }

            return false;
        }
        #endregion
    }
}
