/*
 * Serializable name and value pair whose lowercase properties map to XML attributes "name" and
 * "value". Every use of the type produces a compiler warning because it is marked Obsolete.
 */
using System;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages
{
    [Obsolete("Use anything else, but not this type in the TeamServerMessages namespace.")]
    [Serializable]
    public class NameValuePair
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build the object before it
        /// sets the attributes.
        /// </summary>
        public NameValuePair()
        {
        }

        public NameValuePair(string n, string v)
        {
            name = n;
            value = v;
        }

        [XmlAttribute] public string name { get; set; }

        [XmlAttribute] public string value { get; set; }
    }
}
