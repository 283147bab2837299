namespace EvraRel.Reflection
{
    /// <summary>
    /// To bind to a given .NET object use IObjectAccessor.IsFullyBound then use the
    /// Instance property to obtain the object
    /// </summary>
    public interface IObjectAccessor
    {
        /// <summary>
        /// Whether this object accessor is fully bound
        /// </summary>
        bool IsFullyBound { get; }

        /// <summary>
        /// Binds this object accessor to a .NET object 
        /// </summary>
        /// <remarks>This property is of type object as the binder is
        /// a base implementation, meant to be overridden by a stronger typed derivative</remarks>
        object Instance { get; set; }
    }
}
