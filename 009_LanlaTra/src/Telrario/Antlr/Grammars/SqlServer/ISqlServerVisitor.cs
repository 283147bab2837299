namespace Telrario.Antlr.Grammars.SqlServer {
  using SqlServerParser = Telrario.Antlr.Grammars.SqlServer.SqlServerParser;

[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7.2")]
[System.CLSCompliant(false)]
public interface ISqlServerVisitor<Result> : Antlr4.Runtime.Tree.IParseTreeVisitor<Result> {
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.tsql_file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTsql_file([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Tsql_fileContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.sql_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSql_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Sql_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.dml_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDml_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Dml_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.ddl_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDdl_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Ddl_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.begin_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBegin_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Begin_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.break_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBreak_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Break_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.continue_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitContinue_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Continue_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.goto_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGoto_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Goto_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.if_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIf_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.If_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.return_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitReturn_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Return_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.throw_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitThrow_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Throw_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.try_catch_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTry_catch_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Try_catch_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.waitfor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWaitfor_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Waitfor_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.while_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWhile_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.While_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.print_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPrint_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Print_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.raiseerror_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRaiseerror_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Raiseerror_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.another_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAnother_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Another_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.delete_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDelete_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Delete_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.insert_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitInsert_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Insert_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.select_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSelect_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Select_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.update_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitUpdate_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Update_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.output_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOutput_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Output_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.output_dml_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOutput_dml_list_elem([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Output_dml_list_elemContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.output_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOutput_column_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Output_column_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.create_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCreate_index([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Create_indexContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.create_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCreate_procedure([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Create_procedureContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.procedure_param"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitProcedure_param([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Procedure_paramContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.procedure_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitProcedure_option([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Procedure_optionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.create_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCreate_statistics([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Create_statisticsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.create_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCreate_table([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Create_tableContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.create_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCreate_view([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Create_viewContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.view_attribute"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitView_attribute([Antlr4.Runtime.Misc.NotNull] SqlServerParser.View_attributeContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.alter_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAlter_table([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Alter_tableContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.alter_database"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAlter_database([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Alter_databaseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.database_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDatabase_option([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Database_optionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.drop_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDrop_index([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Drop_indexContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.drop_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDrop_procedure([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Drop_procedureContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.drop_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDrop_statistics([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Drop_statisticsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.drop_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDrop_table([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Drop_tableContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.drop_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDrop_view([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Drop_viewContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.rowset_function_limited"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRowset_function_limited([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Rowset_function_limitedContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.openquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOpenquery([Antlr4.Runtime.Misc.NotNull] SqlServerParser.OpenqueryContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.opendatasource"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOpendatasource([Antlr4.Runtime.Misc.NotNull] SqlServerParser.OpendatasourceContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.declare_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDeclare_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Declare_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.cursor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCursor_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Cursor_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.execute_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExecute_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Execute_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.execute_statement_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExecute_statement_arg([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Execute_statement_argContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.execute_var_string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExecute_var_string([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Execute_var_stringContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.security_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSecurity_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Security_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.set_statment"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSet_statment([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Set_statmentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.transaction_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTransaction_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Transaction_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.go_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGo_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Go_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.use_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitUse_statement([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Use_statementContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.execute_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExecute_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Execute_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.declare_local"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDeclare_local([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Declare_localContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_type_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_type_definition([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_type_definitionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_def_table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_def_table_constraint([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_def_table_constraintContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_definition([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_definitionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_constraint([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_constraintContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_constraint([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_constraintContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.index_options"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIndex_options([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Index_optionsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.index_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIndex_option([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Index_optionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.declare_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDeclare_cursor([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Declare_cursorContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.declare_set_cursor_common"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDeclare_set_cursor_common([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Declare_set_cursor_commonContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.fetch_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFetch_cursor([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Fetch_cursorContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.set_special"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSet_special([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Set_specialContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>binary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBinary_operator_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Binary_operator_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>primitive_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPrimitive_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Primitive_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>bracket_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBracket_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Bracket_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>unary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitUnary_operator_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Unary_operator_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>function_call_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFunction_call_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Function_call_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>case_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCase_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Case_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>column_ref_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_ref_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_ref_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>aggregate_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAggregate_windowed_function_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>subquery_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSubquery_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Subquery_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>over_clause_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOver_clause_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Over_clause_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by the <c>ranking_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRanking_windowed_function_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.constant_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitConstant_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Constant_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.subquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSubquery([Antlr4.Runtime.Misc.NotNull] SqlServerParser.SubqueryContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.dml_table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDml_table_source([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Dml_table_sourceContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.with_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWith_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.With_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.common_table_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCommon_table_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Common_table_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.update_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitUpdate_elem([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Update_elemContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.search_condition_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSearch_condition_list([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Search_condition_listContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.search_condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSearch_condition([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Search_conditionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.search_condition_or"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSearch_condition_or([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Search_condition_orContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.search_condition_not"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSearch_condition_not([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Search_condition_notContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.predicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPredicate([Antlr4.Runtime.Misc.NotNull] SqlServerParser.PredicateContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.query_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitQuery_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Query_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.union"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitUnion([Antlr4.Runtime.Misc.NotNull] SqlServerParser.UnionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.query_specification"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitQuery_specification([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Query_specificationContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.order_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOrder_by_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Order_by_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.for_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFor_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.For_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.xml_common_directives"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitXml_common_directives([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Xml_common_directivesContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.order_by_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOrder_by_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Order_by_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.group_by_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitGroup_by_item([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Group_by_itemContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.option_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOption_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Option_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOption([Antlr4.Runtime.Misc.NotNull] SqlServerParser.OptionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.optimize_for_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOptimize_for_arg([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Optimize_for_argContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.select_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSelect_list([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Select_listContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.select_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSelect_list_elem([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Select_list_elemContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.partition_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitPartition_by_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Partition_by_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_source([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_sourceContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_source_item_joined"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_source_item_joined([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_source_item_joinedContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_source_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_source_item([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_source_itemContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.join_part"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitJoin_part([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Join_partContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_name_with_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_name_with_hint([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_name_with_hintContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.rowset_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRowset_function([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Rowset_functionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.bulk_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitBulk_option([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Bulk_optionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.derived_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDerived_table([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Derived_tableContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.function_call"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFunction_call([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Function_callContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.as_table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAs_table_alias([Antlr4.Runtime.Misc.NotNull] SqlServerParser.As_table_aliasContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_alias([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_aliasContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.with_table_hints"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWith_table_hints([Antlr4.Runtime.Misc.NotNull] SqlServerParser.With_table_hintsContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_hint([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_hintContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.index_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitIndex_value([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Index_valueContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_alias_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_alias_list([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_alias_listContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_alias([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_aliasContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_value_constructor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_value_constructor([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_value_constructorContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitExpression_list([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Expression_listContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.case_expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCase_expr([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Case_exprContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRanking_windowed_function([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Ranking_windowed_functionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAggregate_windowed_function([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Aggregate_windowed_functionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.all_distinct_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAll_distinct_expression([Antlr4.Runtime.Misc.NotNull] SqlServerParser.All_distinct_expressionContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.over_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOver_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Over_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.row_or_range_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitRow_or_range_clause([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Row_or_range_clauseContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.window_frame_extent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWindow_frame_extent([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Window_frame_extentContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.window_frame_bound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWindow_frame_bound([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Window_frame_boundContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.window_frame_preceding"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWindow_frame_preceding([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Window_frame_precedingContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.window_frame_following"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitWindow_frame_following([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Window_frame_followingContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.full_table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFull_table_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Full_table_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitTable_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Table_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.view_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitView_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.View_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.func_proc_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFunc_proc_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Func_proc_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.ddl_object"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDdl_object([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Ddl_objectContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.full_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitFull_column_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Full_column_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_name_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_name_list([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_name_listContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitColumn_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Column_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.cursor_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitCursor_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Cursor_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.on_off"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitOn_off([Antlr4.Runtime.Misc.NotNull] SqlServerParser.On_offContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.clustered"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitClustered([Antlr4.Runtime.Misc.NotNull] SqlServerParser.ClusteredContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.null_notnull"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNull_notnull([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Null_notnullContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.scalar_function_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitScalar_function_name([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Scalar_function_nameContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.data_type"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitData_type([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Data_typeContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.default_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitDefault_value([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Default_valueContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitConstant([Antlr4.Runtime.Misc.NotNull] SqlServerParser.ConstantContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.number"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitNumber([Antlr4.Runtime.Misc.NotNull] SqlServerParser.NumberContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.sign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSign([Antlr4.Runtime.Misc.NotNull] SqlServerParser.SignContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitId([Antlr4.Runtime.Misc.NotNull] SqlServerParser.IdContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.simple_id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitSimple_id([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Simple_idContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.comparison_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitComparison_operator([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Comparison_operatorContext context);
	/// <summary>
	/// Visit a parse tree produced by <see cref="SqlServerParser.assignment_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	Result VisitAssignment_operator([Antlr4.Runtime.Misc.NotNull] SqlServerParser.Assignment_operatorContext context);
}
} // namespace Telrario.Antlr.Grammars.SqlServer
