using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;
using Antlr4.Runtime.Misc;
using DFA = Antlr4.Runtime.Dfa.DFA;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

namespace Telrario.Antlr.Grammars.SqlServer {
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7.2")]
[System.CLSCompliant(false)]
public class SqlServerBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, ISqlServerVisitor<Result> {

	public virtual Result VisitTsql_file([NotNull] SqlServerParser.Tsql_fileContext context) { return VisitChildren(context); }

	public virtual Result VisitSql_clause([NotNull] SqlServerParser.Sql_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitDdl_clause([NotNull] SqlServerParser.Ddl_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitBegin_statement([NotNull] SqlServerParser.Begin_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitBreak_statement([NotNull] SqlServerParser.Break_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitContinue_statement([NotNull] SqlServerParser.Continue_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitGoto_statement([NotNull] SqlServerParser.Goto_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitIf_statement([NotNull] SqlServerParser.If_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitReturn_statement([NotNull] SqlServerParser.Return_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitThrow_statement([NotNull] SqlServerParser.Throw_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitTry_catch_statement([NotNull] SqlServerParser.Try_catch_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitWaitfor_statement([NotNull] SqlServerParser.Waitfor_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitWhile_statement([NotNull] SqlServerParser.While_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitPrint_statement([NotNull] SqlServerParser.Print_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitRaiseerror_statement([NotNull] SqlServerParser.Raiseerror_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitAnother_statement([NotNull] SqlServerParser.Another_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitDelete_statement([NotNull] SqlServerParser.Delete_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitInsert_statement([NotNull] SqlServerParser.Insert_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitSelect_statement([NotNull] SqlServerParser.Select_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitUpdate_statement([NotNull] SqlServerParser.Update_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitOutput_clause([NotNull] SqlServerParser.Output_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitOutput_dml_list_elem([NotNull] SqlServerParser.Output_dml_list_elemContext context) { return VisitChildren(context); }

	public virtual Result VisitOutput_column_name([NotNull] SqlServerParser.Output_column_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitCreate_index([NotNull] SqlServerParser.Create_indexContext context) { return VisitChildren(context); }

	public virtual Result VisitCreate_procedure([NotNull] SqlServerParser.Create_procedureContext context) { return VisitChildren(context); }

	public virtual Result VisitProcedure_param([NotNull] SqlServerParser.Procedure_paramContext context) { return VisitChildren(context); }

	public virtual Result VisitProcedure_option([NotNull] SqlServerParser.Procedure_optionContext context) { return VisitChildren(context); }

	public virtual Result VisitCreate_statistics([NotNull] SqlServerParser.Create_statisticsContext context) { return VisitChildren(context); }

	public virtual Result VisitCreate_table([NotNull] SqlServerParser.Create_tableContext context) { return VisitChildren(context); }

	public virtual Result VisitCreate_view([NotNull] SqlServerParser.Create_viewContext context) { return VisitChildren(context); }

	public virtual Result VisitView_attribute([NotNull] SqlServerParser.View_attributeContext context) { return VisitChildren(context); }

	public virtual Result VisitAlter_table([NotNull] SqlServerParser.Alter_tableContext context) { return VisitChildren(context); }

	public virtual Result VisitAlter_database([NotNull] SqlServerParser.Alter_databaseContext context) { return VisitChildren(context); }

	public virtual Result VisitDatabase_option([NotNull] SqlServerParser.Database_optionContext context) { return VisitChildren(context); }

	public virtual Result VisitDrop_index([NotNull] SqlServerParser.Drop_indexContext context) { return VisitChildren(context); }

	public virtual Result VisitDrop_procedure([NotNull] SqlServerParser.Drop_procedureContext context) { return VisitChildren(context); }

	public virtual Result VisitDrop_statistics([NotNull] SqlServerParser.Drop_statisticsContext context) { return VisitChildren(context); }

	public virtual Result VisitDrop_table([NotNull] SqlServerParser.Drop_tableContext context) { return VisitChildren(context); }

	public virtual Result VisitDrop_view([NotNull] SqlServerParser.Drop_viewContext context) { return VisitChildren(context); }

	public virtual Result VisitRowset_function_limited([NotNull] SqlServerParser.Rowset_function_limitedContext context) { return VisitChildren(context); }

	public virtual Result VisitOpenquery([NotNull] SqlServerParser.OpenqueryContext context) { return VisitChildren(context); }

	public virtual Result VisitOpendatasource([NotNull] SqlServerParser.OpendatasourceContext context) { return VisitChildren(context); }

	public virtual Result VisitDeclare_statement([NotNull] SqlServerParser.Declare_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitCursor_statement([NotNull] SqlServerParser.Cursor_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitExecute_statement([NotNull] SqlServerParser.Execute_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitExecute_statement_arg([NotNull] SqlServerParser.Execute_statement_argContext context) { return VisitChildren(context); }

	public virtual Result VisitExecute_var_string([NotNull] SqlServerParser.Execute_var_stringContext context) { return VisitChildren(context); }

	public virtual Result VisitSecurity_statement([NotNull] SqlServerParser.Security_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitSet_statment([NotNull] SqlServerParser.Set_statmentContext context) { return VisitChildren(context); }

	public virtual Result VisitTransaction_statement([NotNull] SqlServerParser.Transaction_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitGo_statement([NotNull] SqlServerParser.Go_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitUse_statement([NotNull] SqlServerParser.Use_statementContext context) { return VisitChildren(context); }

	public virtual Result VisitExecute_clause([NotNull] SqlServerParser.Execute_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitDeclare_local([NotNull] SqlServerParser.Declare_localContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_type_definition([NotNull] SqlServerParser.Table_type_definitionContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_def_table_constraint([NotNull] SqlServerParser.Column_def_table_constraintContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_definition([NotNull] SqlServerParser.Column_definitionContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_constraint([NotNull] SqlServerParser.Column_constraintContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_constraint([NotNull] SqlServerParser.Table_constraintContext context) { return VisitChildren(context); }

	public virtual Result VisitIndex_options([NotNull] SqlServerParser.Index_optionsContext context) { return VisitChildren(context); }

	public virtual Result VisitIndex_option([NotNull] SqlServerParser.Index_optionContext context) { return VisitChildren(context); }

	public virtual Result VisitDeclare_cursor([NotNull] SqlServerParser.Declare_cursorContext context) { return VisitChildren(context); }

	public virtual Result VisitDeclare_set_cursor_common([NotNull] SqlServerParser.Declare_set_cursor_commonContext context) { return VisitChildren(context); }

	public virtual Result VisitFetch_cursor([NotNull] SqlServerParser.Fetch_cursorContext context) { return VisitChildren(context); }

	public virtual Result VisitSet_special([NotNull] SqlServerParser.Set_specialContext context) { return VisitChildren(context); }

	public virtual Result VisitBinary_operator_expression([NotNull] SqlServerParser.Binary_operator_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitPrimitive_expression([NotNull] SqlServerParser.Primitive_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitBracket_expression([NotNull] SqlServerParser.Bracket_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitUnary_operator_expression([NotNull] SqlServerParser.Unary_operator_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitFunction_call_expression([NotNull] SqlServerParser.Function_call_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitCase_expression([NotNull] SqlServerParser.Case_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_ref_expression([NotNull] SqlServerParser.Column_ref_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitAggregate_windowed_function_expression([NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitSubquery_expression([NotNull] SqlServerParser.Subquery_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitOver_clause_expression([NotNull] SqlServerParser.Over_clause_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitRanking_windowed_function_expression([NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitConstant_expression([NotNull] SqlServerParser.Constant_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitSubquery([NotNull] SqlServerParser.SubqueryContext context) { return VisitChildren(context); }

	public virtual Result VisitDml_table_source([NotNull] SqlServerParser.Dml_table_sourceContext context) { return VisitChildren(context); }

	public virtual Result VisitWith_expression([NotNull] SqlServerParser.With_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitCommon_table_expression([NotNull] SqlServerParser.Common_table_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitUpdate_elem([NotNull] SqlServerParser.Update_elemContext context) { return VisitChildren(context); }

	public virtual Result VisitSearch_condition_list([NotNull] SqlServerParser.Search_condition_listContext context) { return VisitChildren(context); }

	public virtual Result VisitSearch_condition([NotNull] SqlServerParser.Search_conditionContext context) { return VisitChildren(context); }

	public virtual Result VisitSearch_condition_or([NotNull] SqlServerParser.Search_condition_orContext context) { return VisitChildren(context); }

	public virtual Result VisitSearch_condition_not([NotNull] SqlServerParser.Search_condition_notContext context) { return VisitChildren(context); }

	public virtual Result VisitPredicate([NotNull] SqlServerParser.PredicateContext context) { return VisitChildren(context); }

	public virtual Result VisitQuery_expression([NotNull] SqlServerParser.Query_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitUnion([NotNull] SqlServerParser.UnionContext context) { return VisitChildren(context); }

	public virtual Result VisitQuery_specification([NotNull] SqlServerParser.Query_specificationContext context) { return VisitChildren(context); }

	public virtual Result VisitOrder_by_clause([NotNull] SqlServerParser.Order_by_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitFor_clause([NotNull] SqlServerParser.For_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitXml_common_directives([NotNull] SqlServerParser.Xml_common_directivesContext context) { return VisitChildren(context); }

	public virtual Result VisitOrder_by_expression([NotNull] SqlServerParser.Order_by_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitGroup_by_item([NotNull] SqlServerParser.Group_by_itemContext context) { return VisitChildren(context); }

	public virtual Result VisitOption_clause([NotNull] SqlServerParser.Option_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitOption([NotNull] SqlServerParser.OptionContext context) { return VisitChildren(context); }

	public virtual Result VisitOptimize_for_arg([NotNull] SqlServerParser.Optimize_for_argContext context) { return VisitChildren(context); }

	public virtual Result VisitSelect_list([NotNull] SqlServerParser.Select_listContext context) { return VisitChildren(context); }

	public virtual Result VisitSelect_list_elem([NotNull] SqlServerParser.Select_list_elemContext context) { return VisitChildren(context); }

	public virtual Result VisitPartition_by_clause([NotNull] SqlServerParser.Partition_by_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_source([NotNull] SqlServerParser.Table_sourceContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_source_item_joined([NotNull] SqlServerParser.Table_source_item_joinedContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_source_item([NotNull] SqlServerParser.Table_source_itemContext context) { return VisitChildren(context); }

	public virtual Result VisitJoin_part([NotNull] SqlServerParser.Join_partContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_name_with_hint([NotNull] SqlServerParser.Table_name_with_hintContext context) { return VisitChildren(context); }

	public virtual Result VisitRowset_function([NotNull] SqlServerParser.Rowset_functionContext context) { return VisitChildren(context); }

	public virtual Result VisitBulk_option([NotNull] SqlServerParser.Bulk_optionContext context) { return VisitChildren(context); }

	public virtual Result VisitDerived_table([NotNull] SqlServerParser.Derived_tableContext context) { return VisitChildren(context); }

	public virtual Result VisitFunction_call([NotNull] SqlServerParser.Function_callContext context) { return VisitChildren(context); }

	public virtual Result VisitAs_table_alias([NotNull] SqlServerParser.As_table_aliasContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_alias([NotNull] SqlServerParser.Table_aliasContext context) { return VisitChildren(context); }

	public virtual Result VisitWith_table_hints([NotNull] SqlServerParser.With_table_hintsContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_hint([NotNull] SqlServerParser.Table_hintContext context) { return VisitChildren(context); }

	public virtual Result VisitIndex_value([NotNull] SqlServerParser.Index_valueContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_alias_list([NotNull] SqlServerParser.Column_alias_listContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_alias([NotNull] SqlServerParser.Column_aliasContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_value_constructor([NotNull] SqlServerParser.Table_value_constructorContext context) { return VisitChildren(context); }

	public virtual Result VisitExpression_list([NotNull] SqlServerParser.Expression_listContext context) { return VisitChildren(context); }

	public virtual Result VisitCase_expr([NotNull] SqlServerParser.Case_exprContext context) { return VisitChildren(context); }

	public virtual Result VisitRanking_windowed_function([NotNull] SqlServerParser.Ranking_windowed_functionContext context) { return VisitChildren(context); }

	public virtual Result VisitAggregate_windowed_function([NotNull] SqlServerParser.Aggregate_windowed_functionContext context) { return VisitChildren(context); }

	public virtual Result VisitAll_distinct_expression([NotNull] SqlServerParser.All_distinct_expressionContext context) { return VisitChildren(context); }

	public virtual Result VisitOver_clause([NotNull] SqlServerParser.Over_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitRow_or_range_clause([NotNull] SqlServerParser.Row_or_range_clauseContext context) { return VisitChildren(context); }

	public virtual Result VisitWindow_frame_extent([NotNull] SqlServerParser.Window_frame_extentContext context) { return VisitChildren(context); }

	public virtual Result VisitWindow_frame_bound([NotNull] SqlServerParser.Window_frame_boundContext context) { return VisitChildren(context); }

	public virtual Result VisitWindow_frame_preceding([NotNull] SqlServerParser.Window_frame_precedingContext context) { return VisitChildren(context); }

	public virtual Result VisitWindow_frame_following([NotNull] SqlServerParser.Window_frame_followingContext context) { return VisitChildren(context); }

	public virtual Result VisitFull_table_name([NotNull] SqlServerParser.Full_table_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitTable_name([NotNull] SqlServerParser.Table_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitView_name([NotNull] SqlServerParser.View_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitFunc_proc_name([NotNull] SqlServerParser.Func_proc_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitDdl_object([NotNull] SqlServerParser.Ddl_objectContext context) { return VisitChildren(context); }

	public virtual Result VisitFull_column_name([NotNull] SqlServerParser.Full_column_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_name_list([NotNull] SqlServerParser.Column_name_listContext context) { return VisitChildren(context); }

	public virtual Result VisitColumn_name([NotNull] SqlServerParser.Column_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitCursor_name([NotNull] SqlServerParser.Cursor_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitOn_off([NotNull] SqlServerParser.On_offContext context) { return VisitChildren(context); }

	public virtual Result VisitClustered([NotNull] SqlServerParser.ClusteredContext context) { return VisitChildren(context); }

	public virtual Result VisitNull_notnull([NotNull] SqlServerParser.Null_notnullContext context) { return VisitChildren(context); }

	public virtual Result VisitScalar_function_name([NotNull] SqlServerParser.Scalar_function_nameContext context) { return VisitChildren(context); }

	public virtual Result VisitData_type([NotNull] SqlServerParser.Data_typeContext context) { return VisitChildren(context); }

	public virtual Result VisitDefault_value([NotNull] SqlServerParser.Default_valueContext context) { return VisitChildren(context); }

	public virtual Result VisitConstant([NotNull] SqlServerParser.ConstantContext context) { return VisitChildren(context); }

	public virtual Result VisitNumber([NotNull] SqlServerParser.NumberContext context) { return VisitChildren(context); }

	public virtual Result VisitSign([NotNull] SqlServerParser.SignContext context) { return VisitChildren(context); }

	public virtual Result VisitId([NotNull] SqlServerParser.IdContext context) { return VisitChildren(context); }

	public virtual Result VisitSimple_id([NotNull] SqlServerParser.Simple_idContext context) { return VisitChildren(context); }

	public virtual Result VisitComparison_operator([NotNull] SqlServerParser.Comparison_operatorContext context) { return VisitChildren(context); }

	public virtual Result VisitAssignment_operator([NotNull] SqlServerParser.Assignment_operatorContext context) { return VisitChildren(context); }
}
} // namespace Telrario.Antlr.Grammars.SqlServer
