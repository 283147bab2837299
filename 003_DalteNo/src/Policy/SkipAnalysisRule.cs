namespace DalteNo.Policy
{
    /// <summary>
    /// Short-circuit a trace. This is used to tell the agent not to trace a particular method. Instead, whenever the
    /// agent calls that method, the agent will just return right away (since there's no point in wasting cycles to
    /// trace an OUTPUT into a log file). "RestrictedToGet" is initially available to deal with a FULLY specific case
    /// so that in the future the flag will allow us to do post-build updates to the assessment policy without
    /// re-instrumenting the application.
    /// Example sigs:
    ///   'org/apache/catalina/connector/CoyoteAdapter.init()V'
    ///   'javax/servlet/http/HttpServlet.init()V'
    ///   'org/apache/log4j/Category.forcedLog(Ljava/lang/String;Lorg/apache/log4j/Priority;Ljava/lang/Object;Ljava/lang/Throwable;)V'
    /// </summary>
    public class SkipAnalysisRule : Rule
    {
        /// <summary>
        /// Written out as restrictedToGet and read back with a default of false.
        /// </summary>
        public bool RestrictedToGet { get; set; }

        /// <summary>
        /// Create a new skip rule.
        /// </summary>
        public SkipAnalysisRule(string name, string sig, bool restrictedToGet, int actionId)
            : base(name, sig, RuleType.Assessment, actionId)
        {
            this.RestrictedToGet = restrictedToGet;
        }
    }
}
