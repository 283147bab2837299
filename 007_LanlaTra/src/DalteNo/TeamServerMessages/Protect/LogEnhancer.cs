/*
 * Log-enhancer settings made of an id, an API, a format, a name, a level and a log type; the level
 * type comes from the ServerStartup messages namespace. Equals treats two enhancers as equal only
 * when all six values match. ProtectFeatures passes its LogEnhancers lists to
 * CollectionUtil.IsSameList.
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
        /// Null and any other runtime type are rejected before the cast, so the cast below cannot
        /// throw. The ReferenceEquals shortcut only skips the field comparisons. String fields
        /// compare by ordinal value, and Level and Type compare as enum values.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // If passed parameter is the same as this object
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var objAsLogEnhancer = (LogEnhancer)obj;
            if (Id != objAsLogEnhancer.Id)
            {
                return false;
            }

            if (Api != objAsLogEnhancer.Api)
            {
                return false;
            }

            if (Format != objAsLogEnhancer.Format)
            {
                return false;
            }

            if (Name != objAsLogEnhancer.Name)
            {
                return false;
            }

            if (Level != objAsLogEnhancer.Level)
            {
                return false;
            }

            if (Type != objAsLogEnhancer.Type)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
