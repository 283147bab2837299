/*
 * Holds the public id and system id of an XML entity; either may be null.
 */
#nullable enable

namespace LanlaTra.Protect.Rules.Xxe
{
    public class EntityWrapper
    {
        public string? PublicId { get; set; }
        public string? SystemId { get; set; }

        public EntityWrapper( string? publicId, string? systemId )
        {
            PublicId = publicId;
            SystemId = systemId;
        }
    }
}
