using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// Reports which optional protect behaviours this build supports, such as the ProtectFeatureIds
    /// values.
    /// </summary>
    public interface IProtectFeaturesEvaluator
    {
        // Returns the readonly list of features we have implemented
        IReadOnlyList<string> GetImplementedFeatures();
    }
}
