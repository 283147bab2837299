namespace DalteNo.DryIoc.Extensions.Scanning.Conventions
{
    /// <summary>
    /// Define a set of extension methods that add discovery entries into the 
    /// <see cref="ScanContext"/>.
    /// </summary>
    public static class ConventionExtensions
    {
        /// <summary>
        /// Apply the default interface convention to the incoming
        /// <see cref="ScanContext"/>.
        /// </summary>
        /// <param name="context">The provided definition of contexts.</param>
        public static void ApplyDefaultInterfaceConvention(this ScanContext context)
        {
            // Each call adds a new convention instance, so calling this twice adds the convention
            // twice; what the context does with duplicates depends on ApplyConvention.
            context.ApplyConvention(new RegisterDefaultInterface());
        }

        /// <summary>
        /// Apply the single interface convention to the incoming
        /// <see cref="ScanContext"/>.
        /// </summary>
        /// <param name="context">The provided definition of contexts.</param>
        public static void ApplySingleInterfaceConvention(this ScanContext context)
        {
            // Can be combined with the default interface convention; a class named Foo whose only
            // interface is IFoo would then be matched by both.
            context.ApplyConvention(new RegisterSingleInterface());
        }
    }
}
