namespace LanlaTra.Protect.Rules.Deserialization
{
    /// <summary>
    /// Defines unique classes and methods for applying to rule processing dispatch.
    /// </summary>
    internal class ClassMethodPair
    {
        internal string ClassName { get; }
        internal string MethodName { get; }
        
        /// <summary>
        /// Both values are stored as given; no null check is done.
        /// </summary>
        internal ClassMethodPair(string c, string m)
        {
            ClassName = c;
            MethodName = m;
        }
    }
}
