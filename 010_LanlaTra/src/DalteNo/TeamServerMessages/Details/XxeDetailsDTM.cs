using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Details
{
    /// <summary>
    /// An XML document with external entities: where they were declared and which were resolved.
    /// </summary>
    [DataContract]
    public record XxeDetailsDTM
    {
        [DataMember(Name = "xml")]
        public string Xml { get; set; }

        [DataMember(Name = "declaredEntities")]
        public List<DeclaredEntity> DeclaredEntities { get; set; }

        [DataMember(Name = "entitiesResolved")]
        public List<ExternalEntity> EntitiesResolved { get; set; }
    }

    /// <summary>
    /// The range of an entity declaration in the XML, End exclusive.
    /// </summary>
    [DataContract]
    public record DeclaredEntity
    {
        [DataMember(Name = "start")]
        public int Start { get; set; }

        [DataMember(Name = "end")]
        public int End { get; set; }
    }

    /// <summary>
    /// An external entity the XML parser resolved.
    /// </summary>
    [DataContract]
    public record ExternalEntity
    {
        [DataMember(Name = "publicId")]
        public string PublicId { get; set; }

        [DataMember(Name = "systemId")]
        public string SystemId { get; set; }
    }
}
