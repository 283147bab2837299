namespace LanlaTra.Model
{
    /// <summary>
    /// A valueholder class for an http header.
    /// </summary>
    public class TelrarioHttpHeader
    {
        public TelrarioHttpHeader() { }
        public TelrarioHttpHeader(string n, string v)
        {
            this.Name = n;
            this.Value = v;
        }
        /// <summary>
        /// Holds the name of the header.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Holds the value of the header.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Convert the key value pair into a string representation.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: Name "Accept" and Value "text/html" give "Accept: text/html". A null part
            // renders as empty.
            return Name + ": " + Value;
        }
    }
}
