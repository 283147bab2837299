namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Locate and return the location of an Azure Function host file (including file name).
    /// </summary>
    public interface IHostFileProvider
    {
        /// <summary>
        /// Returns a fully qualified path + file name to the host file.
        /// </summary>
        /// <returns>A fully qualified path, including file name, to the host file; null if no host
        /// file is found.</returns>
        string GetHostFilePath();
    }
}
