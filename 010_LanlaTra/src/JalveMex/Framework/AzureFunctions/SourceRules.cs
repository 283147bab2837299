namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Named constants of Azure Functions source rules
    /// </summary>
    public static class SourceRules
    {
        /// <summary>
        /// The switch in SourceRuleFactory matches on this exact value, so renaming it changes
        /// which rule names resolve.
        /// </summary>
        public const string FunctionInvoker_InvokeAsync = "Azure Functions FunctionInvoker.InvokeAsync";
    }
}
