/*
 * Names the configuration sections that rules ask the wrapper for, plus two attribute comparison
 * modes.
 */
namespace GalveLor.WebConfig
{
    public enum SectionName
    {
        Authorization,
        Compilation,
        ConnectionStrings,
        CustomErrors,
        FormsAuth,
        HttpCookies,
        HttpRuntime,
        Location,
        Membership,
        Pages,
        RoleManager,
        SessionState,
        Trace,
        ServiceModel
    }

    /// <summary>
    /// Explicit values 0 and 1 pin the numbering of the two modes.
    /// </summary>
    internal enum VerifyMode
    {
        AttributeIsExactMatchForValue = 0,
        AttributeIsAnythingExceptValue = 1
    }
}
