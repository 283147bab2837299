/*
 * Delegates masking of a logged value to the current masked-values context.
 */
using DalteNo.Logs.Internal;

namespace DalteNo.Logs
{
    public static class Log
    {
        public static object Mask(object value, string name = null)
        {
            return MaskedValuesContext.Current.Mask(value, name);
        }
    }
}
