/*
 * Buckets an integer count into one of five InputSize classes whose bounds grow by powers of ten.
 */
namespace LanlaTra.Telemetry.Performance
{
    public static class InputSizeConvertor
    {
        public static InputSize Convert(int value)
        {
#pragma warning disable SA1025 // Code should not contain multiple whitespace in a row
            // Each bound is an exclusive upper limit: 99 gives NORMAL, 100 gives LARGE, 99999
            // gives XXLARGE and 100000 gives ENORMOUS; negative values fall into NORMAL.
            return value < 100
                ? InputSize.NORMAL 
                : value < 1000 
                    ? InputSize.LARGE  
                    : value < 10000 
                        ? InputSize.XLARGE
                        : value < 100000
                            ? InputSize.XXLARGE
                            : InputSize.ENORMOUS;
#pragma warning restore SA1025 // Code should not contain multiple whitespace in a row
        }
    }
}
