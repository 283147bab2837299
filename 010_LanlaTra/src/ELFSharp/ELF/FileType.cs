/*
 * ELF object file types, stored as ushort values numbered 0 through 4.
 */
namespace ELFSharp.ELF
{
    public enum FileType : ushort
    {
        None = 0,
        Relocatable = 1,
        Executable = 2,
        SharedObject = 3,
        Core = 4
    };
}
