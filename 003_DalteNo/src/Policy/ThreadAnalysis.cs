namespace DalteNo.Policy
{
    /// <summary>
    /// How thread stack traces are captured and sent to Team Server: every frame, or the web
    /// request's frames only.
    /// </summary>
    public enum ThreadAnalysis
    {
        Full,
        Web
    }
}
