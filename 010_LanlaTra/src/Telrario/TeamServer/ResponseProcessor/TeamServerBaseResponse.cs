using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Telrario.TeamServer.ResponseProcessor
{
    /// <summary>
    /// A base TeamServer Response object, handles the basics of any and all TeamServer requests.
    /// </summary>
    [DataContract]
    public class TeamServerBaseResponse
    {
        /// <summary>
        /// Gets or sets whether or not the operation succeeded. Only used by applications at the moment.
        /// </summary>
        [DataMember(Name = "success")]
        public bool? Success { get; set; }

        /// <summary>
        /// Gets or sets the messages, generally where errors and recommendations will be placed.
        /// </summary>
        [DataMember(Name ="messages")]
        public IList<string> Messages { get; set; }
    }
}
