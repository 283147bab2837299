/*
 * Describes one log enhancer: an id, api, format and name, plus a TeamServerLogLevel and a
 * LogType, each mapped to a lowercase wire key.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class LogEnhancer
    {
        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "api")]
        public string Api { get; set; }

        [DataMember(Name = "format")]
        public string Format { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "level")]
        public TeamServerLogLevel Level { get; set; }

        [DataMember(Name = "type")]
        public LogType Type { get; set; }

        /// <summary>
        /// Returns false for null or a different runtime type and true for the same reference.
        /// Otherwise it compares all six properties. Strings use ordinal equality through ==, so an
        /// Api of "Foo" and one of "foo" are unequal. A property added to the class must be added
        /// here, or instances differing only in it compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            LogEnhancer other = (LogEnhancer) obj;
            return
                Id == other.Id
                && Api == other.Api
                && Format == other.Format
                && Name == other.Name
                && Level == other.Level
                && Type == other.Type;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
