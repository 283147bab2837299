using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Log enhancer definition as returned from TS.
    /// </summary>
    [ProtoContract, DataContract]
    public class LogEnhancer
    {
        /// <summary>
        /// Database key.
        /// </summary>
        [DataMember(Name = "id"), ProtoMember(1)]
        public long Id { get; set; }

        /// <summary>
        /// API call which should trigger this enhancer e.g.  'error'.
        /// </summary>
        [DataMember(Name = "api"), ProtoMember(2)]
        public string Api { get; set; }

        /// <summary>
        /// Message format to use in the log when there is a match. 
        /// Format should include a %s somewhere to insert the user supplied arguments.
        /// </summary>
        [DataMember(Name = "format"), ProtoMember(3)]
        public string Format { get; set; }

        /// <summary>
        /// Function to invoke to return the arguments for the message.
        /// </summary>
        [DataMember(Name = "name"), ProtoMember(4)]
        public string Name { get; set; }

        /// <summary>
        /// Log4Net log level.
        /// </summary>
        [DataMember(Name = "level"), ProtoMember(5)]
        public LogLevel Level { get; set; }

        /// <summary>
        /// Log4js log level.
        /// </summary>
        [DataMember(Name = "type"), ProtoMember(6)]
        public LogType Type { get; set; }

        /// <summary>
        /// Equality compares every field, including both log levels, so changing only Level or Type
        /// makes a different enhancer.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Exact type match is required; null or any other type, subclasses included, compares
            // unequal.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // This cast is safe only because of the type check above.
            var enhancer = (LogEnhancer)obj;

            return Id == enhancer.Id &&
                   Api == enhancer.Api &&
                   Format == enhancer.Format &&
                   Name == enhancer.Name &&
                   Level == enhancer.Level &&
                   Type == enhancer.Type;
        }

        /// <summary>
        /// The hash stays reference-based and does not follow the value equality above. Equal
        /// enhancers in a HashSet or as dictionary keys may not be found.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
