/*
 * Outcome of one parse; failures come back with Success false and every field null, and Port stays
 * text.
 */
namespace LanlaTra.Product.Inventory.Database.Parsers
{
    public class ParseResult
    {
        public bool Success { get; set; }
        public string Protocol { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Database { get; set; }
        public string Vendor { get; set; }
    }
}
