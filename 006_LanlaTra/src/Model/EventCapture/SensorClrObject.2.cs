namespace LanlaTra.Model.EventCapture
{
    /// <summary>
    ///     Reprensets an object who's properties are stored for easy access later
    /// </summary>
    public class SensorClrObject
    {
        /// <summary>
        ///     Referring to the semantics of taint, <para />
        ///     We use the term 'tracked' for values which are believed to be "Tainted" already, and those which could result in Tainting,
        ///     i.e. a value that could propogate Taint to another object, should it be determined that Taint has propagated for that object.
        /// </summary>
        public bool Tracked { get; set; }

        /// <summary>
        ///     This is the parameter's HashCode, to be used in Tracking, Replay, and Correlation
        /// </summary>
        public int HashCode { get; set; }

        /// <summary>
        ///     The Value is like the payload for an Event Log, all of the information pertinent to this object
        ///     at this point in the program. This becomes the payload in XML/JSON/binary that is used in Replay
        ///     and in Remote Logging (to the TeamServer) as well.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        ///     Whether or not we should append the HashCode to the Value in any output.
        /// </summary>
        public bool NeedsHashCodeAppended { get; set; }
    }
}
