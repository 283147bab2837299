using IErrorNode = Antlr4.Runtime.Tree.IErrorNode;
using IToken = Antlr4.Runtime.IToken;
using ITerminalNode = Antlr4.Runtime.Tree.ITerminalNode;
using NotNullAttribute = Antlr4.Runtime.Misc.NotNullAttribute;
using ParserRuleContext = Antlr4.Runtime.ParserRuleContext;

namespace Telrario.Antlr.Grammars.SqlServer {
/// <summary>
/// This class provides an empty implementation of <see cref="ISqlServerListener"/>,
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7.2")]
[System.CLSCompliant(false)]
public class SqlServerBaseListener : ISqlServerListener, Antlr4.Runtime.Tree.IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.tsql_file"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTsql_file([NotNull] SqlServerParser.Tsql_fileContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.tsql_file"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTsql_file([NotNull] SqlServerParser.Tsql_fileContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.sql_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSql_clause([NotNull] SqlServerParser.Sql_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.sql_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSql_clause([NotNull] SqlServerParser.Sql_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.dml_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDml_clause([NotNull] SqlServerParser.Dml_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.dml_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ddl_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDdl_clause([NotNull] SqlServerParser.Ddl_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ddl_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDdl_clause([NotNull] SqlServerParser.Ddl_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.begin_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBegin_statement([NotNull] SqlServerParser.Begin_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.begin_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBegin_statement([NotNull] SqlServerParser.Begin_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.break_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBreak_statement([NotNull] SqlServerParser.Break_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.break_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBreak_statement([NotNull] SqlServerParser.Break_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.continue_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterContinue_statement([NotNull] SqlServerParser.Continue_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.continue_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitContinue_statement([NotNull] SqlServerParser.Continue_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.goto_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGoto_statement([NotNull] SqlServerParser.Goto_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.goto_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGoto_statement([NotNull] SqlServerParser.Goto_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.if_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIf_statement([NotNull] SqlServerParser.If_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.if_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIf_statement([NotNull] SqlServerParser.If_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.return_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterReturn_statement([NotNull] SqlServerParser.Return_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.return_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitReturn_statement([NotNull] SqlServerParser.Return_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.throw_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterThrow_statement([NotNull] SqlServerParser.Throw_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.throw_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitThrow_statement([NotNull] SqlServerParser.Throw_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.try_catch_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTry_catch_statement([NotNull] SqlServerParser.Try_catch_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.try_catch_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTry_catch_statement([NotNull] SqlServerParser.Try_catch_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.waitfor_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWaitfor_statement([NotNull] SqlServerParser.Waitfor_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.waitfor_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWaitfor_statement([NotNull] SqlServerParser.Waitfor_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.while_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWhile_statement([NotNull] SqlServerParser.While_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.while_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWhile_statement([NotNull] SqlServerParser.While_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.print_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPrint_statement([NotNull] SqlServerParser.Print_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.print_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPrint_statement([NotNull] SqlServerParser.Print_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.raiseerror_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRaiseerror_statement([NotNull] SqlServerParser.Raiseerror_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.raiseerror_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRaiseerror_statement([NotNull] SqlServerParser.Raiseerror_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.another_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAnother_statement([NotNull] SqlServerParser.Another_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.another_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAnother_statement([NotNull] SqlServerParser.Another_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.delete_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDelete_statement([NotNull] SqlServerParser.Delete_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.delete_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDelete_statement([NotNull] SqlServerParser.Delete_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.insert_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterInsert_statement([NotNull] SqlServerParser.Insert_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.insert_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitInsert_statement([NotNull] SqlServerParser.Insert_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_statement([NotNull] SqlServerParser.Select_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_statement([NotNull] SqlServerParser.Select_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.update_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUpdate_statement([NotNull] SqlServerParser.Update_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.update_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUpdate_statement([NotNull] SqlServerParser.Update_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOutput_clause([NotNull] SqlServerParser.Output_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOutput_clause([NotNull] SqlServerParser.Output_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_dml_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOutput_dml_list_elem([NotNull] SqlServerParser.Output_dml_list_elemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_dml_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOutput_dml_list_elem([NotNull] SqlServerParser.Output_dml_list_elemContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.output_column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOutput_column_name([NotNull] SqlServerParser.Output_column_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.output_column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOutput_column_name([NotNull] SqlServerParser.Output_column_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_index"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCreate_index([NotNull] SqlServerParser.Create_indexContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_index"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCreate_index([NotNull] SqlServerParser.Create_indexContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_procedure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCreate_procedure([NotNull] SqlServerParser.Create_procedureContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_procedure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCreate_procedure([NotNull] SqlServerParser.Create_procedureContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.procedure_param"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterProcedure_param([NotNull] SqlServerParser.Procedure_paramContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.procedure_param"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitProcedure_param([NotNull] SqlServerParser.Procedure_paramContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.procedure_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterProcedure_option([NotNull] SqlServerParser.Procedure_optionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.procedure_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitProcedure_option([NotNull] SqlServerParser.Procedure_optionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_statistics"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCreate_statistics([NotNull] SqlServerParser.Create_statisticsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_statistics"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCreate_statistics([NotNull] SqlServerParser.Create_statisticsContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCreate_table([NotNull] SqlServerParser.Create_tableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCreate_table([NotNull] SqlServerParser.Create_tableContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.create_view"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCreate_view([NotNull] SqlServerParser.Create_viewContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.create_view"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCreate_view([NotNull] SqlServerParser.Create_viewContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.view_attribute"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterView_attribute([NotNull] SqlServerParser.View_attributeContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.view_attribute"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitView_attribute([NotNull] SqlServerParser.View_attributeContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.alter_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAlter_table([NotNull] SqlServerParser.Alter_tableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.alter_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAlter_table([NotNull] SqlServerParser.Alter_tableContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.alter_database"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAlter_database([NotNull] SqlServerParser.Alter_databaseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.alter_database"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAlter_database([NotNull] SqlServerParser.Alter_databaseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.database_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDatabase_option([NotNull] SqlServerParser.Database_optionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.database_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDatabase_option([NotNull] SqlServerParser.Database_optionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_index"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrop_index([NotNull] SqlServerParser.Drop_indexContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_index"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrop_index([NotNull] SqlServerParser.Drop_indexContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_procedure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrop_procedure([NotNull] SqlServerParser.Drop_procedureContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_procedure"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrop_procedure([NotNull] SqlServerParser.Drop_procedureContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_statistics"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrop_statistics([NotNull] SqlServerParser.Drop_statisticsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_statistics"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrop_statistics([NotNull] SqlServerParser.Drop_statisticsContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrop_table([NotNull] SqlServerParser.Drop_tableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrop_table([NotNull] SqlServerParser.Drop_tableContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.drop_view"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDrop_view([NotNull] SqlServerParser.Drop_viewContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.drop_view"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDrop_view([NotNull] SqlServerParser.Drop_viewContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.rowset_function_limited"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRowset_function_limited([NotNull] SqlServerParser.Rowset_function_limitedContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.rowset_function_limited"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRowset_function_limited([NotNull] SqlServerParser.Rowset_function_limitedContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.openquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOpenquery([NotNull] SqlServerParser.OpenqueryContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.openquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOpenquery([NotNull] SqlServerParser.OpenqueryContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.opendatasource"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOpendatasource([NotNull] SqlServerParser.OpendatasourceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.opendatasource"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOpendatasource([NotNull] SqlServerParser.OpendatasourceContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDeclare_statement([NotNull] SqlServerParser.Declare_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDeclare_statement([NotNull] SqlServerParser.Declare_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.cursor_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCursor_statement([NotNull] SqlServerParser.Cursor_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.cursor_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCursor_statement([NotNull] SqlServerParser.Cursor_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExecute_statement([NotNull] SqlServerParser.Execute_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExecute_statement([NotNull] SqlServerParser.Execute_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_statement_arg"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExecute_statement_arg([NotNull] SqlServerParser.Execute_statement_argContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_statement_arg"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExecute_statement_arg([NotNull] SqlServerParser.Execute_statement_argContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_var_string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExecute_var_string([NotNull] SqlServerParser.Execute_var_stringContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_var_string"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExecute_var_string([NotNull] SqlServerParser.Execute_var_stringContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.security_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSecurity_statement([NotNull] SqlServerParser.Security_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.security_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSecurity_statement([NotNull] SqlServerParser.Security_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.set_statment"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSet_statment([NotNull] SqlServerParser.Set_statmentContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.set_statment"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSet_statment([NotNull] SqlServerParser.Set_statmentContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.transaction_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTransaction_statement([NotNull] SqlServerParser.Transaction_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.transaction_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTransaction_statement([NotNull] SqlServerParser.Transaction_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.go_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGo_statement([NotNull] SqlServerParser.Go_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.go_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGo_statement([NotNull] SqlServerParser.Go_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.use_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUse_statement([NotNull] SqlServerParser.Use_statementContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.use_statement"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUse_statement([NotNull] SqlServerParser.Use_statementContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.execute_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExecute_clause([NotNull] SqlServerParser.Execute_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.execute_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExecute_clause([NotNull] SqlServerParser.Execute_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_local"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDeclare_local([NotNull] SqlServerParser.Declare_localContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_local"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDeclare_local([NotNull] SqlServerParser.Declare_localContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_type_definition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_type_definition([NotNull] SqlServerParser.Table_type_definitionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_type_definition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_type_definition([NotNull] SqlServerParser.Table_type_definitionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_def_table_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_def_table_constraint([NotNull] SqlServerParser.Column_def_table_constraintContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_def_table_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_def_table_constraint([NotNull] SqlServerParser.Column_def_table_constraintContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_definition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_definition([NotNull] SqlServerParser.Column_definitionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_definition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_definition([NotNull] SqlServerParser.Column_definitionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_constraint([NotNull] SqlServerParser.Column_constraintContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_constraint([NotNull] SqlServerParser.Column_constraintContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_constraint([NotNull] SqlServerParser.Table_constraintContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_constraint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_constraint([NotNull] SqlServerParser.Table_constraintContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_options"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIndex_options([NotNull] SqlServerParser.Index_optionsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_options"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIndex_options([NotNull] SqlServerParser.Index_optionsContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIndex_option([NotNull] SqlServerParser.Index_optionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIndex_option([NotNull] SqlServerParser.Index_optionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_cursor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDeclare_cursor([NotNull] SqlServerParser.Declare_cursorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_cursor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDeclare_cursor([NotNull] SqlServerParser.Declare_cursorContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.declare_set_cursor_common"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDeclare_set_cursor_common([NotNull] SqlServerParser.Declare_set_cursor_commonContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.declare_set_cursor_common"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDeclare_set_cursor_common([NotNull] SqlServerParser.Declare_set_cursor_commonContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.fetch_cursor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFetch_cursor([NotNull] SqlServerParser.Fetch_cursorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.fetch_cursor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFetch_cursor([NotNull] SqlServerParser.Fetch_cursorContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.set_special"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSet_special([NotNull] SqlServerParser.Set_specialContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.set_special"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSet_special([NotNull] SqlServerParser.Set_specialContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.binary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBinary_operator_expression([NotNull] SqlServerParser.Binary_operator_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.binary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBinary_operator_expression([NotNull] SqlServerParser.Binary_operator_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.primitive_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPrimitive_expression([NotNull] SqlServerParser.Primitive_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.primitive_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPrimitive_expression([NotNull] SqlServerParser.Primitive_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.bracket_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBracket_expression([NotNull] SqlServerParser.Bracket_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.bracket_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBracket_expression([NotNull] SqlServerParser.Bracket_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.unary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUnary_operator_expression([NotNull] SqlServerParser.Unary_operator_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.unary_operator_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUnary_operator_expression([NotNull] SqlServerParser.Unary_operator_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.function_call_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunction_call_expression([NotNull] SqlServerParser.Function_call_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.function_call_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunction_call_expression([NotNull] SqlServerParser.Function_call_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.case_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCase_expression([NotNull] SqlServerParser.Case_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.case_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCase_expression([NotNull] SqlServerParser.Case_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_ref_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_ref_expression([NotNull] SqlServerParser.Column_ref_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_ref_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_ref_expression([NotNull] SqlServerParser.Column_ref_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAggregate_windowed_function_expression([NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAggregate_windowed_function_expression([NotNull] SqlServerParser.Aggregate_windowed_function_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.subquery_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSubquery_expression([NotNull] SqlServerParser.Subquery_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.subquery_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSubquery_expression([NotNull] SqlServerParser.Subquery_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.over_clause_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOver_clause_expression([NotNull] SqlServerParser.Over_clause_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.over_clause_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOver_clause_expression([NotNull] SqlServerParser.Over_clause_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRanking_windowed_function_expression([NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRanking_windowed_function_expression([NotNull] SqlServerParser.Ranking_windowed_function_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.constant_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstant_expression([NotNull] SqlServerParser.Constant_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.constant_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstant_expression([NotNull] SqlServerParser.Constant_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.subquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSubquery([NotNull] SqlServerParser.SubqueryContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.subquery"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSubquery([NotNull] SqlServerParser.SubqueryContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.dml_table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDml_table_source([NotNull] SqlServerParser.Dml_table_sourceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.dml_table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDml_table_source([NotNull] SqlServerParser.Dml_table_sourceContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.with_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWith_expression([NotNull] SqlServerParser.With_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.with_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWith_expression([NotNull] SqlServerParser.With_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.common_table_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCommon_table_expression([NotNull] SqlServerParser.Common_table_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.common_table_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCommon_table_expression([NotNull] SqlServerParser.Common_table_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.update_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUpdate_elem([NotNull] SqlServerParser.Update_elemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.update_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUpdate_elem([NotNull] SqlServerParser.Update_elemContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_list([NotNull] SqlServerParser.Search_condition_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_list([NotNull] SqlServerParser.Search_condition_listContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition([NotNull] SqlServerParser.Search_conditionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition([NotNull] SqlServerParser.Search_conditionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_or"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_or([NotNull] SqlServerParser.Search_condition_orContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_or"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_or([NotNull] SqlServerParser.Search_condition_orContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.search_condition_not"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSearch_condition_not([NotNull] SqlServerParser.Search_condition_notContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.search_condition_not"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSearch_condition_not([NotNull] SqlServerParser.Search_condition_notContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPredicate([NotNull] SqlServerParser.PredicateContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.predicate"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPredicate([NotNull] SqlServerParser.PredicateContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.query_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterQuery_expression([NotNull] SqlServerParser.Query_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.query_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitQuery_expression([NotNull] SqlServerParser.Query_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.union"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterUnion([NotNull] SqlServerParser.UnionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.union"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitUnion([NotNull] SqlServerParser.UnionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.query_specification"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterQuery_specification([NotNull] SqlServerParser.Query_specificationContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.query_specification"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitQuery_specification([NotNull] SqlServerParser.Query_specificationContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.order_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrder_by_clause([NotNull] SqlServerParser.Order_by_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.order_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrder_by_clause([NotNull] SqlServerParser.Order_by_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.for_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFor_clause([NotNull] SqlServerParser.For_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.for_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFor_clause([NotNull] SqlServerParser.For_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.xml_common_directives"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterXml_common_directives([NotNull] SqlServerParser.Xml_common_directivesContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.xml_common_directives"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitXml_common_directives([NotNull] SqlServerParser.Xml_common_directivesContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.order_by_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOrder_by_expression([NotNull] SqlServerParser.Order_by_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.order_by_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOrder_by_expression([NotNull] SqlServerParser.Order_by_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.group_by_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterGroup_by_item([NotNull] SqlServerParser.Group_by_itemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.group_by_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitGroup_by_item([NotNull] SqlServerParser.Group_by_itemContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.option_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOption_clause([NotNull] SqlServerParser.Option_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.option_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOption_clause([NotNull] SqlServerParser.Option_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOption([NotNull] SqlServerParser.OptionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOption([NotNull] SqlServerParser.OptionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.optimize_for_arg"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOptimize_for_arg([NotNull] SqlServerParser.Optimize_for_argContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.optimize_for_arg"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOptimize_for_arg([NotNull] SqlServerParser.Optimize_for_argContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_list([NotNull] SqlServerParser.Select_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_list([NotNull] SqlServerParser.Select_listContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.select_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSelect_list_elem([NotNull] SqlServerParser.Select_list_elemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.select_list_elem"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSelect_list_elem([NotNull] SqlServerParser.Select_list_elemContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.partition_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterPartition_by_clause([NotNull] SqlServerParser.Partition_by_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.partition_by_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitPartition_by_clause([NotNull] SqlServerParser.Partition_by_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source([NotNull] SqlServerParser.Table_sourceContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source([NotNull] SqlServerParser.Table_sourceContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source_item_joined"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source_item_joined([NotNull] SqlServerParser.Table_source_item_joinedContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source_item_joined"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source_item_joined([NotNull] SqlServerParser.Table_source_item_joinedContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_source_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_source_item([NotNull] SqlServerParser.Table_source_itemContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_source_item"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_source_item([NotNull] SqlServerParser.Table_source_itemContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.join_part"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterJoin_part([NotNull] SqlServerParser.Join_partContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.join_part"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitJoin_part([NotNull] SqlServerParser.Join_partContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_name_with_hint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_name_with_hint([NotNull] SqlServerParser.Table_name_with_hintContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_name_with_hint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_name_with_hint([NotNull] SqlServerParser.Table_name_with_hintContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.rowset_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRowset_function([NotNull] SqlServerParser.Rowset_functionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.rowset_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRowset_function([NotNull] SqlServerParser.Rowset_functionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.bulk_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterBulk_option([NotNull] SqlServerParser.Bulk_optionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.bulk_option"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitBulk_option([NotNull] SqlServerParser.Bulk_optionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.derived_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDerived_table([NotNull] SqlServerParser.Derived_tableContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.derived_table"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDerived_table([NotNull] SqlServerParser.Derived_tableContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.function_call"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunction_call([NotNull] SqlServerParser.Function_callContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.function_call"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunction_call([NotNull] SqlServerParser.Function_callContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.as_table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAs_table_alias([NotNull] SqlServerParser.As_table_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.as_table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAs_table_alias([NotNull] SqlServerParser.As_table_aliasContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_alias([NotNull] SqlServerParser.Table_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_alias([NotNull] SqlServerParser.Table_aliasContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.with_table_hints"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWith_table_hints([NotNull] SqlServerParser.With_table_hintsContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.with_table_hints"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWith_table_hints([NotNull] SqlServerParser.With_table_hintsContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_hint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_hint([NotNull] SqlServerParser.Table_hintContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_hint"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_hint([NotNull] SqlServerParser.Table_hintContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.index_value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterIndex_value([NotNull] SqlServerParser.Index_valueContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.index_value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitIndex_value([NotNull] SqlServerParser.Index_valueContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_alias_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_alias_list([NotNull] SqlServerParser.Column_alias_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_alias_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_alias_list([NotNull] SqlServerParser.Column_alias_listContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_alias([NotNull] SqlServerParser.Column_aliasContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_alias"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_alias([NotNull] SqlServerParser.Column_aliasContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_value_constructor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_value_constructor([NotNull] SqlServerParser.Table_value_constructorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_value_constructor"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_value_constructor([NotNull] SqlServerParser.Table_value_constructorContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.expression_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterExpression_list([NotNull] SqlServerParser.Expression_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.expression_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitExpression_list([NotNull] SqlServerParser.Expression_listContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.case_expr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCase_expr([NotNull] SqlServerParser.Case_exprContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.case_expr"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCase_expr([NotNull] SqlServerParser.Case_exprContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRanking_windowed_function([NotNull] SqlServerParser.Ranking_windowed_functionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ranking_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRanking_windowed_function([NotNull] SqlServerParser.Ranking_windowed_functionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAggregate_windowed_function([NotNull] SqlServerParser.Aggregate_windowed_functionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.aggregate_windowed_function"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAggregate_windowed_function([NotNull] SqlServerParser.Aggregate_windowed_functionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.all_distinct_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAll_distinct_expression([NotNull] SqlServerParser.All_distinct_expressionContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.all_distinct_expression"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAll_distinct_expression([NotNull] SqlServerParser.All_distinct_expressionContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.over_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOver_clause([NotNull] SqlServerParser.Over_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.over_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOver_clause([NotNull] SqlServerParser.Over_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.row_or_range_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterRow_or_range_clause([NotNull] SqlServerParser.Row_or_range_clauseContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.row_or_range_clause"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitRow_or_range_clause([NotNull] SqlServerParser.Row_or_range_clauseContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_extent"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWindow_frame_extent([NotNull] SqlServerParser.Window_frame_extentContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_extent"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWindow_frame_extent([NotNull] SqlServerParser.Window_frame_extentContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_bound"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWindow_frame_bound([NotNull] SqlServerParser.Window_frame_boundContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_bound"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWindow_frame_bound([NotNull] SqlServerParser.Window_frame_boundContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_preceding"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWindow_frame_preceding([NotNull] SqlServerParser.Window_frame_precedingContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_preceding"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWindow_frame_preceding([NotNull] SqlServerParser.Window_frame_precedingContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.window_frame_following"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterWindow_frame_following([NotNull] SqlServerParser.Window_frame_followingContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.window_frame_following"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitWindow_frame_following([NotNull] SqlServerParser.Window_frame_followingContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.full_table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFull_table_name([NotNull] SqlServerParser.Full_table_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.full_table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFull_table_name([NotNull] SqlServerParser.Full_table_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterTable_name([NotNull] SqlServerParser.Table_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.table_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitTable_name([NotNull] SqlServerParser.Table_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.view_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterView_name([NotNull] SqlServerParser.View_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.view_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitView_name([NotNull] SqlServerParser.View_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.func_proc_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFunc_proc_name([NotNull] SqlServerParser.Func_proc_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.func_proc_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFunc_proc_name([NotNull] SqlServerParser.Func_proc_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.ddl_object"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDdl_object([NotNull] SqlServerParser.Ddl_objectContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.ddl_object"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDdl_object([NotNull] SqlServerParser.Ddl_objectContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.full_column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterFull_column_name([NotNull] SqlServerParser.Full_column_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.full_column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitFull_column_name([NotNull] SqlServerParser.Full_column_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_name_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_name_list([NotNull] SqlServerParser.Column_name_listContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_name_list"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_name_list([NotNull] SqlServerParser.Column_name_listContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterColumn_name([NotNull] SqlServerParser.Column_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.column_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitColumn_name([NotNull] SqlServerParser.Column_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.cursor_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterCursor_name([NotNull] SqlServerParser.Cursor_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.cursor_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitCursor_name([NotNull] SqlServerParser.Cursor_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.on_off"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterOn_off([NotNull] SqlServerParser.On_offContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.on_off"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitOn_off([NotNull] SqlServerParser.On_offContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.clustered"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterClustered([NotNull] SqlServerParser.ClusteredContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.clustered"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitClustered([NotNull] SqlServerParser.ClusteredContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.null_notnull"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNull_notnull([NotNull] SqlServerParser.Null_notnullContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.null_notnull"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNull_notnull([NotNull] SqlServerParser.Null_notnullContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.scalar_function_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterScalar_function_name([NotNull] SqlServerParser.Scalar_function_nameContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.scalar_function_name"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitScalar_function_name([NotNull] SqlServerParser.Scalar_function_nameContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.data_type"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterData_type([NotNull] SqlServerParser.Data_typeContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.data_type"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitData_type([NotNull] SqlServerParser.Data_typeContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.default_value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterDefault_value([NotNull] SqlServerParser.Default_valueContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.default_value"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitDefault_value([NotNull] SqlServerParser.Default_valueContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.constant"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterConstant([NotNull] SqlServerParser.ConstantContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.constant"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitConstant([NotNull] SqlServerParser.ConstantContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.number"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterNumber([NotNull] SqlServerParser.NumberContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.number"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitNumber([NotNull] SqlServerParser.NumberContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.sign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSign([NotNull] SqlServerParser.SignContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.sign"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSign([NotNull] SqlServerParser.SignContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterId([NotNull] SqlServerParser.IdContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitId([NotNull] SqlServerParser.IdContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.simple_id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterSimple_id([NotNull] SqlServerParser.Simple_idContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.simple_id"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitSimple_id([NotNull] SqlServerParser.Simple_idContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.comparison_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterComparison_operator([NotNull] SqlServerParser.Comparison_operatorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.comparison_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitComparison_operator([NotNull] SqlServerParser.Comparison_operatorContext context) { }

	/// <summary>
	/// Enter a parse tree produced by <see cref="SqlServerParser.assignment_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void EnterAssignment_operator([NotNull] SqlServerParser.Assignment_operatorContext context) { }
	/// <summary>
	/// Exit a parse tree produced by <see cref="SqlServerParser.assignment_operator"/>.
	/// <para>The default implementation does nothing.</para>
	/// </summary>
	/// <param name="context">The parse tree.</param>
	public virtual void ExitAssignment_operator([NotNull] SqlServerParser.Assignment_operatorContext context) { }

	/// <inheritdoc/>
	/// <para>The default implementation does nothing.</para>
	public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <para>The default implementation does nothing.</para>
	public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
	/// <inheritdoc/>
	/// <para>The default implementation does nothing.</para>
	public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
	/// <inheritdoc/>
	/// <para>The default implementation does nothing.</para>
	public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
}
