/*
 * Describes the application update message as an XML tree. The root update element carries a
 * timestamp, a components list whose children are named db, ldap or ws, technology and library
 * lists, and coverage, view and route sections. The constructor fills in the components object and
 * both lists, so a newly built update writes them as present but empty, while coverage, view and
 * routes stay null until assigned.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages.AppUpdate
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class update
    {
        [System.Xml.Serialization.XmlElement()]
        public long timestamp { get; set; }

        public updateComponents components { get; set; }

        /// <summary>
        /// Written as a technologies element with one technology child per string.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("technology", IsNullable = false)]
        public string[] technologies { get; set; }

        public update()
        {
            this.components = new updateComponents();

            this.libraries = _emptyLibraries;
            this.technologies = StringUtility.GetEmptyStringArray();
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("library", IsNullable = false)]
        public updateLibrary[] libraries { get; set; }

        /// <summary>
        /// A zero-length array has no slots to change, so every update can share this one static
        /// instance.
        /// </summary>
        private static updateLibrary[] _emptyLibraries = new updateLibrary[0];

        public coverage coverage { get; set; }

        public view view { get; set; }

        public DalteNo.TeamServerMessages.Details.RouteBasedCoverageDTM[] routes { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class updateComponents
    {

        private ComponentBase[] itemsField;

        /// <summary>
        /// Each entry's runtime type picks its element name (db, ldap or ws), and on reading the
        /// element name picks the class to create.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("db", typeof(DatabaseComponent))]
        [System.Xml.Serialization.XmlElementAttribute("ldap", typeof(LdapComponent))]
        [System.Xml.Serialization.XmlElementAttribute("ws", typeof(WsComponent))]
        public ComponentBase[] Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
    }

    [XmlRoot("coverage")]
    public class coverage
    {
        [XmlAttribute("class-loc")]
        public ulong ClassLinesOfCode { get; set; }

        public coverage()
        {
        }
    }
}
