using System;
using System.Collections.Generic;
using System.Net;

namespace Telrario.TeamServer.Services.Commands
{
    /// <summary>
    /// Interface to abstract the result of an executed TS write command
    /// The IsSuccessStatusCode will contain the result of the attempted
    /// TS write HTTP operation. TeamServerSuccess and TeamServerMessages
    /// will contain information from the payload of the response and indicate
    /// if the write operation to the database was successful. 
    /// </summary>
    public interface ITeamServerCommandResult
    {
        bool IsSuccessStatusCode { get; }
        HttpStatusCode StatusCode { get; }
        Uri RequestUri { get; }
        /// <summary>
        /// Null when the response carried no Retry-After value.
        /// </summary>
        TimeSpan? RetryAfterHeaderValue { get; }
        /// <summary>
        /// Nullable, for when the payload held no success value. It is separate from
        /// IsSuccessStatusCode: a 2xx status with false here still means the write failed.
        /// </summary>
        bool? TeamServerSuccess { get; set; }
        IList<string> TeamServerMessages { get; set; }
    }
}
