using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>AspNetFramework message definition class.</summary>
    [ProtoContract]
    public enum AspNetFramework
    {
        /// <summary>Unknown message definition value.</summary>
        [ProtoEnum] Unknown = 0,

        /// <summary>WebForms message definition value.</summary>
        [ProtoEnum] WebForms = 1,

        /// <summary>Mvc message definition value.</summary>
        [ProtoEnum] Mvc = 2,

        /// <summary>WebPages message definition value.</summary>
        [ProtoEnum] WebPages = 3,

        /// <summary>WCF_Client message definition value.</summary>
        [ProtoEnum] WCF_Client = 4,

        /// <summary>WebAPI message definition value.</summary>
        [ProtoEnum] WebAPI = 5,

        /// <summary>WCF_Service message definition value.</summary>
        [ProtoEnum] WCF_Service = 6,

        /// <summary>Asmx_Service message definition value.</summary>
        [ProtoEnum] Asmx_Service = 7,

        /// <summary>SignalR message definition value.</summary>
        [ProtoEnum] SignalR = 8,

        /// <summary>ASP.NET Core MVC. </summary>
        [ProtoEnum] AspNetCoreMvc = 9,

        /// <summary>ASP.NET Core Razor Pages. </summary>
        [ProtoEnum] AspNetCoreRazorPages = 10
    }
}
