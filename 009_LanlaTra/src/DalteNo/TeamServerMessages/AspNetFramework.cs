using System;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Enum for the fully resolved ASP.NET framework that the agent is loaded into.
    /// </summary>
    [ProtoContract]
    public enum AspNetFramework
    {
        /// <summary>
        /// Unknown
        /// Probably when Asp.Net core is run out of process
        /// </summary>
        [ProtoEnum]
        Unknown = 0,

        /// <summary>
        /// Asp.Net Web Forms / WebApi in IIS
        /// .../Controller/action[/param1/param2]
        /// </summary>
        [ProtoEnum]
        WebForms = 1,

        /// <summary>
        /// Asp.Net MVC
        /// .../Controller/action[?param1=XXX&param2=XXX]
        /// </summary>
        [ProtoEnum]
        Mvc,

        /// <summary>
        /// Asp.Net WebPages
        /// </summary>
        [ProtoEnum]
        WebPages,

        /// <summary>
        /// Wcf (client)
        /// </summary>
        [ProtoEnum]
        WCF_Client,

        /// <summary>
        /// Asp.Net WebAPI
        /// .../Controller/[ControllerMethod/][path_id/path_id/
        /// or
        /// .../method?query1=xxx&query2=xxx
        /// </summary>
        [ProtoEnum]
        WebAPI,

        /// <summary>
        /// Wcf (service)
        /// </summary>
        [ProtoEnum]
        WCF_Service,

        /// <summary>
        /// Asmx (webservice)
        /// </summary>
        [ProtoEnum]
        Asmx_Service,

        /// <summary>
        /// SignalR
        /// </summary>
		[ProtoEnum]
        SignalR,

        /// <summary>
        /// Asp.Net Core Mvc
        /// </summary>
        [ProtoEnum]
        AspNetCoreMvc,

        /// <summary>
        /// Asp.Net Core Razor Pages
        /// </summary>
        [ProtoEnum]
        AspNetCoreRazorPages,
    }
}
