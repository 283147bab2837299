/*
 * Source column of a result position, compared by value: equal when name, table and schema all
 * match ordinally. The hash mixes them as h1*33 xor h2, counting null fields as 0.
 */
namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers
{
	public class SelectedColumn
	{
		public string Name { get; set; }

		public string Table { get; set; }

		public string TableSchema { get; set; }

		public override bool Equals(object obj)
		{
			if (obj is SelectedColumn secondColumn)
			{
				return Name == secondColumn.Name && Table == secondColumn.Table && TableSchema == secondColumn.TableSchema;
			}

			return base.Equals(obj);
		}

		public override int GetHashCode()
		{
			return CombineHashcodes(CombineHashcodes(Name?.GetHashCode() ?? 0, Table?.GetHashCode() ?? 0), TableSchema?.GetHashCode() ?? 0);
		}

		private static int CombineHashcodes(int h1, int h2)
		{
			return (((h1 << 5) + h1) ^ h2);
		}
	}
}
