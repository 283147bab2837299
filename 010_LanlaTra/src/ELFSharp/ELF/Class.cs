/*
 * Values are 0 for 32-bit, 1 for 64-bit, and 2 for non-ELF input.
 */
namespace ELFSharp.ELF
{

    public enum Class
    {
        NotELF = 2,
        Bit32 = 0,
        Bit64 = 1
    };
}
