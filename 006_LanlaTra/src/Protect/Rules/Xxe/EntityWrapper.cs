/*
 * Holds an external entity's public and system identifiers; either may be null or empty.
 */
namespace LanlaTra.Protect.Rules.Xxe
{
    public class EntityWrapper
    {
        public string PublicId { get; set; }
        public string SystemId { get; set; }

        public EntityWrapper(string publicId, string systemId)
        {
            PublicId = publicId;
            SystemId = systemId;
        }
    }
}
