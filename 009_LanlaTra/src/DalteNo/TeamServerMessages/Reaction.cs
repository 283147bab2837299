/*
 * Holds one reaction entry, made of a message, a LogLevel and an Operation, read by DataContract
 * from the message, level and operation keys. It has no protobuf tags and no Equals override, so
 * instances compare by reference.
 */
using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages
{
    [DataContract]
    public class Reaction
    {
        private string message;
        private LogLevel level;
        private Operation operation;

        [DataMember (Name = "message")]
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        [DataMember (Name = "level")]
        public LogLevel Level
        {
            get { return level; }
            set { level = value; }
        }

        [DataMember (Name = "operation")]
        public Operation Operation
        {
            get { return operation; }
            set { operation = value; }
        }
    }
}
