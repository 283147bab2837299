/*
 * Mutable name/value pair for an HTTP header, formatted as "Name: Value".
 */
using System;

namespace DalteNo.SensorsMessages
{
    public class TelrarioHttpHeader
    {
        /// <summary>
        /// Leaves both Name and Value null until they are set.
        /// </summary>
        public TelrarioHttpHeader() { }
        private string _name;

        public TelrarioHttpHeader(String n, String v)
        {
            Name = n;
            Value = v;
        }
        public string Name 
        { 
            get => _name; 
            set => _name = value; 
        }

        private string _value;
        public string Value 
        { 
            get => _value;
            set => _value = value; 
        }
        /// <summary>
        /// A null name or value concatenates as an empty string, so an unset header prints as ": ".
        /// </summary>
        public override string ToString()
        {
            return Name + ": " + Value;
        }
    }

}
