using System;
using System.Collections.Generic;
using Antlr4.Runtime.Misc;

using Telrario.Antlr.Grammars.SqlServer;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers.SqlServer
{
	/// <summary>
	/// Collects, for each insert or update statement in a parse tree, the columns set directly from
	/// parameters written as "@" followed by a number.
	/// </summary>
	public class UpdateInsertQueryParamsVisitor : SqlServerBaseVisitor<bool>
	{
		private static ModifiedColumn[] _emptyColumnArray = new ModifiedColumn[0];

		/// <summary>
		/// Holds all of the update/insert statements as text and their ModifiedColumn[] for a given file.
		/// <para/>
		/// "dml_clause" -> "ModifiedColumn[]"
		/// </summary>
		private Dictionary<string, ModifiedColumn[]> parsedStatements = new Dictionary<string, ModifiedColumn[]>();

		/// <summary>
		/// Type-safe wrapper for Visit
		/// </summary>
		/// <returns>
		/// The visitor result.
		/// </returns>
		public Dictionary<string, ModifiedColumn[]> VisitTree(Antlr4.Runtime.Tree.IParseTree tree)
		{
			// Reset on every call so results from an earlier tree never leak into this one.
			parsedStatements = new Dictionary<string, ModifiedColumn[]>();
			this.Visit(tree);
			return parsedStatements;
		}

		/// <summary>
		/// Parse the DML Clause for updates and inserts
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public override bool VisitDml_clause([NotNull] SqlServerParser.Dml_clauseContext context)
		{
			using (var childrens = context.children.GetEnumerator())
			{
				while (childrens.MoveNext())
				{
					if (childrens.Current is SqlServerParser.Insert_statementContext insertStatement)
					{
						ModifiedColumn[] modCol = ParseInsertStatement(insertStatement);
						// Keyed by the clause text; two identical statements in one tree make Add
						// throw, which the caller wraps as a parse exception.
						parsedStatements.Add(context.GetText(), modCol);
					}
					else if (childrens.Current is SqlServerParser.Update_statementContext updateStatement)
					{
						ModifiedColumn[] modCol = ParseUpdateStatement(updateStatement);
						parsedStatements.Add(context.GetText(), modCol);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Parses a DML_Clause/update_statement.  Returns a ModifiedColumn array.  Returns _emptyColumnArray if 
		/// no columns were found.
		/// </summary>
		/// <returns></returns>
		private static ModifiedColumn[] ParseUpdateStatement(SqlServerParser.Update_statementContext updateStatement)
		{ 
			var table = updateStatement.ddl_object();

			// ddl_object = update table set [updates] where params
			SqlServerParser.Update_elemContext[] updates = updateStatement.update_elem();

			if (table != null && updates != null && updates.Length > 0)
			{
				string tableName;
				int i;
				string param;
				string columnName;

				List<ModifiedColumn> updatedColumns = new List<ModifiedColumn>();
				tableName = StripEscapeCharsFromIds(table.full_table_name().table.GetText());
				for (i = 0; i < updates.Length; i++)
				{
					SqlServerParser.Update_elemContext elem = updates[i];
					// Only "column = expression" assignments are kept; any element without both
					// parts is skipped.
					if (elem.full_column_name() != null)
					{
						if (elem.expression() == null)
						{
							continue;
						}
					}
					else
					{
						continue;
					}

					columnName = StripEscapeCharsFromIds(elem.full_column_name().column_name().GetText());
					param = elem.expression().GetText();
					int paramInd; // the 0-offset index of the parameter
					// Only a bare parameter such as "@3" counts, giving index 3; expressions like
					// "@3 + 1", named parameters like "@name" or negative numbers are skipped.
					if (param.StartsWith("@") && Int32.TryParse(param.Substring(1), out paramInd) && paramInd >= 0)
					{
						updatedColumns.Add(new ModifiedColumn()
						{
							Name = columnName,
							Table = tableName,
							ParameterIndex = paramInd,
						});
					}
				}

				return updatedColumns.ToArray();
			}
			return _emptyColumnArray;
		}

		/// <summary>
		/// Parses a single insert statement.  Returns a ModifiedColumn array.  Returns _emptyColumnArray if
		/// no columns were found.
		/// </summary>
		/// <param name="insertStatement"></param>
		/// <returns></returns>
		private static ModifiedColumn[] ParseInsertStatement(SqlServerParser.Insert_statementContext insertStatement)
		{
			var table = insertStatement.ddl_object();

			//                                                     insert into TABLE (foo, bar)   values(....
			//                                                                       ------------ column list
			SqlServerParser.Expression_listContext[] expressionList = insertStatement.expression_list();
			SqlServerParser.Column_name_listContext columnNameList = insertStatement.column_name_list();
			// Inserts without an explicit column list, or without a values list, produce no
			// columns.
			if (table == null || expressionList.Length == 0 || columnNameList == null || columnNameList.column_name().Length == 0)
			{
				return _emptyColumnArray;
			}

			List<ModifiedColumn> insertedColumns = new List<ModifiedColumn>();
			string tableName = StripEscapeCharsFromIds(table.full_table_name().table.GetText());
			for (int expressionIndex1 = 0;
																													expressionIndex1 < columnNameList.column_name().Length;
																													expressionIndex1++)
			{
				string columnName = StripEscapeCharsFromIds(columnNameList.column_name()[expressionIndex1].GetText());
				// Only the first values row is read, and columns are paired with expressions by
				// position: for "(a, b) values (@0, @1)", a gets 0 and b gets 1. A row with fewer
				// expressions than columns throws here.
				string param = expressionList[0].expression()[expressionIndex1].GetText();
				int paramInd; // the 0-offset index of the parameter
				if (param.StartsWith("@") && Int32.TryParse(param.Substring(1), out paramInd) && paramInd >= 0)
				{
					insertedColumns.Add(new ModifiedColumn()
					{
						Name = columnName,
						Table = tableName,
						ParameterIndex = paramInd,
					});
				}
			}
			return insertedColumns.ToArray();
		}

		/// <summary>
		/// Strips escape characters from the given string and returns it.
		/// </summary>
		/// <param name="identifier"></param>
		/// <returns></returns>
		private static string StripEscapeCharsFromIds(string identifier)
		{
			int len = identifier.Length;
			// Names of two characters or fewer are returned unchanged, so "[]" is not reduced to
			// an empty string.
			if (len > 2)
			{
				// Only one pair of enclosing brackets or double quotes is removed; "[dbo].[T]"
				// starts with '[' and ends with ']', so it becomes "dbo].[T".
				if (identifier[0] == '[' && identifier[len - 1] == ']')
				{
					return identifier.Substring(1, len - 2);
				}
				else if (identifier[0] == '"' && identifier[len - 1] == '"')
				{
					return identifier.Substring(1, len - 2);
				}
				return identifier;
			}
			else
			{
				return identifier;
			}
		}
	}
}
