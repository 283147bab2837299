namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// A single HTTP header name and value, formatted by ToString like a header line.
    /// </summary>
    public class TelrarioHttpHeader
    {
        public TelrarioHttpHeader() { }

        public TelrarioHttpHeader(string n, string v)
        {
            Name = n;
            Value = v;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            // Null parts render as empty text, for example "X-Id: " when Value is null.
            return $"{Name}: {Value}";
        }
    }
}
