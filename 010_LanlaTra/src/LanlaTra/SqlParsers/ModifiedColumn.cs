/*
 * Holds the name, table and integer parameter index of one modified column.
 */
namespace LanlaTra.SqlParsers
{
    public class ModifiedColumn
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public int ParameterIndex { get; set; }

        public ModifiedColumn()
        {
        }
    }
}
