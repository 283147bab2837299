/*
 * XSS variant of the signature evaluator. It passes its rule id, threshold and dependencies
 * straight to the base class and supplies only the character test that the base class calls
 * through ContainsRequiredExploitCharacters.
 */
namespace LanlaTra.Product.Protect.Rules.Xss.Evaluator
{
using DalteNo.Configurations;
using LanlaTra.Product.Protect.Rules.Evaluators;

/// <summary>
/// An <see cref="SignatureEvaluator"/> specifically for XSS attack detection
/// </summary>
public class XssEvaluator : SignatureEvaluator
{

    public XssEvaluator(string ruleId, int attackThreshold, IConfiguration configuration, IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
        : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
    {
    }

    /// <summary>
    /// Scans the value and returns true at the first of the nine listed characters. Letters, digits
    /// and whitespace alone give false, and so does an empty string.
    /// </summary>
    protected override bool ContainsRequiredExploitCharacters(string value)
    {
        
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            switch (c)
            {
                //(:;<=>'"`
                case '(':
                case ':':
                case ';':
                case '<':
                case '=':
                case '>':
                case '\'':
                case '"':
                case '`':
                    return true;
            }
        }

        return false;
    }
}
}
