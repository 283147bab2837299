namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Values parsed out of a database connection string.
    /// </summary>
    public class ParseResult
    {
        /// <summary>
        /// Whether the connection string could be parsed.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Protocol used to reach the database.
        /// </summary>
        public string Protocol { get; set; }

        /// <summary>
        /// Host of the database server.
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Port of the database server.
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Name of the database.
        /// </summary>
        public string Database { get; set; }

        /// <summary>
        /// Vendor of the database.
        /// </summary>
        public string Vendor { get; set; }
    }
}
