/*
 * Holds string ids for optional protect features: version 2 worth-watching for SQL and command
 * injection, input canonicalization and base64 decoding.
 */
namespace LanlaTra.Product.Protect.Rules
{
    public static class ProtectFeatureIds
    {
        public const string SqliWorthWatchingV2 = "sqli-worth-watching-v2";
        public const string CmdiWorthWatchingV2 = "cmdi-worth-watching-v2";
        public const string InputCanonicalization = "input-canonicalization";
        public const string Base64Decoding = "base-64-decoding";
    }
}
