/*
 * Tracks cross-site data stored across requests in process-wide static maps. For each database key
 * there is a DBMetaData, and a weak map links data readers to the read query that made them.
 * GetQueryInfo must run first for a key, since SetTaintedData indexes that key directly.
 * GetDataReaderTaint joins a reader's read query with columns tainted by earlier writes. On a
 * match, PersistentXssSelectFromReader gives the returned string a new tagged trace that points
 * back to the write query.
 */
using System;
using System.Data;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using DalteNo.Logs;
using DalteNo.Logs.Logging;
using DalteNo.Model;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers;
using LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers.SqlServer;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS
{
	public static class QueryRepository
	{
		/// <summary>
		/// Keys are held weakly, so an entry goes away once its reader is collected and the map
		/// keeps no reader alive.
		/// </summary>
		static readonly ConditionalWeakTable<object, QueryInfoItem> _dataReaderMap = new ConditionalWeakTable<object, QueryInfoItem>();
		static readonly ConcurrentDictionary<string, DBMetaData> _dbMetaDataMap = new ConcurrentDictionary<string, DBMetaData>();


		public static QueryInfoItem GetQueryInfo(string dbKey, string sqlText, IRequestContext requestContext)
		{
			// A SQL text is parsed when first seen for a database; later calls get the cached
			// item, with its original URL.
			DBMetaData metaData = _dbMetaDataMap.GetOrAdd(dbKey, key => new DBMetaData());

			return metaData.QueryCache.GetOrAdd
				(sqlText, key => new QueryInfoItem(dbKey, sqlText, SqlServerQueryAnalyzer.AnalyzeQuery(sqlText), requestContext.Current?.Activity?.Url));
		}

		/// <summary>
		/// Adds tainted column information to the cache based on a write query
		/// </summary>
		/// <param name="query"></param>
		/// <param name="taintedIndexes"></param>
		public static void SetTaintedData(QueryInfoItem query, List<int> taintedIndexes)
		{
			// Only handle write queries
			if (!(query.Query is WriteQueryInfo))
			{
				return;
			}

			// The indexer throws for an unknown key; the item comes from GetQueryInfo, which added
			// its key.
			DBMetaData metaData = _dbMetaDataMap[query.DbKey];

			var writeQuery = (WriteQueryInfo)query.Query;
			var modifiedColumns = writeQuery.UpdatedColumns;

			foreach (var taintedIndex in taintedIndexes)
			{
				// UpdatedColumns is keyed by parameter position, so a tainted parameter with no
				// mapped column is skipped.
				if (modifiedColumns.TryGetValue(taintedIndex, out ModifiedColumn modifiedColumn))
				{
					var taintedColumns = metaData.TaintedColumns.GetOrAdd
						(modifiedColumn.Table, key => new TaintedColumnList());

					// The first write query recorded for a column is kept; a later write to the
					// same column is not stored.
					if (!taintedColumns.Contains(modifiedColumn.Name))
					{
						taintedColumns.Add(modifiedColumn.Name, query);
					}
				}
			}
		}


		/// <summary>
		/// If the select query has tainted columns, the retrieved data may
		/// be tainted or a candidate for persistent cross site scripting
		/// </summary>
		/// <param name="dataReader"></param>
		/// <param name="columnIndex"></param>
		/// <param name="taintedColumn"></param>
		/// <param name="readQueryItem"></param>
		/// <param name="writeQueryItem"></param>
		/// <returns></returns>
		public static bool GetDataReaderTaint(
			object dataReader,
			int columnIndex,
			out SelectedColumn taintedColumn,
			out QueryInfoItem readQueryItem,
			out QueryInfoItem writeQueryItem)
		{
			if (_dataReaderMap.TryGetValue(dataReader, out QueryInfoItem queryInfo) &&
				queryInfo.Query is ReadQueryInfo readQuery)
			{
				readQueryItem = queryInfo;
				// ReadColumns holds one array per result position; an index at or past its count,
				// such as 3 with three entries, returns false.
				if (readQuery.ReadColumns != null &&
					readQuery.ReadColumns.Count > 0 &&
					readQuery.ReadColumns.Count > columnIndex)
				{
					var readColumns = readQuery.ReadColumns[columnIndex];

					if (_dbMetaDataMap.TryGetValue(queryInfo.DbKey, out DBMetaData metaData))
					{
						var taintedColumns = metaData.TaintedColumns;

						// One result position can draw on several source columns; the first whose
						// table and name are tainted is returned with its write query.
						for (int i = 0; i < readColumns.Length; i++)
						{
							var column = readColumns[i];
							if (taintedColumns.ContainsKey(column.Table))
							{
								if (taintedColumns[column.Table].TryGetTaintedColumn(column.Name, out writeQueryItem))
								{
									taintedColumn = column;

									return true;
								}
							}
						}
					}
				}

				// A reader linked to a read query still reports that query through readQueryItem
				// when no column matches.
				taintedColumn = null;
				writeQueryItem = null;

				return false;
			}

			readQueryItem = null;
			taintedColumn = null;
			writeQueryItem = null;

			return false;
		}

		/// <summary>
		/// Associates the dataReader with the query info so that other methods can
		/// check for tainted data without performing the other steps.
		/// </summary>
		/// <param name="dataReader"></param>
		/// <param name="query"></param>
		public static void SetQueryForDataReader(object dataReader, QueryInfoItem query)
		{
			// GetValue stores this query if the reader has none and returns the stored one; if a
			// different query was linked, it is removed and replaced by this one.
			var prevQuery = _dataReaderMap.GetValue(dataReader, t => query);
			if (prevQuery != query)
			{
				if (_dataReaderMap.Remove(dataReader))
				{
					_dataReaderMap.Add(dataReader, query);
				}
			}
		}
	}

	public class PersistentXssSelectFromReader : IDataFlowAction
	{
		private readonly IAssessContext _assessContext;
		private readonly IRequestContext _requestContext;
		private readonly ISnapshotCreator _snapshotCreator;


		private TriggerRule Rule { get; }

		public PersistentXssSelectFromReader(
			TriggerRule rule, IAssessContext assessContext, IRequestContext requestContext, ISnapshotCreator snapshotCreator)
		{
			Rule = rule;

			_assessContext = assessContext;
			_requestContext = requestContext;
			_snapshotCreator = snapshotCreator;
		}

		public void Execute(ref DataFlowContext context)
		{
			TagRanges tagRanges;

			// Only non-empty string results get tagged; other return types and empty strings pass
			// untouched.
			if (!(context.ReturnObject is string returnString))
			{
				return;
			}

			if (string.IsNullOrEmpty(returnString))
			{
				return;
			}

			if (_requestContext.Current?.Activity?.HasEntityFrameworkTechnology != true)
			{
				return;
			}


			// The call's first argument is the column position; the call target is the reader
			// linked earlier by SetQueryForDataReader.
			int columnIndex = (int)context.ParamArray[0];
			object dataReader = context.ThisObject;

			try
			{
				if (QueryRepository.GetDataReaderTaint(dataReader, columnIndex, out SelectedColumn selectedColumn, out QueryInfoItem readQuery, out QueryInfoItem writeQuery))
				{
					tagRanges = new TagRanges();
					// Both tags cover the whole string: for "abc" the range is 0 to 2.
					tagRanges.AddTagRange(0, returnString.Length - 1, "UNTRUSTED");
					tagRanges.AddTagRange(0, returnString.Length - 1, "CROSS_SITE");

					var snapshot = _snapshotCreator.CaptureMethodCall(ref context, Rule.SigInfo, true, false);
					snapshot.Return.Tracked = true;

					AssessEvent customEvent = AssessEventFactory.CreateCustomEvent(
						snapshot,
						signature: null,
						Rule.MethodSignature,
						eventType: SensorEventType.PROPAGATION,
						type: "CREATION",
						args: null,
						ruleID: "R",
						assessContext: _assessContext);

					customEvent.InputOriginSourceType = InputOriginSourceType.TAINTED_DATABASE;
					customEvent.TagRanges = tagRanges;
					customEvent.SupplementalData["readQuery"] = readQuery.SqlText;
					// Schema "dbo" and table "Users" give "dbo.Users"; with no schema, just
					// "Users".
					customEvent.SupplementalData["readTable"] = (string.IsNullOrEmpty(selectedColumn.TableSchema) ? string.Empty : selectedColumn.TableSchema + ".") + selectedColumn.Table;
					customEvent.SupplementalData["readColumn"] = selectedColumn.Name;
					customEvent.SupplementalData["columnIndex"] = columnIndex.ToString();
					customEvent.SupplementalData["writeQuery"] = writeQuery.SqlText;
					customEvent.SupplementalData["writeDateTimeUtc"] = writeQuery.CreationDate;
					customEvent.SupplementalData["writeRequestUrl"] = writeQuery.OriginalRequestInfo;

					var trace = new AssessTrace(customEvent);
					// The new trace replaces any earlier one for this string, marking it as read
					// from a tainted database value.
					_assessContext.TraceMap.AddOrReplace(context.ReturnObject, trace);
				}
			}
			catch (Exception ex)
			{
				GlobalLogger.Warn(ex, $"Error in PersistentXssSelectFromReader  Column Index: {columnIndex}");
				throw;
			}
		}
	}
}
