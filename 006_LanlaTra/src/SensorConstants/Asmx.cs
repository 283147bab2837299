/*
 * Single string constant used as a key for an ASMX SOAP action.
 */
namespace LanlaTra.SensorConstants
{
    public static class Asmx
    {
        public const string AsmxActionKey = "asmx-soap-action";
    }
}
