/*
 * Byte order values, with little-endian as 0 and big-endian as 1.
 */
namespace ELFSharp
{
    public enum Endianess
    {
        LittleEndian = 0,
        BigEndian = 1
    };
}
