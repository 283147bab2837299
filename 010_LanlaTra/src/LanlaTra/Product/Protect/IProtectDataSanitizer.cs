using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Masks sensitive values in an attack vector and in a rule's details before they are reported.
    /// </summary>
    public interface IProtectDataSanitizer
    {
        UserInputDTM SanitizeAttackVector(UserInputDTM attackVector);

        object SanitizeDetails(object details);
    }
}
