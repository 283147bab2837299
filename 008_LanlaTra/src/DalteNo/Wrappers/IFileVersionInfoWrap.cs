/*
 * Exposes the four numeric parts of a file version separately.
 */
namespace DalteNo.Wrappers
{
    public interface IFileVersionInfoWrap
    {
        int FileMajorPart { get; }

        int FileMinorPart { get; }

        int FileBuildPart { get; }

        int FilePrivatePart { get; }
    }
}
