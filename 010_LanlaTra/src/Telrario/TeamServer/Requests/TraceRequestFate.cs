namespace Telrario.TeamServer.Requests
{
    /// <summary>
    /// Fate values that can be assigned to a trace request.
    /// </summary>
    public static class TraceRequestFate
    {
        /// <summary>
        /// ITeamServerRequest.Fate holds these strings, and comparisons have to match them exactly.
        /// </summary>
        public const string TraceFate_LateStageSuppress = "LateStageSuppress";
        public const string TraceFate_Preflighted = "Preflighted";
        public const string TraceFate_NewFinding = "NewFinding";
    }
}
