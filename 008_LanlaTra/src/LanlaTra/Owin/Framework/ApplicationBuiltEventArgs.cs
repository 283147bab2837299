namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Carries the build context of an application whose build has completed.
    /// </summary>
    public class ApplicationBuiltEventArgs
    {
        public IApplicationBuildContext BuildContext { get; set; }
    }
}
