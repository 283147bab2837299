using System;
using IToken = Antlr4.Runtime.IToken;
using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;

namespace Telrario.Antlr.Grammars.SqlServer {
using Antlr4.Runtime.Sharpen;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

/// <remarks>
/// This interface defines a complete listener for a parse tree produced
/// by <see cref="SqlServerParser"/>.
/// </remarks>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7.2")]
[System.CLSCompliant(false)]
public interface ISqlServerListener : IParseTreeListener {

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.tsql_file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTsql_file([NotNull] SqlServerParser.Tsql_fileContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.tsql_file"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTsql_file([NotNull] SqlServerParser.Tsql_fileContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.sql_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSql_clause([NotNull] SqlServerParser.Sql_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.sql_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSql_clause([NotNull] SqlServerParser.Sql_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.dml_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDml_clause([NotNull] SqlServerParser.Dml_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.dml_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ddl_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDdl_clause([NotNull] SqlServerParser.Ddl_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ddl_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDdl_clause([NotNull] SqlServerParser.Ddl_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.begin_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBegin_statement([NotNull] SqlServerParser.Begin_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.begin_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBegin_statement([NotNull] SqlServerParser.Begin_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.break_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBreak_statement([NotNull] SqlServerParser.Break_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.break_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBreak_statement([NotNull] SqlServerParser.Break_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.continue_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterContinue_statement([NotNull] SqlServerParser.Continue_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.continue_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitContinue_statement([NotNull] SqlServerParser.Continue_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.goto_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGoto_statement([NotNull] SqlServerParser.Goto_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.goto_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGoto_statement([NotNull] SqlServerParser.Goto_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.if_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIf_statement([NotNull] SqlServerParser.If_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.if_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIf_statement([NotNull] SqlServerParser.If_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.return_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterReturn_statement([NotNull] SqlServerParser.Return_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.return_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitReturn_statement([NotNull] SqlServerParser.Return_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.throw_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterThrow_statement([NotNull] SqlServerParser.Throw_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.throw_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitThrow_statement([NotNull] SqlServerParser.Throw_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.try_catch_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTry_catch_statement([NotNull] SqlServerParser.Try_catch_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.try_catch_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTry_catch_statement([NotNull] SqlServerParser.Try_catch_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.waitfor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWaitfor_statement([NotNull] SqlServerParser.Waitfor_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.waitfor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWaitfor_statement([NotNull] SqlServerParser.Waitfor_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.while_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWhile_statement([NotNull] SqlServerParser.While_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.while_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWhile_statement([NotNull] SqlServerParser.While_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.print_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPrint_statement([NotNull] SqlServerParser.Print_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.print_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPrint_statement([NotNull] SqlServerParser.Print_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.raiseerror_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRaiseerror_statement([NotNull] SqlServerParser.Raiseerror_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.raiseerror_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRaiseerror_statement([NotNull] SqlServerParser.Raiseerror_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.another_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAnother_statement([NotNull] SqlServerParser.Another_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.another_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAnother_statement([NotNull] SqlServerParser.Another_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.delete_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDelete_statement([NotNull] SqlServerParser.Delete_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.delete_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDelete_statement([NotNull] SqlServerParser.Delete_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.insert_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterInsert_statement([NotNull] SqlServerParser.Insert_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.insert_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitInsert_statement([NotNull] SqlServerParser.Insert_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_statement([NotNull] SqlServerParser.Select_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_statement([NotNull] SqlServerParser.Select_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.update_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUpdate_statement([NotNull] SqlServerParser.Update_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.update_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUpdate_statement([NotNull] SqlServerParser.Update_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOutput_clause([NotNull] SqlServerParser.Output_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOutput_clause([NotNull] SqlServerParser.Output_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_dml_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOutput_dml_list_elem([NotNull] SqlServerParser.Output_dml_list_elemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_dml_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOutput_dml_list_elem([NotNull] SqlServerParser.Output_dml_list_elemContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOutput_column_name([NotNull] SqlServerParser.Output_column_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOutput_column_name([NotNull] SqlServerParser.Output_column_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCreate_index([NotNull] SqlServerParser.Create_indexContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCreate_index([NotNull] SqlServerParser.Create_indexContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCreate_procedure([NotNull] SqlServerParser.Create_procedureContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCreate_procedure([NotNull] SqlServerParser.Create_procedureContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.procedure_param"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterProcedure_param([NotNull] SqlServerParser.Procedure_paramContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.procedure_param"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitProcedure_param([NotNull] SqlServerParser.Procedure_paramContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.procedure_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterProcedure_option([NotNull] SqlServerParser.Procedure_optionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.procedure_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitProcedure_option([NotNull] SqlServerParser.Procedure_optionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCreate_statistics([NotNull] SqlServerParser.Create_statisticsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCreate_statistics([NotNull] SqlServerParser.Create_statisticsContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCreate_table([NotNull] SqlServerParser.Create_tableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCreate_table([NotNull] SqlServerParser.Create_tableContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCreate_view([NotNull] SqlServerParser.Create_viewContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCreate_view([NotNull] SqlServerParser.Create_viewContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.view_attribute"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterView_attribute([NotNull] SqlServerParser.View_attributeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.view_attribute"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitView_attribute([NotNull] SqlServerParser.View_attributeContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.alter_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAlter_table([NotNull] SqlServerParser.Alter_tableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.alter_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAlter_table([NotNull] SqlServerParser.Alter_tableContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.alter_database"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAlter_database([NotNull] SqlServerParser.Alter_databaseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.alter_database"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAlter_database([NotNull] SqlServerParser.Alter_databaseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.database_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDatabase_option([NotNull] SqlServerParser.Database_optionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.database_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDatabase_option([NotNull] SqlServerParser.Database_optionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrop_index([NotNull] SqlServerParser.Drop_indexContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_index"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrop_index([NotNull] SqlServerParser.Drop_indexContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrop_procedure([NotNull] SqlServerParser.Drop_procedureContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_procedure"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrop_procedure([NotNull] SqlServerParser.Drop_procedureContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrop_statistics([NotNull] SqlServerParser.Drop_statisticsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_statistics"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrop_statistics([NotNull] SqlServerParser.Drop_statisticsContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrop_table([NotNull] SqlServerParser.Drop_tableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrop_table([NotNull] SqlServerParser.Drop_tableContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDrop_view([NotNull] SqlServerParser.Drop_viewContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_view"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDrop_view([NotNull] SqlServerParser.Drop_viewContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.rowset_function_limited"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRowset_function_limited([NotNull] SqlServerParser.Rowset_function_limitedContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.rowset_function_limited"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRowset_function_limited([NotNull] SqlServerParser.Rowset_function_limitedContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.openquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOpenquery([NotNull] SqlServerParser.OpenqueryContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.openquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOpenquery([NotNull] SqlServerParser.OpenqueryContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.opendatasource"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOpendatasource([NotNull] SqlServerParser.OpendatasourceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.opendatasource"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOpendatasource([NotNull] SqlServerParser.OpendatasourceContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDeclare_statement([NotNull] SqlServerParser.Declare_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDeclare_statement([NotNull] SqlServerParser.Declare_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.cursor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCursor_statement([NotNull] SqlServerParser.Cursor_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.cursor_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCursor_statement([NotNull] SqlServerParser.Cursor_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExecute_statement([NotNull] SqlServerParser.Execute_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExecute_statement([NotNull] SqlServerParser.Execute_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_statement_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExecute_statement_arg([NotNull] SqlServerParser.Execute_statement_argContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_statement_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExecute_statement_arg([NotNull] SqlServerParser.Execute_statement_argContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_var_string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExecute_var_string([NotNull] SqlServerParser.Execute_var_stringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_var_string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExecute_var_string([NotNull] SqlServerParser.Execute_var_stringContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.security_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSecurity_statement([NotNull] SqlServerParser.Security_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.security_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSecurity_statement([NotNull] SqlServerParser.Security_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.set_statment"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSet_statment([NotNull] SqlServerParser.Set_statmentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.set_statment"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSet_statment([NotNull] SqlServerParser.Set_statmentContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.transaction_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTransaction_statement([NotNull] SqlServerParser.Transaction_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.transaction_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTransaction_statement([NotNull] SqlServerParser.Transaction_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.go_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGo_statement([NotNull] SqlServerParser.Go_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.go_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGo_statement([NotNull] SqlServerParser.Go_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.use_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUse_statement([NotNull] SqlServerParser.Use_statementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.use_statement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUse_statement([NotNull] SqlServerParser.Use_statementContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExecute_clause([NotNull] SqlServerParser.Execute_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExecute_clause([NotNull] SqlServerParser.Execute_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_local"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDeclare_local([NotNull] SqlServerParser.Declare_localContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_local"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDeclare_local([NotNull] SqlServerParser.Declare_localContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_type_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_type_definition([NotNull] SqlServerParser.Table_type_definitionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_type_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_type_definition([NotNull] SqlServerParser.Table_type_definitionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_def_table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_def_table_constraint([NotNull] SqlServerParser.Column_def_table_constraintContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_def_table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_def_table_constraint([NotNull] SqlServerParser.Column_def_table_constraintContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_definition([NotNull] SqlServerParser.Column_definitionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_definition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_definition([NotNull] SqlServerParser.Column_definitionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_constraint([NotNull] SqlServerParser.Column_constraintContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_constraint([NotNull] SqlServerParser.Column_constraintContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_constraint([NotNull] SqlServerParser.Table_constraintContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_constraint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_constraint([NotNull] SqlServerParser.Table_constraintContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_options"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIndex_options([NotNull] SqlServerParser.Index_optionsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_options"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIndex_options([NotNull] SqlServerParser.Index_optionsContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIndex_option([NotNull] SqlServerParser.Index_optionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIndex_option([NotNull] SqlServerParser.Index_optionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDeclare_cursor([NotNull] SqlServerParser.Declare_cursorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDeclare_cursor([NotNull] SqlServerParser.Declare_cursorContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_set_cursor_common"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDeclare_set_cursor_common([NotNull] SqlServerParser.Declare_set_cursor_commonContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_set_cursor_common"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDeclare_set_cursor_common([NotNull] SqlServerParser.Declare_set_cursor_commonContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.fetch_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFetch_cursor([NotNull] SqlServerParser.Fetch_cursorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.fetch_cursor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFetch_cursor([NotNull] SqlServerParser.Fetch_cursorContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.set_special"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSet_special([NotNull] SqlServerParser.Set_specialContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.set_special"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSet_special([NotNull] SqlServerParser.Set_specialContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>binary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBinary_operator_expression([NotNull] SqlServerParser.Binary_operator_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>binary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBinary_operator_expression([NotNull] SqlServerParser.Binary_operator_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>primitive_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPrimitive_expression([NotNull] SqlServerParser.Primitive_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>primitive_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPrimitive_expression([NotNull] SqlServerParser.Primitive_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>bracket_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBracket_expression([NotNull] SqlServerParser.Bracket_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>bracket_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBracket_expression([NotNull] SqlServerParser.Bracket_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>unary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnary_operator_expression([NotNull] SqlServerParser.Unary_operator_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>unary_operator_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnary_operator_expression([NotNull] SqlServerParser.Unary_operator_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>function_call_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunction_call_expression([NotNull] SqlServerParser.Function_call_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>function_call_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunction_call_expression([NotNull] SqlServerParser.Function_call_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>case_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCase_expression([NotNull] SqlServerParser.Case_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>case_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCase_expression([NotNull] SqlServerParser.Case_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>column_ref_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_ref_expression([NotNull] SqlServerParser.Column_ref_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>column_ref_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_ref_expression([NotNull] SqlServerParser.Column_ref_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>aggregate_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregate_windowed_function_expression([NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>aggregate_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregate_windowed_function_expression([NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>subquery_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSubquery_expression([NotNull] SqlServerParser.Subquery_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>subquery_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSubquery_expression([NotNull] SqlServerParser.Subquery_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>over_clause_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOver_clause_expression([NotNull] SqlServerParser.Over_clause_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>over_clause_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOver_clause_expression([NotNull] SqlServerParser.Over_clause_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>ranking_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRanking_windowed_function_expression([NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>ranking_windowed_function_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRanking_windowed_function_expression([NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by the <c>constant_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstant_expression([NotNull] SqlServerParser.Constant_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by the <c>constant_expression</c>
	/// labeled alternative in <see cref="SqlServerParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstant_expression([NotNull] SqlServerParser.Constant_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.subquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSubquery([NotNull] SqlServerParser.SubqueryContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.subquery"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSubquery([NotNull] SqlServerParser.SubqueryContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.dml_table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDml_table_source([NotNull] SqlServerParser.Dml_table_sourceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.dml_table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDml_table_source([NotNull] SqlServerParser.Dml_table_sourceContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.with_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWith_expression([NotNull] SqlServerParser.With_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.with_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWith_expression([NotNull] SqlServerParser.With_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.common_table_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCommon_table_expression([NotNull] SqlServerParser.Common_table_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.common_table_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCommon_table_expression([NotNull] SqlServerParser.Common_table_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.update_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUpdate_elem([NotNull] SqlServerParser.Update_elemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.update_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUpdate_elem([NotNull] SqlServerParser.Update_elemContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_list([NotNull] SqlServerParser.Search_condition_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_list([NotNull] SqlServerParser.Search_condition_listContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition([NotNull] SqlServerParser.Search_conditionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition([NotNull] SqlServerParser.Search_conditionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_or"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_or([NotNull] SqlServerParser.Search_condition_orContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_or"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_or([NotNull] SqlServerParser.Search_condition_orContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_not"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSearch_condition_not([NotNull] SqlServerParser.Search_condition_notContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_not"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSearch_condition_not([NotNull] SqlServerParser.Search_condition_notContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.predicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPredicate([NotNull] SqlServerParser.PredicateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.predicate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPredicate([NotNull] SqlServerParser.PredicateContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.query_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuery_expression([NotNull] SqlServerParser.Query_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.query_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuery_expression([NotNull] SqlServerParser.Query_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.union"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnion([NotNull] SqlServerParser.UnionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.union"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnion([NotNull] SqlServerParser.UnionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.query_specification"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuery_specification([NotNull] SqlServerParser.Query_specificationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.query_specification"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuery_specification([NotNull] SqlServerParser.Query_specificationContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.order_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOrder_by_clause([NotNull] SqlServerParser.Order_by_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.order_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOrder_by_clause([NotNull] SqlServerParser.Order_by_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.for_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFor_clause([NotNull] SqlServerParser.For_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.for_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFor_clause([NotNull] SqlServerParser.For_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.xml_common_directives"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterXml_common_directives([NotNull] SqlServerParser.Xml_common_directivesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.xml_common_directives"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitXml_common_directives([NotNull] SqlServerParser.Xml_common_directivesContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.order_by_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOrder_by_expression([NotNull] SqlServerParser.Order_by_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.order_by_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOrder_by_expression([NotNull] SqlServerParser.Order_by_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.group_by_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGroup_by_item([NotNull] SqlServerParser.Group_by_itemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.group_by_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGroup_by_item([NotNull] SqlServerParser.Group_by_itemContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.option_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOption_clause([NotNull] SqlServerParser.Option_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.option_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOption_clause([NotNull] SqlServerParser.Option_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOption([NotNull] SqlServerParser.OptionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOption([NotNull] SqlServerParser.OptionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.optimize_for_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOptimize_for_arg([NotNull] SqlServerParser.Optimize_for_argContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.optimize_for_arg"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOptimize_for_arg([NotNull] SqlServerParser.Optimize_for_argContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_list([NotNull] SqlServerParser.Select_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_list([NotNull] SqlServerParser.Select_listContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSelect_list_elem([NotNull] SqlServerParser.Select_list_elemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_list_elem"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSelect_list_elem([NotNull] SqlServerParser.Select_list_elemContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.partition_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPartition_by_clause([NotNull] SqlServerParser.Partition_by_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.partition_by_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPartition_by_clause([NotNull] SqlServerParser.Partition_by_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source([NotNull] SqlServerParser.Table_sourceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source([NotNull] SqlServerParser.Table_sourceContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source_item_joined"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source_item_joined([NotNull] SqlServerParser.Table_source_item_joinedContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source_item_joined"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source_item_joined([NotNull] SqlServerParser.Table_source_item_joinedContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_source_item([NotNull] SqlServerParser.Table_source_itemContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source_item"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_source_item([NotNull] SqlServerParser.Table_source_itemContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.join_part"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterJoin_part([NotNull] SqlServerParser.Join_partContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.join_part"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitJoin_part([NotNull] SqlServerParser.Join_partContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_name_with_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_name_with_hint([NotNull] SqlServerParser.Table_name_with_hintContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_name_with_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_name_with_hint([NotNull] SqlServerParser.Table_name_with_hintContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.rowset_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRowset_function([NotNull] SqlServerParser.Rowset_functionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.rowset_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRowset_function([NotNull] SqlServerParser.Rowset_functionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.bulk_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBulk_option([NotNull] SqlServerParser.Bulk_optionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.bulk_option"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBulk_option([NotNull] SqlServerParser.Bulk_optionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.derived_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDerived_table([NotNull] SqlServerParser.Derived_tableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.derived_table"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDerived_table([NotNull] SqlServerParser.Derived_tableContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.function_call"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunction_call([NotNull] SqlServerParser.Function_callContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.function_call"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunction_call([NotNull] SqlServerParser.Function_callContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.as_table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAs_table_alias([NotNull] SqlServerParser.As_table_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.as_table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAs_table_alias([NotNull] SqlServerParser.As_table_aliasContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_alias([NotNull] SqlServerParser.Table_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_alias([NotNull] SqlServerParser.Table_aliasContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.with_table_hints"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWith_table_hints([NotNull] SqlServerParser.With_table_hintsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.with_table_hints"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWith_table_hints([NotNull] SqlServerParser.With_table_hintsContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_hint([NotNull] SqlServerParser.Table_hintContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_hint"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_hint([NotNull] SqlServerParser.Table_hintContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIndex_value([NotNull] SqlServerParser.Index_valueContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIndex_value([NotNull] SqlServerParser.Index_valueContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_alias_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_alias_list([NotNull] SqlServerParser.Column_alias_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_alias_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_alias_list([NotNull] SqlServerParser.Column_alias_listContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_alias([NotNull] SqlServerParser.Column_aliasContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_alias"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_alias([NotNull] SqlServerParser.Column_aliasContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_value_constructor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_value_constructor([NotNull] SqlServerParser.Table_value_constructorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_value_constructor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_value_constructor([NotNull] SqlServerParser.Table_value_constructorContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression_list([NotNull] SqlServerParser.Expression_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.expression_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression_list([NotNull] SqlServerParser.Expression_listContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.case_expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCase_expr([NotNull] SqlServerParser.Case_exprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.case_expr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCase_expr([NotNull] SqlServerParser.Case_exprContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRanking_windowed_function([NotNull] SqlServerParser.Ranking_windowed_functionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRanking_windowed_function([NotNull] SqlServerParser.Ranking_windowed_functionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregate_windowed_function([NotNull] SqlServerParser.Aggregate_windowed_functionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregate_windowed_function([NotNull] SqlServerParser.Aggregate_windowed_functionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.all_distinct_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAll_distinct_expression([NotNull] SqlServerParser.All_distinct_expressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.all_distinct_expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAll_distinct_expression([NotNull] SqlServerParser.All_distinct_expressionContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.over_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOver_clause([NotNull] SqlServerParser.Over_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.over_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOver_clause([NotNull] SqlServerParser.Over_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.row_or_range_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRow_or_range_clause([NotNull] SqlServerParser.Row_or_range_clauseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.row_or_range_clause"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRow_or_range_clause([NotNull] SqlServerParser.Row_or_range_clauseContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_extent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWindow_frame_extent([NotNull] SqlServerParser.Window_frame_extentContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_extent"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWindow_frame_extent([NotNull] SqlServerParser.Window_frame_extentContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_bound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWindow_frame_bound([NotNull] SqlServerParser.Window_frame_boundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_bound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWindow_frame_bound([NotNull] SqlServerParser.Window_frame_boundContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_preceding"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWindow_frame_preceding([NotNull] SqlServerParser.Window_frame_precedingContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_preceding"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWindow_frame_preceding([NotNull] SqlServerParser.Window_frame_precedingContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_following"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterWindow_frame_following([NotNull] SqlServerParser.Window_frame_followingContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_following"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitWindow_frame_following([NotNull] SqlServerParser.Window_frame_followingContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.full_table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFull_table_name([NotNull] SqlServerParser.Full_table_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.full_table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFull_table_name([NotNull] SqlServerParser.Full_table_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTable_name([NotNull] SqlServerParser.Table_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTable_name([NotNull] SqlServerParser.Table_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.view_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterView_name([NotNull] SqlServerParser.View_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.view_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitView_name([NotNull] SqlServerParser.View_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.func_proc_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFunc_proc_name([NotNull] SqlServerParser.Func_proc_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.func_proc_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFunc_proc_name([NotNull] SqlServerParser.Func_proc_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ddl_object"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDdl_object([NotNull] SqlServerParser.Ddl_objectContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ddl_object"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDdl_object([NotNull] SqlServerParser.Ddl_objectContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.full_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFull_column_name([NotNull] SqlServerParser.Full_column_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.full_column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFull_column_name([NotNull] SqlServerParser.Full_column_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_name_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_name_list([NotNull] SqlServerParser.Column_name_listContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_name_list"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_name_list([NotNull] SqlServerParser.Column_name_listContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterColumn_name([NotNull] SqlServerParser.Column_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitColumn_name([NotNull] SqlServerParser.Column_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.cursor_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterCursor_name([NotNull] SqlServerParser.Cursor_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.cursor_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitCursor_name([NotNull] SqlServerParser.Cursor_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.on_off"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterOn_off([NotNull] SqlServerParser.On_offContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.on_off"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitOn_off([NotNull] SqlServerParser.On_offContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.clustered"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterClustered([NotNull] SqlServerParser.ClusteredContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.clustered"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitClustered([NotNull] SqlServerParser.ClusteredContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.null_notnull"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNull_notnull([NotNull] SqlServerParser.Null_notnullContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.null_notnull"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNull_notnull([NotNull] SqlServerParser.Null_notnullContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.scalar_function_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterScalar_function_name([NotNull] SqlServerParser.Scalar_function_nameContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.scalar_function_name"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitScalar_function_name([NotNull] SqlServerParser.Scalar_function_nameContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.data_type"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterData_type([NotNull] SqlServerParser.Data_typeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.data_type"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitData_type([NotNull] SqlServerParser.Data_typeContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.default_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDefault_value([NotNull] SqlServerParser.Default_valueContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.default_value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDefault_value([NotNull] SqlServerParser.Default_valueContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstant([NotNull] SqlServerParser.ConstantContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.constant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstant([NotNull] SqlServerParser.ConstantContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.number"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNumber([NotNull] SqlServerParser.NumberContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.number"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNumber([NotNull] SqlServerParser.NumberContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.sign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSign([NotNull] SqlServerParser.SignContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.sign"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSign([NotNull] SqlServerParser.SignContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterId([NotNull] SqlServerParser.IdContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitId([NotNull] SqlServerParser.IdContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.simple_id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimple_id([NotNull] SqlServerParser.Simple_idContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.simple_id"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimple_id([NotNull] SqlServerParser.Simple_idContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.comparison_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterComparison_operator([NotNull] SqlServerParser.Comparison_operatorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.comparison_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitComparison_operator([NotNull] SqlServerParser.Comparison_operatorContext context);

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.assignment_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAssignment_operator([NotNull] SqlServerParser.Assignment_operatorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.assignment_operator"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAssignment_operator([NotNull] SqlServerParser.Assignment_operatorContext context);
}
} // namespace Telrario.Antlr.Grammars.SqlServer
