namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs
{
    /// <summary>
    /// Traits attached to SQL functions that make a call to them a finding.
    /// </summary>
    public enum FunctionTrait
    {
        // If function is dangerous, example: db level code invocation, file access etc..
        ArbitraryCode,
        // Function has been marked to provide elevated access to db privileged user.
        ElevationAttempt
    }
}
