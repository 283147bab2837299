namespace LanlaTra.Product.Protect.Rules.Xxe
{
    /// <summary>
    /// Holds the public and system identifiers of an entity.
    /// </summary>
    public class EntityWrapper
    {
        public string PublicId
        {
            get;
            set;
        }

        public string SystemId
        {
            get;
            set;
        }

        public EntityWrapper(string publicId, string systemId)
        {
            PublicId = publicId;
            SystemId = systemId;
        }
    }
}
