/*
 * Lists the supported application framework kinds and pairs them with the strings sent to Team
 * Server. Every enum member except Unknown has a constant of the same name.
 */
namespace DalteNo.Model
{
    /// <summary>
    /// The supported application framework types.
    /// </summary>
    public enum AppFrameworkType
    {
        /// <summary>
        /// Zero is the enum's default, so any unset field or value reads as Unknown.
        /// </summary>
        Unknown = 0, // Sensible default.
        /// <summary>
        /// These members take the implicit values 1 to 9 in order, so inserting a member shifts
        /// every later value.
        /// </summary>
        Asmx,
        AspNetMvc,
        AspNetWebForms,
        AspNetWebPages,
        WebApi,
        Wcf,
        SignalR,
        AspNetCoreMvc,
        AspNetCoreRazorPages
    }

    /// <summary>
    /// Simple constants for app framework strings sent to Team Server
    /// </summary>
    public static class AppFrameworkConstants
    {
        /// <summary>
        /// These are const, so their values compile into the assemblies that use them, and changing
        /// one means rebuilding those callers.
        /// </summary>
        public const string Asmx                   = "detectedFrameworkAsmxVersion";
        public const string AspNetMvc              = "detectedFrameworkAspNetMvcVersion";
        public const string AspNetWebForms         = "detectedFrameworkAspNetWebFormsVersion";
        public const string AspNetWebPages         = "detectedFrameworkAspNetWebPagesVersion";
        public const string WebApi                 = "detectedFrameworkWebApiVersion";
        public const string Wcf                    = "detectedFrameworkWcfVersion";
        public const string SignalR                = "detectedFrameworkSignalRVersion";

        public const string AspNetCoreMvc          = "detectedFrameworkAspNetCoreMvcVersion";
        public const string AspNetCoreRazorPages   = "detectedFrameworkAspNetCoreRazorPagesVersion";
    }
}
