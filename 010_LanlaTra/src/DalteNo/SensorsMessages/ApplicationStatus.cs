/*
 * Reporting status of an application, from 0 Unreported to 6 ShouldBeAnalyzed, each value set
 * explicitly.
 */
namespace DalteNo.SensorsMessages
{
    public enum ApplicationStatus
    {
        Unreported = 0,

        Archived = 1,

        AppCreateFailed = 2,

        ServerStartFailed = 3,

        MetadataError = 4,

        Error = 5,

        ShouldBeAnalyzed = 6
    }
}
