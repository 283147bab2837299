namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// The configuration sections the rules read; ConfigSectionBuilder knows where each one sits.
    /// </summary>
    public enum SectionName
    {
        Authorization,
        Compilation,
        ConnectionStrings,
        CustomBindingSecurity,
        CustomErrors,
        CustomHeaders,
        FormsAuthentication,
        HttpCookies,
        HttpRuntime,
        Membership,
        Pages,
        RoleManager,
        ServiceBehaviors,
        SessionState,
        Trace
    }
}
