/*
 * Walks a T-SQL parse tree and turns UPDATE statements into write constructs. Entering an UPDATE
 * pushes a context for its target table, each SET element adds a column and its value text to the
 * top context, and leaving pops the context into a construct. ResolveConstructs returns the
 * constructs gathered after the walk.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Telrario.Antlr.Grammars.TSql;
using LanlaTra.Antlr;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Constructs;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql {
  public class UpdateStatementListener : TSqlParserBaseListener, IStoredXssSqlListener {
    /// <summary>
    /// Receives one construct per popped UPDATE context.
    /// </summary>
    private readonly ICollection<IStoredXssSqlConstruct> _constructs = new LinkedList<IStoredXssSqlConstruct>();

    /// <summary>
    /// Stack of contexts for UPDATE statements being walked; SET elements go to the top one.
    /// </summary>
    private readonly Stack<UpdateStatementContext> _context = new Stack<UpdateStatementContext>();
    /// <summary>
    /// Position of the current SET element within the statement, counted from zero.
    /// </summary>
    private int _columnIndex;

    public override void EnterUpdate_statement(TSqlParser.Update_statementContext context) {
      // Restarts numbering for each statement.
      _columnIndex = 0;

      var ddlToken = context.ddl_object();
      var fqTableName = ddlToken?.full_table_name();

      var targetTable = TSqlNormalizationHelper.GetIdText(fqTableName?.table);
      var targetSchema = TSqlNormalizationHelper.GetIdText(fqTableName?.schema);

      // An unresolved target table pushes no context, so its SET elements find nothing to add to.
      if (targetTable is not null) {
        _context.Push(new UpdateStatementContext(targetTable, targetSchema));
      }

      base.EnterUpdate_statement(context);
    }

    public override void ExitUpdate_statement(TSqlParser.Update_statementContext context) {
      if (_context.TryPop(out var updateStatementContext)) {
        var columns = updateStatementContext.Columns.ToList();
        var values = updateStatementContext.Values.ToList();

        _constructs.Add(new WriteStatementConstruct(columns, values));
      }

      base.EnterUpdate_statement(context);
    }

    public override void EnterUpdate_elem(TSqlParser.Update_elemContext context) {
      // Variable assignments are skipped but still advance the index.
      if (context.LOCAL_ID() is null) {
        if (_context.TryPeak(out var updateStatementContext)) {
          var column = context.full_column_name()?.column_name;
          var columnName = TSqlNormalizationHelper.GetIdText(column);
          // The value is kept as raw expression text.
          var columnValue = context.expression()?.GetTextWithIgnoredChannels();

          if (columnName is not null && columnValue is not null) {
            updateStatementContext.Columns.Add(
              new WriteColumnReference(
                columnName,
                _columnIndex,
                updateStatementContext.TableName,
                updateStatementContext.TableSchema
              )
            );

            updateStatementContext.Values.Add(new WriteColumnValue(columnValue, 0, _columnIndex));
          }
        }
      }

      // Each element advances the index. In SET @x = 1, Name = 'a', Name gets index 1.
      _columnIndex++;

      base.EnterUpdate_elem(context);
    }

    public IEnumerable<IStoredXssSqlConstruct> ResolveConstructs() =>
      _constructs;

    private class UpdateStatementContext {
      public UpdateStatementContext(string? tableName, string? tableSchema) {
        TableName = tableName;
        TableSchema = tableSchema;
      }

      public string? TableName { get; }
      public string? TableSchema { get; }
      /// <summary>
      /// Hash sets drop entries that compare equal.
      /// </summary>
      public ICollection<WriteColumnReference> Columns { get; } = new HashSet<WriteColumnReference>();
      public ICollection<WriteColumnValue> Values { get; } = new HashSet<WriteColumnValue>();
    }
  }
}
