namespace JalveMex.Utilities.DatabaseComponents
{
    /// <inheritdoc />
    public class UnknownConnectionStringKeyValueProcessor : SqlServerConnectionStringKeyValueProcessor
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public UnknownConnectionStringKeyValueProcessor():base("Unknown","ado"){}
    }
}
