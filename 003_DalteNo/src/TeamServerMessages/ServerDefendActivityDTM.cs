namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;


    /// <summary>
    /// Log enhancer activity sent to Team Server.
    /// </summary>
    [DataContract]
    public class ServerDefendActivityDTM
    {
        /// <summary>
        /// Count of log enhancer matches by lib Id.
        /// </summary>
        [DataMember(Name = "logEnhancers")]
        public Dictionary<long, int> LogEnhancers { get; set; }
    }
}
