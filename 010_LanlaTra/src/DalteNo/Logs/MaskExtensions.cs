namespace DalteNo.Logs
{
    /// <summary>
    /// Masks a string that may hold application data before it is logged, as <see cref="Log.Mask"/> does.
    /// </summary>
    public static class MaskExtensions
    {
        public static string Mask(this string value)
        {
            return (string)Log.Mask(value);
        }
    }
}
