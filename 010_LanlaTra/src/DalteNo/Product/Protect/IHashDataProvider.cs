namespace DalteNo.Product.Protect
{
    /// <summary>
    /// The data the AgentLib experiment hashes (written from its implementer, HashDataProvider).
    /// </summary>
    public interface IHashDataProvider
    {
        string GetHashData();
    }
}
