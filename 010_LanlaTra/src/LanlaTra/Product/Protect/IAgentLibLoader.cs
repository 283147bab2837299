namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Loads the native rules library.
    /// </summary>
    public interface IAgentLibLoader
    {
        bool LoadLibrary();
    }
}
