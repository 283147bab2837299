/*
 * Lower-case text forms named after the four ProtectionMode members, each a const copied into code
 * that uses it.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    public static class ProtectionModeConstants
    {
        public const string Off = "off";
        public const string Monitor = "monitor";
        public const string Block = "block";
        public const string BlockAtPerimeter = "block_at_perimeter";
    }
}
