/*
 * A write query's target column, its table and its parameter position.
 */
namespace LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers
{
    public class ModifiedColumn
    {
        public string Name { get; set; }
        public string Table { get; set; }
        public int ParameterIndex { get; set; }
    }
}
