/*
 * Well-known protect sink identifiers for the metadata model, written as lowercase hyphenated
 * strings; compare against these constants rather than retyping the text.
 */
namespace LanlaTra.Ipc.Sdk.Models.V1Metadata
{
    public static class V1MetadataWellKnownProtectSinkIds
    {
        public const string Deserialization = "deserialization";
        public const string FileOperation = "file-operation";
        public const string DatabaseQuery = "database-query";
        public const string FileUpload = "file-upload";
        public const string ProcessStart = "process-start";
    }
}
