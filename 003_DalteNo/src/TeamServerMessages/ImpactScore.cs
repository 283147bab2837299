namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Impact score refers to the potential impact to a vulnerability on your application.
    /// We use Low, Medium, Critical and High designations for ease in triaging security flaws.
    /// </summary>
    public enum ImpactScore
    {
        /// <summary>
        /// The numbers rise with severity, so comparing values orders scores from NONE to CRITICAL.
        /// </summary>
        NONE = 0,
        LOW = 1,
        MEDIUM = 2,
        HIGH = 3,
        CRITICAL = 4
    }
}
