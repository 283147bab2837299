using LanlaTra.Instrumentation.Policy.DataFlow;
namespace JalveMex.Product.Assess
{
    /// <summary>
    /// <para>
    /// Interface for the specialized rules factory
    /// </para>
    /// <para>
    /// The idea is specialized rules need not to be serialized in the SensorsProfile file,
    /// and they can be shared by more than one framework/extension
    /// </para> 
    ///<para> EX: SourceRule for ASP.NET and ASP.NET CORE are identical,
    /// and in the near future the same holds true for SourceRule used in Azure Functions,
    /// Open Faas, etc
    /// </para>
    /// </summary>
    public interface ISpecializedSourceRuleFactory
    {
        /// <summary>
        /// Factory method, given a name, returns a rule for that name 
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        SourceRule Create(string name);
    }
}
