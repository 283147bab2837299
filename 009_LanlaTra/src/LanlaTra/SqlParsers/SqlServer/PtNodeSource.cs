/*
 * Base for anything a column can be read from, such as a table or derived source.
 */
namespace LanlaTra.SqlParsers.SqlServer
{
    public abstract class PtNodeSource
    {
        public string Alias { get; set; }
    }
}
