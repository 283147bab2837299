namespace DalteNo.Reflection
{
    /// <summary>
    /// Interface to permit obtaining an object instance from a reference to that object. The reference internally is a reflection construct
    /// (such as a FieldInfo, or PropertyInfo) that has the type on which the field or property is declared, but no object. This interface
    /// permits obtaining the instance and setting it on the object. This is useful in multiple places in the Sensors, since it permits us to
    /// recursively obtain the current state of the object. In particular, in for VB6, classes are represented by FieldInfo classes; since
    /// we don't have the object instance, we wouldn't be able to get the object instance without this interface.
    /// </summary>
    public interface IObjectAccessor
    {
        /// <summary>
        /// Gets whether the object has an internal reference set. If the object is a FieldInfo representing a primitive type,
        /// would always be false (since there isn't an object reference.)
        /// </summary>
        bool IsFullyBound { get; }

        /// <summary>
        /// Gets or sets the object instance that is linked to this IObjectAccessor. 
        /// </summary>
        object Instance { get; set; }
    }
}
