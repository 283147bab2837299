/*
 * Holds a column's name, table and table schema, with value equality over all three strings so
 * instances can serve as hash keys; a null part hashes as zero.
 */
using System;

namespace LanlaTra.SqlParsers
{
    public class SelectedColumn
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public string TableSchema { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as SelectedColumn;
            if (null != other)
            {
                return Name == other.Name && Table == other.Table && TableSchema == other.TableSchema;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return CombineHashcodes(CombineHashcodes(Name?.GetHashCode() ?? 0, Table?.GetHashCode() ?? 0), TableSchema?.GetHashCode() ?? 0);
        }

        static int CombineHashcodes(int h1, int h2)
        {
            // Multiplies h1 by 33 through shift-and-add, then XORs in h2; for example, h1=1 and
            // h2=2 give 33^2=35.
            return ((h1 << 5) + h1) ^ h2;
        }
    }
}
