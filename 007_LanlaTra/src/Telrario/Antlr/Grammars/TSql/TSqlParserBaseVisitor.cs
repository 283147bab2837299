using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

using System;
using System.Runtime.CompilerServices;
using Antlr4.Runtime.Atn;
using DFA = Antlr4.Runtime.Dfa.DFA;
using Antlr4.Runtime.Sharpen;

namespace Telrario.Antlr.Grammars.TSql {
/// <summary>
/// This class defines the default implementation of the
/// {@link ITSqlParserVisitor} interface: every visit method visits the children of the given node.
/// </summary>
/// <typeparam name="Result">The return type of the visit operation.</typeparam>
[System.CLSCompliant(false)]
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.7.2")]
public class TSqlParserBaseVisitor<Result> : AbstractParseTreeVisitor<Result>, ITSqlParserVisitor<Result> {
	/// <summary>Visit a parse tree produced by {@link TSqlParser#tsql_file}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTsql_file([NotNull] TSqlParser.Tsql_fileContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#batch}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBatch([NotNull] TSqlParser.BatchContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#batch_level_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBatch_level_statement([NotNull] TSqlParser.Batch_level_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#sql_clauses}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSql_clauses([NotNull] TSqlParser.Sql_clausesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dml_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDml_clause([NotNull] TSqlParser.Dml_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ddl_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDdl_clause([NotNull] TSqlParser.Ddl_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_statement([NotNull] TSqlParser.Backup_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#cfl_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCfl_statement([NotNull] TSqlParser.Cfl_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#block_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBlock_statement([NotNull] TSqlParser.Block_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#break_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBreak_statement([NotNull] TSqlParser.Break_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#continue_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitContinue_statement([NotNull] TSqlParser.Continue_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#goto_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGoto_statement([NotNull] TSqlParser.Goto_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#return_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitReturn_statement([NotNull] TSqlParser.Return_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#if_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIf_statement([NotNull] TSqlParser.If_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#throw_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitThrow_statement([NotNull] TSqlParser.Throw_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#throw_error_number}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitThrow_error_number([NotNull] TSqlParser.Throw_error_numberContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#throw_message}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitThrow_message([NotNull] TSqlParser.Throw_messageContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#throw_state}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitThrow_state([NotNull] TSqlParser.Throw_stateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#try_catch_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTry_catch_statement([NotNull] TSqlParser.Try_catch_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#waitfor_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWaitfor_statement([NotNull] TSqlParser.Waitfor_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#while_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWhile_statement([NotNull] TSqlParser.While_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#print_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPrint_statement([NotNull] TSqlParser.Print_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#raiseerror_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRaiseerror_statement([NotNull] TSqlParser.Raiseerror_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#empty_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEmpty_statement([NotNull] TSqlParser.Empty_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#another_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnother_statement([NotNull] TSqlParser.Another_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_application_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_application_role([NotNull] TSqlParser.Alter_application_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_application_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_application_role([NotNull] TSqlParser.Create_application_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_aggregate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_aggregate([NotNull] TSqlParser.Drop_aggregateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_application_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_application_role([NotNull] TSqlParser.Drop_application_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly([NotNull] TSqlParser.Alter_assemblyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_start([NotNull] TSqlParser.Alter_assembly_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_clause([NotNull] TSqlParser.Alter_assembly_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_from_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_from_clause([NotNull] TSqlParser.Alter_assembly_from_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_from_clause_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_from_clause_start([NotNull] TSqlParser.Alter_assembly_from_clause_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_drop_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_drop_clause([NotNull] TSqlParser.Alter_assembly_drop_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_drop_multiple_files}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_drop_multiple_files([NotNull] TSqlParser.Alter_assembly_drop_multiple_filesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_drop}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_drop([NotNull] TSqlParser.Alter_assembly_dropContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_add_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_add_clause([NotNull] TSqlParser.Alter_assembly_add_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_asssembly_add_clause_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_asssembly_add_clause_start([NotNull] TSqlParser.Alter_asssembly_add_clause_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_client_file_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_client_file_clause([NotNull] TSqlParser.Alter_assembly_client_file_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_file_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_file_name([NotNull] TSqlParser.Alter_assembly_file_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_file_bits}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_file_bits([NotNull] TSqlParser.Alter_assembly_file_bitsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_as}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_as([NotNull] TSqlParser.Alter_assembly_asContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_with_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_with_clause([NotNull] TSqlParser.Alter_assembly_with_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_assembly_with}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_assembly_with([NotNull] TSqlParser.Alter_assembly_withContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#client_assembly_specifier}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClient_assembly_specifier([NotNull] TSqlParser.Client_assembly_specifierContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#assembly_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAssembly_option([NotNull] TSqlParser.Assembly_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#network_file_share}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNetwork_file_share([NotNull] TSqlParser.Network_file_shareContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#network_computer}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNetwork_computer([NotNull] TSqlParser.Network_computerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#network_file_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNetwork_file_start([NotNull] TSqlParser.Network_file_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#file_path}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFile_path([NotNull] TSqlParser.File_pathContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#file_directory_path_separator}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFile_directory_path_separator([NotNull] TSqlParser.File_directory_path_separatorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#local_file}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitLocal_file([NotNull] TSqlParser.Local_fileContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#local_drive}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitLocal_drive([NotNull] TSqlParser.Local_driveContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#multiple_local_files}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMultiple_local_files([NotNull] TSqlParser.Multiple_local_filesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#multiple_local_file_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMultiple_local_file_start([NotNull] TSqlParser.Multiple_local_file_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_assembly}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_assembly([NotNull] TSqlParser.Create_assemblyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_assembly}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_assembly([NotNull] TSqlParser.Drop_assemblyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_asymmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_asymmetric_key([NotNull] TSqlParser.Alter_asymmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_asymmetric_key_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_asymmetric_key_start([NotNull] TSqlParser.Alter_asymmetric_key_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#asymmetric_key_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAsymmetric_key_option([NotNull] TSqlParser.Asymmetric_key_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#asymmetric_key_option_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAsymmetric_key_option_start([NotNull] TSqlParser.Asymmetric_key_option_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#asymmetric_key_password_change_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAsymmetric_key_password_change_option([NotNull] TSqlParser.Asymmetric_key_password_change_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_asymmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_asymmetric_key([NotNull] TSqlParser.Create_asymmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_asymmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_asymmetric_key([NotNull] TSqlParser.Drop_asymmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_authorization}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_authorization([NotNull] TSqlParser.Alter_authorizationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#authorization_grantee}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAuthorization_grantee([NotNull] TSqlParser.Authorization_granteeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#entity_to}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEntity_to([NotNull] TSqlParser.Entity_toContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#colon_colon}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColon_colon([NotNull] TSqlParser.Colon_colonContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_authorization_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_authorization_start([NotNull] TSqlParser.Alter_authorization_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_authorization_for_sql_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_authorization_for_sql_database([NotNull] TSqlParser.Alter_authorization_for_sql_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_authorization_for_azure_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_authorization_for_azure_dw([NotNull] TSqlParser.Alter_authorization_for_azure_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_authorization_for_parallel_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_authorization_for_parallel_dw([NotNull] TSqlParser.Alter_authorization_for_parallel_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#class_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClass_type([NotNull] TSqlParser.Class_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#class_type_for_sql_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClass_type_for_sql_database([NotNull] TSqlParser.Class_type_for_sql_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#class_type_for_azure_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClass_type_for_azure_dw([NotNull] TSqlParser.Class_type_for_azure_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#class_type_for_parallel_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClass_type_for_parallel_dw([NotNull] TSqlParser.Class_type_for_parallel_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_availability_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_availability_group([NotNull] TSqlParser.Drop_availability_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_availability_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_availability_group([NotNull] TSqlParser.Alter_availability_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_availability_group_start}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_availability_group_start([NotNull] TSqlParser.Alter_availability_group_startContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_availability_group_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_availability_group_options([NotNull] TSqlParser.Alter_availability_group_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ip_v4_failover}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIp_v4_failover([NotNull] TSqlParser.Ip_v4_failoverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ip_v6_failover}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIp_v6_failover([NotNull] TSqlParser.Ip_v6_failoverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_broker_priority}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_broker_priority([NotNull] TSqlParser.Create_or_alter_broker_priorityContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_broker_priority}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_broker_priority([NotNull] TSqlParser.Drop_broker_priorityContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_certificate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_certificate([NotNull] TSqlParser.Alter_certificateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_column_encryption_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_column_encryption_key([NotNull] TSqlParser.Alter_column_encryption_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_column_encryption_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_column_encryption_key([NotNull] TSqlParser.Create_column_encryption_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_certificate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_certificate([NotNull] TSqlParser.Drop_certificateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_column_encryption_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_column_encryption_key([NotNull] TSqlParser.Drop_column_encryption_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_column_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_column_master_key([NotNull] TSqlParser.Drop_column_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_contract}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_contract([NotNull] TSqlParser.Drop_contractContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_credential}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_credential([NotNull] TSqlParser.Drop_credentialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_cryptograhic_provider}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_cryptograhic_provider([NotNull] TSqlParser.Drop_cryptograhic_providerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_database([NotNull] TSqlParser.Drop_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_database_audit_specification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_database_audit_specification([NotNull] TSqlParser.Drop_database_audit_specificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_database_encryption_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_database_encryption_key([NotNull] TSqlParser.Drop_database_encryption_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_database_scoped_credential}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_database_scoped_credential([NotNull] TSqlParser.Drop_database_scoped_credentialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_default}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_default([NotNull] TSqlParser.Drop_defaultContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_endpoint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_endpoint([NotNull] TSqlParser.Drop_endpointContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_external_data_source}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_external_data_source([NotNull] TSqlParser.Drop_external_data_sourceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_external_file_format}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_external_file_format([NotNull] TSqlParser.Drop_external_file_formatContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_external_library}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_external_library([NotNull] TSqlParser.Drop_external_libraryContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_external_resource_pool}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_external_resource_pool([NotNull] TSqlParser.Drop_external_resource_poolContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_external_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_external_table([NotNull] TSqlParser.Drop_external_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_event_notifications}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_event_notifications([NotNull] TSqlParser.Drop_event_notificationsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_event_session}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_event_session([NotNull] TSqlParser.Drop_event_sessionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_fulltext_catalog}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_fulltext_catalog([NotNull] TSqlParser.Drop_fulltext_catalogContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_fulltext_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_fulltext_index([NotNull] TSqlParser.Drop_fulltext_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_fulltext_stoplist}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_fulltext_stoplist([NotNull] TSqlParser.Drop_fulltext_stoplistContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_login}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_login([NotNull] TSqlParser.Drop_loginContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_master_key([NotNull] TSqlParser.Drop_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_message_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_message_type([NotNull] TSqlParser.Drop_message_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_partition_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_partition_function([NotNull] TSqlParser.Drop_partition_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_partition_scheme}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_partition_scheme([NotNull] TSqlParser.Drop_partition_schemeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_queue}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_queue([NotNull] TSqlParser.Drop_queueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_remote_service_binding}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_remote_service_binding([NotNull] TSqlParser.Drop_remote_service_bindingContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_resource_pool}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_resource_pool([NotNull] TSqlParser.Drop_resource_poolContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_db_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_db_role([NotNull] TSqlParser.Drop_db_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_route}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_route([NotNull] TSqlParser.Drop_routeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_rule}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_rule([NotNull] TSqlParser.Drop_ruleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_schema}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_schema([NotNull] TSqlParser.Drop_schemaContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_search_property_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_search_property_list([NotNull] TSqlParser.Drop_search_property_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_security_policy}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_security_policy([NotNull] TSqlParser.Drop_security_policyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_sequence}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_sequence([NotNull] TSqlParser.Drop_sequenceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_server_audit}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_server_audit([NotNull] TSqlParser.Drop_server_auditContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_server_audit_specification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_server_audit_specification([NotNull] TSqlParser.Drop_server_audit_specificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_server_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_server_role([NotNull] TSqlParser.Drop_server_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_service}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_service([NotNull] TSqlParser.Drop_serviceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_signature}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_signature([NotNull] TSqlParser.Drop_signatureContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_statistics_name_azure_dw_and_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_statistics_name_azure_dw_and_pdw([NotNull] TSqlParser.Drop_statistics_name_azure_dw_and_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_symmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_symmetric_key([NotNull] TSqlParser.Drop_symmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_synonym}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_synonym([NotNull] TSqlParser.Drop_synonymContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_user}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_user([NotNull] TSqlParser.Drop_userContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_workload_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_workload_group([NotNull] TSqlParser.Drop_workload_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_xml_schema_collection}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_xml_schema_collection([NotNull] TSqlParser.Drop_xml_schema_collectionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#disable_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDisable_trigger([NotNull] TSqlParser.Disable_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#enable_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEnable_trigger([NotNull] TSqlParser.Enable_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#lock_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitLock_table([NotNull] TSqlParser.Lock_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#truncate_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTruncate_table([NotNull] TSqlParser.Truncate_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_column_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_column_master_key([NotNull] TSqlParser.Create_column_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_credential}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_credential([NotNull] TSqlParser.Alter_credentialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_credential}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_credential([NotNull] TSqlParser.Create_credentialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_cryptographic_provider}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_cryptographic_provider([NotNull] TSqlParser.Alter_cryptographic_providerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_cryptographic_provider}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_cryptographic_provider([NotNull] TSqlParser.Create_cryptographic_providerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_event_notification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_event_notification([NotNull] TSqlParser.Create_event_notificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_event_session}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_event_session([NotNull] TSqlParser.Create_or_alter_event_sessionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#event_session_predicate_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEvent_session_predicate_expression([NotNull] TSqlParser.Event_session_predicate_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#event_session_predicate_factor}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEvent_session_predicate_factor([NotNull] TSqlParser.Event_session_predicate_factorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#event_session_predicate_leaf}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEvent_session_predicate_leaf([NotNull] TSqlParser.Event_session_predicate_leafContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_external_data_source}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_external_data_source([NotNull] TSqlParser.Alter_external_data_sourceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_external_library}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_external_library([NotNull] TSqlParser.Alter_external_libraryContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_external_library}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_external_library([NotNull] TSqlParser.Create_external_libraryContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_external_resource_pool}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_external_resource_pool([NotNull] TSqlParser.Alter_external_resource_poolContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_external_resource_pool}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_external_resource_pool([NotNull] TSqlParser.Create_external_resource_poolContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_fulltext_catalog}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_fulltext_catalog([NotNull] TSqlParser.Alter_fulltext_catalogContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_fulltext_catalog}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_fulltext_catalog([NotNull] TSqlParser.Create_fulltext_catalogContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_fulltext_stoplist}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_fulltext_stoplist([NotNull] TSqlParser.Alter_fulltext_stoplistContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_fulltext_stoplist}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_fulltext_stoplist([NotNull] TSqlParser.Create_fulltext_stoplistContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_login_sql_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_login_sql_server([NotNull] TSqlParser.Alter_login_sql_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_login_sql_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_login_sql_server([NotNull] TSqlParser.Create_login_sql_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_login_azure_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_login_azure_sql([NotNull] TSqlParser.Alter_login_azure_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_login_azure_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_login_azure_sql([NotNull] TSqlParser.Create_login_azure_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_login_azure_sql_dw_and_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_login_azure_sql_dw_and_pdw([NotNull] TSqlParser.Alter_login_azure_sql_dw_and_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_login_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_login_pdw([NotNull] TSqlParser.Create_login_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_master_key_sql_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_master_key_sql_server([NotNull] TSqlParser.Alter_master_key_sql_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_master_key_sql_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_master_key_sql_server([NotNull] TSqlParser.Create_master_key_sql_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_master_key_azure_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_master_key_azure_sql([NotNull] TSqlParser.Alter_master_key_azure_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_master_key_azure_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_master_key_azure_sql([NotNull] TSqlParser.Create_master_key_azure_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_message_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_message_type([NotNull] TSqlParser.Alter_message_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_partition_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_partition_function([NotNull] TSqlParser.Alter_partition_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_partition_scheme}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_partition_scheme([NotNull] TSqlParser.Alter_partition_schemeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_remote_service_binding}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_remote_service_binding([NotNull] TSqlParser.Alter_remote_service_bindingContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_remote_service_binding}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_remote_service_binding([NotNull] TSqlParser.Create_remote_service_bindingContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_resource_pool}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_resource_pool([NotNull] TSqlParser.Create_resource_poolContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_resource_governor}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_resource_governor([NotNull] TSqlParser.Alter_resource_governorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_db_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_db_role([NotNull] TSqlParser.Alter_db_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_db_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_db_role([NotNull] TSqlParser.Create_db_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_route}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_route([NotNull] TSqlParser.Create_routeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_rule}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_rule([NotNull] TSqlParser.Create_ruleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_schema_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_schema_sql([NotNull] TSqlParser.Alter_schema_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_schema}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_schema([NotNull] TSqlParser.Create_schemaContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_schema_azure_sql_dw_and_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_schema_azure_sql_dw_and_pdw([NotNull] TSqlParser.Create_schema_azure_sql_dw_and_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_schema_azure_sql_dw_and_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_schema_azure_sql_dw_and_pdw([NotNull] TSqlParser.Alter_schema_azure_sql_dw_and_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_search_property_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_search_property_list([NotNull] TSqlParser.Create_search_property_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_security_policy}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_security_policy([NotNull] TSqlParser.Create_security_policyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_sequence}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_sequence([NotNull] TSqlParser.Alter_sequenceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_sequence}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_sequence([NotNull] TSqlParser.Create_sequenceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_server_audit}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_server_audit([NotNull] TSqlParser.Alter_server_auditContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_server_audit}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_server_audit([NotNull] TSqlParser.Create_server_auditContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_server_audit_specification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_server_audit_specification([NotNull] TSqlParser.Alter_server_audit_specificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_server_audit_specification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_server_audit_specification([NotNull] TSqlParser.Create_server_audit_specificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_server_configuration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_server_configuration([NotNull] TSqlParser.Alter_server_configurationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_server_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_server_role([NotNull] TSqlParser.Alter_server_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_server_role}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_server_role([NotNull] TSqlParser.Create_server_roleContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_server_role_pdw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_server_role_pdw([NotNull] TSqlParser.Alter_server_role_pdwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_service}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_service([NotNull] TSqlParser.Alter_serviceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_service}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_service([NotNull] TSqlParser.Create_serviceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_service_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_service_master_key([NotNull] TSqlParser.Alter_service_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_symmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_symmetric_key([NotNull] TSqlParser.Alter_symmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_symmetric_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_symmetric_key([NotNull] TSqlParser.Create_symmetric_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_synonym}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_synonym([NotNull] TSqlParser.Create_synonymContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_user}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_user([NotNull] TSqlParser.Alter_userContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_user}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_user([NotNull] TSqlParser.Create_userContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_user_azure_sql_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_user_azure_sql_dw([NotNull] TSqlParser.Create_user_azure_sql_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_user_azure_sql}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_user_azure_sql([NotNull] TSqlParser.Alter_user_azure_sqlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_workload_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_workload_group([NotNull] TSqlParser.Alter_workload_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_workload_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_workload_group([NotNull] TSqlParser.Create_workload_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_xml_schema_collection}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_xml_schema_collection([NotNull] TSqlParser.Create_xml_schema_collectionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_queue}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_queue([NotNull] TSqlParser.Create_queueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#queue_settings}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQueue_settings([NotNull] TSqlParser.Queue_settingsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_queue}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_queue([NotNull] TSqlParser.Alter_queueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#queue_action}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQueue_action([NotNull] TSqlParser.Queue_actionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#queue_rebuild_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQueue_rebuild_options([NotNull] TSqlParser.Queue_rebuild_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_contract}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_contract([NotNull] TSqlParser.Create_contractContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#conversation_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConversation_statement([NotNull] TSqlParser.Conversation_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#message_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMessage_statement([NotNull] TSqlParser.Message_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#merge_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMerge_statement([NotNull] TSqlParser.Merge_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#when_matches}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWhen_matches([NotNull] TSqlParser.When_matchesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#merge_matched}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMerge_matched([NotNull] TSqlParser.Merge_matchedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#merge_not_matched}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMerge_not_matched([NotNull] TSqlParser.Merge_not_matchedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#delete_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDelete_statement([NotNull] TSqlParser.Delete_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#delete_statement_from}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDelete_statement_from([NotNull] TSqlParser.Delete_statement_fromContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#insert_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInsert_statement([NotNull] TSqlParser.Insert_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#insert_statement_value}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInsert_statement_value([NotNull] TSqlParser.Insert_statement_valueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#receive_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitReceive_statement([NotNull] TSqlParser.Receive_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#select_statement_standalone}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_statement_standalone([NotNull] TSqlParser.Select_statement_standaloneContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#select_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_statement([NotNull] TSqlParser.Select_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#time}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTime([NotNull] TSqlParser.TimeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#update_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUpdate_statement([NotNull] TSqlParser.Update_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#output_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOutput_clause([NotNull] TSqlParser.Output_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#output_dml_list_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOutput_dml_list_elem([NotNull] TSqlParser.Output_dml_list_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#output_column_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOutput_column_name([NotNull] TSqlParser.Output_column_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_database([NotNull] TSqlParser.Create_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_index([NotNull] TSqlParser.Create_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_xml_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_xml_index([NotNull] TSqlParser.Create_xml_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_procedure}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_procedure([NotNull] TSqlParser.Create_or_alter_procedureContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_trigger([NotNull] TSqlParser.Create_or_alter_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_dml_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_dml_trigger([NotNull] TSqlParser.Create_or_alter_dml_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dml_trigger_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDml_trigger_option([NotNull] TSqlParser.Dml_trigger_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dml_trigger_operation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDml_trigger_operation([NotNull] TSqlParser.Dml_trigger_operationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_ddl_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_ddl_trigger([NotNull] TSqlParser.Create_or_alter_ddl_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ddl_trigger_operation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDdl_trigger_operation([NotNull] TSqlParser.Ddl_trigger_operationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_or_alter_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_or_alter_function([NotNull] TSqlParser.Create_or_alter_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_body_returns_select}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_body_returns_select([NotNull] TSqlParser.Func_body_returns_selectContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_body_returns_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_body_returns_table([NotNull] TSqlParser.Func_body_returns_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_body_returns_scalar}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_body_returns_scalar([NotNull] TSqlParser.Func_body_returns_scalarContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#procedure_param}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitProcedure_param([NotNull] TSqlParser.Procedure_paramContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#procedure_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitProcedure_option([NotNull] TSqlParser.Procedure_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#function_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunction_option([NotNull] TSqlParser.Function_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_statistics}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_statistics([NotNull] TSqlParser.Create_statisticsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#update_statistics}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUpdate_statistics([NotNull] TSqlParser.Update_statisticsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_table([NotNull] TSqlParser.Create_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_indices}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_indices([NotNull] TSqlParser.Table_indicesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_options([NotNull] TSqlParser.Table_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_view}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_view([NotNull] TSqlParser.Create_viewContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#view_attribute}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitView_attribute([NotNull] TSqlParser.View_attributeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_table([NotNull] TSqlParser.Alter_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_database([NotNull] TSqlParser.Alter_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#database_optionspec}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDatabase_optionspec([NotNull] TSqlParser.Database_optionspecContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#auto_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAuto_option([NotNull] TSqlParser.Auto_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#change_tracking_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChange_tracking_option([NotNull] TSqlParser.Change_tracking_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#change_tracking_option_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChange_tracking_option_list([NotNull] TSqlParser.Change_tracking_option_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#containment_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitContainment_option([NotNull] TSqlParser.Containment_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#cursor_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCursor_option([NotNull] TSqlParser.Cursor_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#alter_endpoint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlter_endpoint([NotNull] TSqlParser.Alter_endpointContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#database_mirroring_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDatabase_mirroring_option([NotNull] TSqlParser.Database_mirroring_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#mirroring_set_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMirroring_set_option([NotNull] TSqlParser.Mirroring_set_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#mirroring_partner}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMirroring_partner([NotNull] TSqlParser.Mirroring_partnerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#mirroring_witness}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMirroring_witness([NotNull] TSqlParser.Mirroring_witnessContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#witness_partner_equal}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWitness_partner_equal([NotNull] TSqlParser.Witness_partner_equalContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#partner_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPartner_option([NotNull] TSqlParser.Partner_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#witness_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWitness_option([NotNull] TSqlParser.Witness_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#witness_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWitness_server([NotNull] TSqlParser.Witness_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#partner_server}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPartner_server([NotNull] TSqlParser.Partner_serverContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#mirroring_host_port_seperator}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMirroring_host_port_seperator([NotNull] TSqlParser.Mirroring_host_port_seperatorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#partner_server_tcp_prefix}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPartner_server_tcp_prefix([NotNull] TSqlParser.Partner_server_tcp_prefixContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#port_number}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPort_number([NotNull] TSqlParser.Port_numberContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#host}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitHost([NotNull] TSqlParser.HostContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#date_correlation_optimization_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDate_correlation_optimization_option([NotNull] TSqlParser.Date_correlation_optimization_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#db_encryption_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDb_encryption_option([NotNull] TSqlParser.Db_encryption_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#db_state_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDb_state_option([NotNull] TSqlParser.Db_state_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#db_update_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDb_update_option([NotNull] TSqlParser.Db_update_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#db_user_access_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDb_user_access_option([NotNull] TSqlParser.Db_user_access_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#delayed_durability_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDelayed_durability_option([NotNull] TSqlParser.Delayed_durability_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#external_access_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExternal_access_option([NotNull] TSqlParser.External_access_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#hadr_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitHadr_options([NotNull] TSqlParser.Hadr_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#mixed_page_allocation_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMixed_page_allocation_option([NotNull] TSqlParser.Mixed_page_allocation_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#parameterization_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitParameterization_option([NotNull] TSqlParser.Parameterization_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#recovery_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRecovery_option([NotNull] TSqlParser.Recovery_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#service_broker_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitService_broker_option([NotNull] TSqlParser.Service_broker_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#snapshot_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSnapshot_option([NotNull] TSqlParser.Snapshot_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#sql_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSql_option([NotNull] TSqlParser.Sql_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#target_recovery_time_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTarget_recovery_time_option([NotNull] TSqlParser.Target_recovery_time_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#termination}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTermination([NotNull] TSqlParser.TerminationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_index([NotNull] TSqlParser.Drop_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_relational_or_xml_or_spatial_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_relational_or_xml_or_spatial_index([NotNull] TSqlParser.Drop_relational_or_xml_or_spatial_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_backward_compatible_index}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_backward_compatible_index([NotNull] TSqlParser.Drop_backward_compatible_indexContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_procedure}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_procedure([NotNull] TSqlParser.Drop_procedureContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_trigger([NotNull] TSqlParser.Drop_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_dml_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_dml_trigger([NotNull] TSqlParser.Drop_dml_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_ddl_trigger}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_ddl_trigger([NotNull] TSqlParser.Drop_ddl_triggerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_function([NotNull] TSqlParser.Drop_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_statistics}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_statistics([NotNull] TSqlParser.Drop_statisticsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_table([NotNull] TSqlParser.Drop_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_view}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_view([NotNull] TSqlParser.Drop_viewContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_type([NotNull] TSqlParser.Create_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#drop_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDrop_type([NotNull] TSqlParser.Drop_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#rowset_function_limited}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRowset_function_limited([NotNull] TSqlParser.Rowset_function_limitedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#openquery}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOpenquery([NotNull] TSqlParser.OpenqueryContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#opendatasource}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOpendatasource([NotNull] TSqlParser.OpendatasourceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#declare_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDeclare_statement([NotNull] TSqlParser.Declare_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#xml_declaration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXml_declaration([NotNull] TSqlParser.Xml_declarationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#cursor_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCursor_statement([NotNull] TSqlParser.Cursor_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_database}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_database([NotNull] TSqlParser.Backup_databaseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_log}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_log([NotNull] TSqlParser.Backup_logContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_certificate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_certificate([NotNull] TSqlParser.Backup_certificateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_master_key([NotNull] TSqlParser.Backup_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#backup_service_master_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBackup_service_master_key([NotNull] TSqlParser.Backup_service_master_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#kill_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKill_statement([NotNull] TSqlParser.Kill_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#kill_process}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKill_process([NotNull] TSqlParser.Kill_processContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#kill_query_notification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKill_query_notification([NotNull] TSqlParser.Kill_query_notificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#kill_stats_job}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKill_stats_job([NotNull] TSqlParser.Kill_stats_jobContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_statement([NotNull] TSqlParser.Execute_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_body_batch}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_body_batch([NotNull] TSqlParser.Execute_body_batchContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_body}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_body([NotNull] TSqlParser.Execute_bodyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_statement_arg}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_statement_arg([NotNull] TSqlParser.Execute_statement_argContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_statement_arg_named}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_statement_arg_named([NotNull] TSqlParser.Execute_statement_arg_namedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_statement_arg_unnamed}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_statement_arg_unnamed([NotNull] TSqlParser.Execute_statement_arg_unnamedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_parameter}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_parameter([NotNull] TSqlParser.Execute_parameterContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_var_string}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_var_string([NotNull] TSqlParser.Execute_var_stringContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#security_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSecurity_statement([NotNull] TSqlParser.Security_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#principal_id}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPrincipal_id([NotNull] TSqlParser.Principal_idContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_certificate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_certificate([NotNull] TSqlParser.Create_certificateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#existing_keys}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExisting_keys([NotNull] TSqlParser.Existing_keysContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#private_key_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPrivate_key_options([NotNull] TSqlParser.Private_key_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#generate_new_keys}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGenerate_new_keys([NotNull] TSqlParser.Generate_new_keysContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#date_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDate_options([NotNull] TSqlParser.Date_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#open_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOpen_key([NotNull] TSqlParser.Open_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#close_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClose_key([NotNull] TSqlParser.Close_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_key}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_key([NotNull] TSqlParser.Create_keyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#key_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKey_options([NotNull] TSqlParser.Key_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#algorithm}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAlgorithm([NotNull] TSqlParser.AlgorithmContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#encryption_mechanism}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEncryption_mechanism([NotNull] TSqlParser.Encryption_mechanismContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#decryption_mechanism}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDecryption_mechanism([NotNull] TSqlParser.Decryption_mechanismContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#grant_permission}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGrant_permission([NotNull] TSqlParser.Grant_permissionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#set_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSet_statement([NotNull] TSqlParser.Set_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#transaction_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTransaction_statement([NotNull] TSqlParser.Transaction_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#go_batch_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGo_batch_statement([NotNull] TSqlParser.Go_batch_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#go_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGo_statement([NotNull] TSqlParser.Go_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#use_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUse_statement([NotNull] TSqlParser.Use_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#setuser_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSetuser_statement([NotNull] TSqlParser.Setuser_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#reconfigure_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitReconfigure_statement([NotNull] TSqlParser.Reconfigure_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#shutdown_statement}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitShutdown_statement([NotNull] TSqlParser.Shutdown_statementContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dbcc_special}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDbcc_special([NotNull] TSqlParser.Dbcc_specialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dbcc_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDbcc_clause([NotNull] TSqlParser.Dbcc_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dbcc_command}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDbcc_command([NotNull] TSqlParser.Dbcc_commandContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#dbcc_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDbcc_options([NotNull] TSqlParser.Dbcc_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#execute_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExecute_clause([NotNull] TSqlParser.Execute_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#declare_local}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDeclare_local([NotNull] TSqlParser.Declare_localContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_type_definition}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_type_definition([NotNull] TSqlParser.Table_type_definitionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_type_indices}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_type_indices([NotNull] TSqlParser.Table_type_indicesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#xml_type_definition}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXml_type_definition([NotNull] TSqlParser.Xml_type_definitionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#xml_schema_collection}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXml_schema_collection([NotNull] TSqlParser.Xml_schema_collectionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_def_table_constraints}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_def_table_constraints([NotNull] TSqlParser.Column_def_table_constraintsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_def_table_constraint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_def_table_constraint([NotNull] TSqlParser.Column_def_table_constraintContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_definition}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_definition([NotNull] TSqlParser.Column_definitionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#materialized_column_definition}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMaterialized_column_definition([NotNull] TSqlParser.Materialized_column_definitionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_constraint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_constraint([NotNull] TSqlParser.Column_constraintContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_constraint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_constraint([NotNull] TSqlParser.Table_constraintContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#on_delete}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOn_delete([NotNull] TSqlParser.On_deleteContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#on_update}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOn_update([NotNull] TSqlParser.On_updateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#index_options}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIndex_options([NotNull] TSqlParser.Index_optionsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#index_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIndex_option([NotNull] TSqlParser.Index_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#declare_cursor}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDeclare_cursor([NotNull] TSqlParser.Declare_cursorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#declare_set_cursor_common}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDeclare_set_cursor_common([NotNull] TSqlParser.Declare_set_cursor_commonContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#declare_set_cursor_common_partial}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDeclare_set_cursor_common_partial([NotNull] TSqlParser.Declare_set_cursor_common_partialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#fetch_cursor}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFetch_cursor([NotNull] TSqlParser.Fetch_cursorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#set_special}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSet_special([NotNull] TSqlParser.Set_specialContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#constant_LOCAL_ID}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstant_LOCAL_ID([NotNull] TSqlParser.Constant_LOCAL_IDContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression([NotNull] TSqlParser.ExpressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#time_zone}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTime_zone([NotNull] TSqlParser.Time_zoneContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#primitive_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPrimitive_expression([NotNull] TSqlParser.Primitive_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#case_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCase_expression([NotNull] TSqlParser.Case_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#unary_operator_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUnary_operator_expression([NotNull] TSqlParser.Unary_operator_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#bracket_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBracket_expression([NotNull] TSqlParser.Bracket_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#constant_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstant_expression([NotNull] TSqlParser.Constant_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#subquery}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSubquery([NotNull] TSqlParser.SubqueryContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#with_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWith_expression([NotNull] TSqlParser.With_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#common_table_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCommon_table_expression([NotNull] TSqlParser.Common_table_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#update_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUpdate_elem([NotNull] TSqlParser.Update_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#update_elem_merge}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUpdate_elem_merge([NotNull] TSqlParser.Update_elem_mergeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#search_condition}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSearch_condition([NotNull] TSqlParser.Search_conditionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#predicate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPredicate([NotNull] TSqlParser.PredicateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#query_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_expression([NotNull] TSqlParser.Query_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#sql_union}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSql_union([NotNull] TSqlParser.Sql_unionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#query_specification}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_specification([NotNull] TSqlParser.Query_specificationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#top_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_clause([NotNull] TSqlParser.Top_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#top_percent}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_percent([NotNull] TSqlParser.Top_percentContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#top_count}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTop_count([NotNull] TSqlParser.Top_countContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#order_by_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOrder_by_clause([NotNull] TSqlParser.Order_by_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#for_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFor_clause([NotNull] TSqlParser.For_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#xml_common_directives}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXml_common_directives([NotNull] TSqlParser.Xml_common_directivesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#order_by_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOrder_by_expression([NotNull] TSqlParser.Order_by_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#group_by_item}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGroup_by_item([NotNull] TSqlParser.Group_by_itemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#option_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOption_clause([NotNull] TSqlParser.Option_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOption([NotNull] TSqlParser.OptionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#optimize_for_arg}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOptimize_for_arg([NotNull] TSqlParser.Optimize_for_argContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#select_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_list([NotNull] TSqlParser.Select_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#udt_method_arguments}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUdt_method_arguments([NotNull] TSqlParser.Udt_method_argumentsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#asterisk}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAsterisk([NotNull] TSqlParser.AsteriskContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_elem([NotNull] TSqlParser.Column_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#udt_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUdt_elem([NotNull] TSqlParser.Udt_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#expression_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression_elem([NotNull] TSqlParser.Expression_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#select_list_elem}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSelect_list_elem([NotNull] TSqlParser.Select_list_elemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_sources}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_sources([NotNull] TSqlParser.Table_sourcesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_source}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source([NotNull] TSqlParser.Table_sourceContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_source_item_joined}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source_item_joined([NotNull] TSqlParser.Table_source_item_joinedContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_source_item}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_source_item([NotNull] TSqlParser.Table_source_itemContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#open_xml}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOpen_xml([NotNull] TSqlParser.Open_xmlContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#open_json}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOpen_json([NotNull] TSqlParser.Open_jsonContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#json_declaration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitJson_declaration([NotNull] TSqlParser.Json_declarationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#json_column_declaration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitJson_column_declaration([NotNull] TSqlParser.Json_column_declarationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#schema_declaration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSchema_declaration([NotNull] TSqlParser.Schema_declarationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_declaration}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_declaration([NotNull] TSqlParser.Column_declarationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#change_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChange_table([NotNull] TSqlParser.Change_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#change_table_changes}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChange_table_changes([NotNull] TSqlParser.Change_table_changesContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#change_table_version}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitChange_table_version([NotNull] TSqlParser.Change_table_versionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#join_part}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitJoin_part([NotNull] TSqlParser.Join_partContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#join_on}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitJoin_on([NotNull] TSqlParser.Join_onContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#cross_join}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCross_join([NotNull] TSqlParser.Cross_joinContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#apply}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitApply([NotNull] TSqlParser.ApplyContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#pivot}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPivot([NotNull] TSqlParser.PivotContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#unpivot}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUnpivot([NotNull] TSqlParser.UnpivotContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#pivot_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitPivot_clause([NotNull] TSqlParser.Pivot_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#unpivot_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUnpivot_clause([NotNull] TSqlParser.Unpivot_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#full_column_name_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFull_column_name_list([NotNull] TSqlParser.Full_column_name_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_name_with_hint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_name_with_hint([NotNull] TSqlParser.Table_name_with_hintContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#rowset_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRowset_function([NotNull] TSqlParser.Rowset_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#bulk_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBulk_option([NotNull] TSqlParser.Bulk_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#derived_table}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDerived_table([NotNull] TSqlParser.Derived_tableContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#RANKING_WINDOWED_FUNC}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRANKING_WINDOWED_FUNC([NotNull] TSqlParser.RANKING_WINDOWED_FUNCContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#AGGREGATE_WINDOWED_FUNC}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAGGREGATE_WINDOWED_FUNC([NotNull] TSqlParser.AGGREGATE_WINDOWED_FUNCContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ANALYTIC_WINDOWED_FUNC}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitANALYTIC_WINDOWED_FUNC([NotNull] TSqlParser.ANALYTIC_WINDOWED_FUNCContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#BUILT_IN_FUNC}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBUILT_IN_FUNC([NotNull] TSqlParser.BUILT_IN_FUNCContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#SCALAR_FUNCTION}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSCALAR_FUNCTION([NotNull] TSqlParser.SCALAR_FUNCTIONContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#FREE_TEXT}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFREE_TEXT([NotNull] TSqlParser.FREE_TEXTContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#freetext_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFreetext_function([NotNull] TSqlParser.Freetext_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#freetext_predicate}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFreetext_predicate([NotNull] TSqlParser.Freetext_predicateContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#BINARY_CHECKSUM}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBINARY_CHECKSUM([NotNull] TSqlParser.BINARY_CHECKSUMContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#CAST}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCAST([NotNull] TSqlParser.CASTContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#TRY_CAST}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTRY_CAST([NotNull] TSqlParser.TRY_CASTContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#CONVERT}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCONVERT([NotNull] TSqlParser.CONVERTContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#CHECKSUM}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCHECKSUM([NotNull] TSqlParser.CHECKSUMContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#COALESCE}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCOALESCE([NotNull] TSqlParser.COALESCEContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#CURRENT_TIMESTAMP}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCURRENT_TIMESTAMP([NotNull] TSqlParser.CURRENT_TIMESTAMPContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#CURRENT_USER}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCURRENT_USER([NotNull] TSqlParser.CURRENT_USERContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#DATEADD}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDATEADD([NotNull] TSqlParser.DATEADDContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#DATEDIFF}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDATEDIFF([NotNull] TSqlParser.DATEDIFFContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#DATENAME}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDATENAME([NotNull] TSqlParser.DATENAMEContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#DATEPART}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDATEPART([NotNull] TSqlParser.DATEPARTContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#GETDATE}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGETDATE([NotNull] TSqlParser.GETDATEContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#GETUTCDATE}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGETUTCDATE([NotNull] TSqlParser.GETUTCDATEContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#IDENTITY}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIDENTITY([NotNull] TSqlParser.IDENTITYContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#MIN_ACTIVE_ROWVERSION}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitMIN_ACTIVE_ROWVERSION([NotNull] TSqlParser.MIN_ACTIVE_ROWVERSIONContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#NULLIF}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNULLIF([NotNull] TSqlParser.NULLIFContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#STUFF}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSTUFF([NotNull] TSqlParser.STUFFContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#SESSION_USER}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSESSION_USER([NotNull] TSqlParser.SESSION_USERContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#SYSTEM_USER}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSYSTEM_USER([NotNull] TSqlParser.SYSTEM_USERContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#USER}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitUSER([NotNull] TSqlParser.USERContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ISNULL}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitISNULL([NotNull] TSqlParser.ISNULLContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#XML_DATA_TYPE_FUNC}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXML_DATA_TYPE_FUNC([NotNull] TSqlParser.XML_DATA_TYPE_FUNCContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#IIF}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIIF([NotNull] TSqlParser.IIFContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#STRINGAGG}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSTRINGAGG([NotNull] TSqlParser.STRINGAGGContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#xml_data_type_methods}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitXml_data_type_methods([NotNull] TSqlParser.Xml_data_type_methodsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#value_method}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitValue_method([NotNull] TSqlParser.Value_methodContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#value_call}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitValue_call([NotNull] TSqlParser.Value_callContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#query_method}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_method([NotNull] TSqlParser.Query_methodContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#query_call}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQuery_call([NotNull] TSqlParser.Query_callContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#exist_method}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExist_method([NotNull] TSqlParser.Exist_methodContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#exist_call}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExist_call([NotNull] TSqlParser.Exist_callContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#modify_method}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitModify_method([NotNull] TSqlParser.Modify_methodContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#modify_call}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitModify_call([NotNull] TSqlParser.Modify_callContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#nodes_method}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNodes_method([NotNull] TSqlParser.Nodes_methodContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#switch_section}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSwitch_section([NotNull] TSqlParser.Switch_sectionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#switch_search_condition_section}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSwitch_search_condition_section([NotNull] TSqlParser.Switch_search_condition_sectionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#as_column_alias}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAs_column_alias([NotNull] TSqlParser.As_column_aliasContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#as_table_alias}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAs_table_alias([NotNull] TSqlParser.As_table_aliasContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_alias}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_alias([NotNull] TSqlParser.Table_aliasContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#with_table_hints}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWith_table_hints([NotNull] TSqlParser.With_table_hintsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#insert_with_table_hints}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInsert_with_table_hints([NotNull] TSqlParser.Insert_with_table_hintsContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_hint}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_hint([NotNull] TSqlParser.Table_hintContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#index_value}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitIndex_value([NotNull] TSqlParser.Index_valueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_alias_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_alias_list([NotNull] TSqlParser.Column_alias_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_alias}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_alias([NotNull] TSqlParser.Column_aliasContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_value_constructor}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_value_constructor([NotNull] TSqlParser.Table_value_constructorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#expression_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitExpression_list([NotNull] TSqlParser.Expression_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ranking_windowed_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRanking_windowed_function([NotNull] TSqlParser.Ranking_windowed_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#aggregate_windowed_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAggregate_windowed_function([NotNull] TSqlParser.Aggregate_windowed_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#analytic_windowed_function}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAnalytic_windowed_function([NotNull] TSqlParser.Analytic_windowed_functionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#all_distinct_expression}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAll_distinct_expression([NotNull] TSqlParser.All_distinct_expressionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#over_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOver_clause([NotNull] TSqlParser.Over_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#row_or_range_clause}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitRow_or_range_clause([NotNull] TSqlParser.Row_or_range_clauseContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#window_frame_extent}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWindow_frame_extent([NotNull] TSqlParser.Window_frame_extentContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#window_frame_bound}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWindow_frame_bound([NotNull] TSqlParser.Window_frame_boundContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#window_frame_preceding}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWindow_frame_preceding([NotNull] TSqlParser.Window_frame_precedingContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#window_frame_following}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWindow_frame_following([NotNull] TSqlParser.Window_frame_followingContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#create_database_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCreate_database_option([NotNull] TSqlParser.Create_database_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#database_filestream_option}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDatabase_filestream_option([NotNull] TSqlParser.Database_filestream_optionContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#database_file_spec}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDatabase_file_spec([NotNull] TSqlParser.Database_file_specContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#file_group}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFile_group([NotNull] TSqlParser.File_groupContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#file_spec}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFile_spec([NotNull] TSqlParser.File_specContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#entity_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEntity_name([NotNull] TSqlParser.Entity_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#entity_name_for_azure_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEntity_name_for_azure_dw([NotNull] TSqlParser.Entity_name_for_azure_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#entity_name_for_parallel_dw}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEntity_name_for_parallel_dw([NotNull] TSqlParser.Entity_name_for_parallel_dwContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#full_table_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFull_table_name([NotNull] TSqlParser.Full_table_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#table_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitTable_name([NotNull] TSqlParser.Table_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#simple_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSimple_name([NotNull] TSqlParser.Simple_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_proc_name_schema}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_proc_name_schema([NotNull] TSqlParser.Func_proc_name_schemaContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_proc_name_database_schema}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_proc_name_database_schema([NotNull] TSqlParser.Func_proc_name_database_schemaContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#func_proc_name_server_database_schema}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFunc_proc_name_server_database_schema([NotNull] TSqlParser.Func_proc_name_server_database_schemaContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#ddl_object}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDdl_object([NotNull] TSqlParser.Ddl_objectContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#full_column_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFull_column_name([NotNull] TSqlParser.Full_column_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_name_list_with_order}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_name_list_with_order([NotNull] TSqlParser.Column_name_list_with_orderContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#insert_column_name_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInsert_column_name_list([NotNull] TSqlParser.Insert_column_name_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#insert_column_id}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitInsert_column_id([NotNull] TSqlParser.Insert_column_idContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#column_name_list}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitColumn_name_list([NotNull] TSqlParser.Column_name_listContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#cursor_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitCursor_name([NotNull] TSqlParser.Cursor_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#on_off}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitOn_off([NotNull] TSqlParser.On_offContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#clustered}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitClustered([NotNull] TSqlParser.ClusteredContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#null_notnull}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNull_notnull([NotNull] TSqlParser.Null_notnullContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#null_or_default}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitNull_or_default([NotNull] TSqlParser.Null_or_defaultContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#scalar_function_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitScalar_function_name([NotNull] TSqlParser.Scalar_function_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#begin_conversation_timer}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBegin_conversation_timer([NotNull] TSqlParser.Begin_conversation_timerContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#begin_conversation_dialog}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitBegin_conversation_dialog([NotNull] TSqlParser.Begin_conversation_dialogContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#contract_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitContract_name([NotNull] TSqlParser.Contract_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#service_name}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitService_name([NotNull] TSqlParser.Service_nameContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#end_conversation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitEnd_conversation([NotNull] TSqlParser.End_conversationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#waitfor_conversation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitWaitfor_conversation([NotNull] TSqlParser.Waitfor_conversationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#get_conversation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitGet_conversation([NotNull] TSqlParser.Get_conversationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#queue_id}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitQueue_id([NotNull] TSqlParser.Queue_idContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#send_conversation}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSend_conversation([NotNull] TSqlParser.Send_conversationContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#data_type}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitData_type([NotNull] TSqlParser.Data_typeContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#default_value}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitDefault_value([NotNull] TSqlParser.Default_valueContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#constant}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitConstant([NotNull] TSqlParser.ConstantContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#sign}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSign([NotNull] TSqlParser.SignContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#keyword}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitKeyword([NotNull] TSqlParser.KeywordContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#id}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitId([NotNull] TSqlParser.IdContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#simple_id}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitSimple_id([NotNull] TSqlParser.Simple_idContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#comparison_operator}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitComparison_operator([NotNull] TSqlParser.Comparison_operatorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#assignment_operator}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitAssignment_operator([NotNull] TSqlParser.Assignment_operatorContext context) { return VisitChildren(context); }

	/// <summary>Visit a parse tree produced by {@link TSqlParser#file_size}.</summary>
	/// <param name="context">The parse tree.</param>
	/// <return>The visitor result.</return>
	public virtual Result VisitFile_size([NotNull] TSqlParser.File_sizeContext context) { return VisitChildren(context); }
}
} // namespace Telrario.Antlr.Grammars.TSql
