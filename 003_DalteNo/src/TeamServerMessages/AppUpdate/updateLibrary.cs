/*
 * Represents one assembly as a library entry in the update message, with each property mapped to a
 * hyphenated XML element such as lines-of-code or used-class-count. The constructor that takes an
 * AssemblyDefinition copies its values and keeps the definition itself in a field the serializer
 * ignores. The parameterless constructor leaves every property unset, for the XML serializer to
 * fill when reading.
 */
using DalteNo.Utilities;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security;

using s = DalteNo.TeamServerMessages.AppUpdate;

namespace DalteNo.TeamServerMessages.AppUpdate
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class updateLibrary
    {
        #region Data members

        //this is not in the update.xml sent to team server for the update (deprecated), but don't want to get rid of it since it's used in the library calc
        [System.Xml.Serialization.XmlIgnore()]
        [System.NonSerialized]
        public AssemblyDefinition _assembly;

        #endregion

        public updateLibrary()
        {

        }

        public updateLibrary(AssemblyDefinition assembly)
        {
            _assembly = assembly;

            // For a FilePath of C:\app\bin\x.dll this gives url file:/C:\app\bin\x.dll and file
            // x.dll, the name without its directory.
            this.url = "file:/" + assembly.FilePath;
            this.file = Path.GetFileName(assembly.FilePath);
            this.sha1 = assembly.FileHash;
            this.linesofcode = assembly.LinesOfCode;
            // internal-date is taken from EpochCompileDate and external-date from
            // EpochFileLastModifiedDate, both copied unchanged.
            this.internaldate = assembly.EpochCompileDate;
            this.externaldate = assembly.EpochFileLastModifiedDate;
            this.manifest = _assembly.AssemblyFullName;

            this.classcount = _assembly.ClassCount;
            this.usedclasscount = _assembly.UsedClassCount;

            this.version = _assembly.Version;
        }

        #region Properties

        [System.Xml.Serialization.XmlElementAttribute("url")]
        public string url { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("file")]
        public string file { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("sha1")]
        public string sha1 { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("lines-of-code")]
        public ulong linesofcode { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("internal-date")]
        public ulong internaldate { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("external-date")]
        public ulong externaldate { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("manifest")]
        public string manifest { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("class-count")]
        public Int32 classcount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("used-class-count")]
        public Int32 usedclasscount { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("version")]
        public string version { get; set; }

        /// <summary>
        /// Neither constructor sets this, so it stays null and the tags element is left out of the
        /// XML unless assigned.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("tags")]
        public string tags { get; set; }
        #endregion
    }
}
