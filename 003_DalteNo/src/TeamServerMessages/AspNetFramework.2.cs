/*
 * ASP.NET framework kinds as a protobuf contract enum; members take implicit values in declaration
 * order from zero, so inserting one mid-list renumbers the later members on the wire.
 */
namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;

    [ProtoContract]
    public enum AspNetFramework
    {
        [ProtoEnum]
        Unknown,

        [ProtoEnum]
        WebForms,

        [ProtoEnum]
        Mvc,

        [ProtoEnum]
        WebPages,

        [ProtoEnum]
        WCF_Client,

        [ProtoEnum]
        WebAPI,

        [ProtoEnum]
        WCF_Service,

        [ProtoEnum]
        Asmx_Service,

        [ProtoEnum]
        SignalR,

        [ProtoEnum]
        AspNetCoreMvc,

        [ProtoEnum]
        AspNetCoreRazorPages,
    }
}
