namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// A route signature that describes an observation of an application route. 
    /// </summary>
    public interface IRouteObservationSignature
    {
        /// <summary>
        /// A route signature built against an observation of an application route.
        /// </summary>
        string Signature { get; }

        /// <summary>
        /// The framework the observation is attributed to. Create receives only a url and a
        /// location, so an implementation has to derive this value from those inputs or from its
        /// own state.
        /// </summary>
        string FrameworkName { get; }
    }

    /// <summary>
    /// A IRouteObservationSignature factory interface. Converts a request URL and location into a
    /// route signature that describes a route observation.
    /// </summary>
    public interface IRouteObservationSignatureFactory
    {
        /// <summary>
        /// Converts a request URL and location into a IRouteObservationSignature instance
        /// that describes a route observation.
        /// </summary>
        /// <param name="url">A request URL observed by the route coverage module. This value may be
        /// null.</param>
        /// <param name="location">A scan location associated with some route definition.</param>
        /// <returns></returns>
        IRouteObservationSignature Create(string url, string location);
    }
}
