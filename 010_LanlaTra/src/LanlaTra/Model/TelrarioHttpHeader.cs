/*
 * Holds one HTTP header as a name and value pair, and ToString renders it as "Name: Value", such
 * as "Accept: text/html".
 */
namespace LanlaTra.Model
{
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
            return Name + ": " + Value;
        }
    }
}
