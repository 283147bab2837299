namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// An object that creates instances of <see cref="IUniqueIdGetter"/>.
    /// </summary>
    public interface IUniqueIdGetterFactory
    {
        /// <summary>
        /// Creates and returns an instance of <see cref="IUniqueIdGetter"/>.
        /// </summary>
        IUniqueIdGetter Create();
    }
}
