using System.Collections.Generic;
using System.Threading;

namespace DalteNo.Logs.Internal
{
    /// <summary>
    /// Holds, for the current flow of work, the values masked in the log message being built:
    /// <see cref="Mask"/> hands out a placeholder for a value and remembers which value it stands
    /// for, so that a renderer can show either the placeholder or the value. A renderer calls
    /// <see cref="Reset"/> once the message is written.
    /// </summary>
    public class MaskedValuesContext
    {
        private static readonly AsyncLocal<MaskedValuesContext> CurrentContext = new AsyncLocal<MaskedValuesContext>();

        private readonly Dictionary<string, string> _maskedValues = new Dictionary<string, string>();

        public static MaskedValuesContext Current
        {
            get
            {
                if (CurrentContext.Value == null)
                {
                    CurrentContext.Value = new MaskedValuesContext();
                }

                return CurrentContext.Value;
            }
        }

        public bool HasMaskedValues => _maskedValues.Count > 0;

        public object Mask(object value, string name = null)
        {
            var placeholder = $"<masked:{name ?? "value"}:{_maskedValues.Count + 1}>";
            _maskedValues[placeholder] = value?.ToString();
            return placeholder;
        }

        public IEnumerable<KeyValuePair<string, string>> GetMaskedValues()
        {
            return _maskedValues;
        }

        public void Reset()
        {
            _maskedValues.Clear();
        }
    }
}
