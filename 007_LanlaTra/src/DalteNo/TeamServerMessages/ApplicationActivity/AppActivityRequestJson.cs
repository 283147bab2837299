/*
 * Holds one application-activity request, pairing protect and inventory activity with the
 * milliseconds since the last update.
 */
namespace DalteNo.TeamServerMessages.ApplicationActivity
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AppActivityRequestJson
    {
        /// <summary>
        /// This is written under the key "defend", not under its property name.
        /// </summary>
        [DataMember(Name = "defend")]
        public ProtectActivity Protect { get; set; }

        [DataMember(Name = "inventory")]
        public InventoryActivity Inventory { get; set; }

        [DataMember(Name = "lastUpdate")]
        public long MillisecondsSinceLastUpdate { get; set; }
    }
}
