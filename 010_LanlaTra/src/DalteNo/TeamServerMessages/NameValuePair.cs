using System;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages {
    /// <summary>
    /// A basic name value pair class.
    /// </summary>
    [Serializable]
    [Obsolete("Use anything else, but not this type in the TeamServerMessages namespace.")]
    public class NameValuePair {
        /// <summary>
        /// Constructor without values to used by xml deserializer.
        /// </summary>
        public NameValuePair() {
        }

        /// <summary>
        /// Constructor from name and value.
        /// </summary>
        /// <param name="n">name</param>
        /// <param name="v">value</param>
        public NameValuePair(string n, string v) {
            // Both values are stored as given, null included, and written out as XML attributes.
            name = n;
            value = v;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        [XmlAttribute]
        public string name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        [XmlAttribute]
        public string value { get; set; }
    }
}
