/*
 * Holds a column reference as name, table and schema strings and gives it value equality, so
 * instances naming the same column compare equal and hash alike.
 */
using System;

namespace LanlaTra.SqlParsers
{
    public class SelectedColumn
    {
        private string name;
        private string table;
        private string tableSchema;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public string Table
        {
            get
            {
                return this.table;
            }
            set
            {
                this.table = value;
            }
        }

        public string TableSchema
        {
            get
            {
                return this.tableSchema;
            }
            set
            {
                this.tableSchema = value;
            }
        }

        /// <summary>
        /// Compares the three strings ordinally and case-sensitively, where null matches only null;
        /// any argument that is not a SelectedColumn falls back to object equality and yields
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            SelectedColumn leftColumn = obj as SelectedColumn;
            if(leftColumn == null)
            {
                return base.Equals(obj);
            }
            SelectedColumn rightColumn = this;
            if(leftColumn.Name == rightColumn.Name && leftColumn.Table == rightColumn.Table && leftColumn.TableSchema == rightColumn.TableSchema)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Null parts hash like empty strings, so null and "" may collide without being equal.
            return CombineHashCodes(CombineHashCodes((this.Name ?? string.Empty).GetHashCode(), (this.Table ?? string.Empty).GetHashCode()), (this.TableSchema ?? string.Empty).GetHashCode());
        }

        private static int CombineHashCodes(int h1, int h2)
        {
            // Multiplies h1 by 33 through shift-and-add, then XORs h2, e.g. h1=1, h2=2 gives
            // 33^2=35.
            return ((h1 << 5) + h1) ^ h2;
        }
    }
}
