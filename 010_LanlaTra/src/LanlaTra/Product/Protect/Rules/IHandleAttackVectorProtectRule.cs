using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>
    /// A rule that handles an input found to be an attack vector.
    /// </summary>
    public interface IHandleAttackVectorProtectRule
    {
        void HandleAttackVector(UserInputType userInputType, string name, string value, InputEvaluation eval = null);
    }
}
