namespace LanlaTra.Model.EventCapture
{
    /// <summary>
    /// Captured view of one object in a method call: the instance, an argument or the return value.
    /// </summary>
    public class SensorClrObject
    {
        /// <summary>
        /// Whether this object is tracked or not.
        /// </summary>
        public bool Tracked { get; set; }

        /// <summary>
        /// The hashcode used to identify the object.
        /// </summary>
        public int HashCode { get; set; }

        /// <summary>
        /// The value of the object. This will be null for all parameters except strings.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Whether we should include the hashcode as part of the `data` element on the wire. When true,
        /// the tracked value will have the hashcode appended. This
        /// should always be false for `this` and parameters
        /// </summary>
        public bool NeedsHashCodeAppended { get; set; }
    }
}
