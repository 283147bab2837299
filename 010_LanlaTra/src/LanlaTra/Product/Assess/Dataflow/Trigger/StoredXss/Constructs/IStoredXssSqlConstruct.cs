namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Constructs
{
    /// <summary>
    /// One statement a SQL listener resolved from a command: a read (SELECT) or a write (INSERT,
    /// UPDATE, MERGE) with the columns it touches.
    /// </summary>
    public interface IStoredXssSqlConstruct
    {
    }
}
