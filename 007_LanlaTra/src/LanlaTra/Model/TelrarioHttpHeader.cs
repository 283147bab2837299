/*
 * Holds one HTTP header as a settable name/value pair, built empty or from both values, and
 * renders it in header-line form.
 */
namespace LanlaTra.Model
{
    public class TelrarioHttpHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public TelrarioHttpHeader()
        {

        }

        public TelrarioHttpHeader(string n, string v)
        {
            Name = n;
            Value = v;
        }

        /// <summary>
        /// String concatenation turns a null Name or Value into empty text, so a header with a null
        /// Value prints as "Name: ".
        /// </summary>
        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }
}
