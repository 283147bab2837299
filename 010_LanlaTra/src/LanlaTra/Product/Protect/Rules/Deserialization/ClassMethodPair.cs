namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    /// <summary>
    /// A class name and method name pair. Bundling these up helps tell us
    /// where an invokation occured and what class it came from.
    /// </summary>
    internal class ClassMethodPair
    {
        /// <summary>
        /// The name of the class that contains the method about to be invoked.
        /// </summary>
        internal string ClassName { get; }
        /// <summary>
        /// The name of the method about to be invoked.
        /// </summary>
        internal string MethodName { get; }
        /// <summary>
        /// Construct the an instance.
        /// </summary>
        /// <param name="c">the class name</param>
        /// <param name="m">the method name</param>
        internal ClassMethodPair(string c, string m)
        {
            // Both names are stored exactly as passed, with no null check.
            this.ClassName = c;
            this.MethodName = m;
        }
    }
}
