/*
 * Holds the string keys used for supplemental data entries, as static readonly fields.
 */
namespace LanlaTra.Model.Http
{
    public static class SupplementalDataConstants
    {
        public static readonly string ControlId = "control-id";
        public static readonly string FillingFormCollection = "filling-form-collection";
    }
}
