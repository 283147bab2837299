namespace DalteNo.Policy
{
    /// <summary>
    /// How we locate a piece of data inside a method.
    /// </summary>
    public enum DataPointerType
    {
        /// <summary>
        /// The instance (this) object.
        /// </summary>
        ThisObject,

        /// <summary>
        /// A method parameter.
        /// </summary>
        Parameter,

        /// <summary>
        /// The method's return value.
        /// </summary>
        Return
    }
}
