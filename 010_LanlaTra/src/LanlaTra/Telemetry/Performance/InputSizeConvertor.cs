/*
 * Maps an integer count to an InputSize band by powers of ten, from NORMAL below 100 up to
 * ENORMOUS at 100000 or more; negative values fall into NORMAL.
 */
namespace LanlaTra.Telemetry.Performance
{
    public static class InputSizeConvertor
    {
        public static InputSize Convert(int value)
        {
            if (value < 100) return InputSize.NORMAL;

            if (value < 1000) return InputSize.LARGE; //100 to 999
            else if (value < 10000) return InputSize.XLARGE; //1000 to 9999
            else if (value < 100000) return InputSize.XXLARGE; //10000 to 99999

            return InputSize.ENORMOUS; //>= 100000
        }
    }
}
