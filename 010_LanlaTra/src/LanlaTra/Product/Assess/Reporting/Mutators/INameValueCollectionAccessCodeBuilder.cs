namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// Writes the code that reads one entry of a name-value collection, for the finding's events.
    /// </summary>
    public interface INameValueCollectionAccessCodeBuilder
    {
        string Build(string collectionSourceSignature, string keyOrIndex);
    }
}
