/*
 * Masks request name/value data according to settings supplied through Initialize. Two private
 * helpers work over parsed name/value pairs: NeedsMasking reports whether TryGetMaskedValue
 * accepts any pair's name, and CreateMaskedString rebuilds the pairs into an encoded string,
 * swapping in the masked value wherever TryGetMaskedValue returns true.
 */
using System.Collections.Generic;
using System.Text;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Utilities;
using LanlaTra.Utilities.Extensions;

namespace LanlaTra.Product.Shared.DataMasking
{
    public partial class DataMaskingManager : IDataMaskingManager
    {
        private readonly IHttpUtility _httpUtility;
        private DataMaskingSettings _dataMaskingSettings;

        private const string RedactedVectorString = "telrario-redacted-vector";

        public DataMaskingManager(IHttpUtility httpUtility)
        {
            _httpUtility = httpUtility;
        }

        public bool ShouldMaskAttackVector { get; private set; }

        /// <summary>
        /// Null settings are stored as null and turn attack-vector masking off.
        /// </summary>
        public void Initialize(DataMaskingSettings dataMaskingSettings)
        {
            _dataMaskingSettings = dataMaskingSettings;
            ShouldMaskAttackVector = dataMaskingSettings?.ShouldMaskAttackVector ?? false;
        }

        private bool NeedsMasking(IReadOnlyList<ParsedNameValue> parsedValues, UserInputDTM userInput,
            UserInputType valueType)
        {
            // A null list makes the lifted comparison false, so the loop never runs and the result
            // is false; only whether a name matches counts here, not the masked value.
            for (int i = 0; i < parsedValues?.Count; i++)
            {
                ParsedNameValue p = parsedValues[i];
                if (TryGetMaskedValue(p.Name, userInput, valueType, out string maskedValue)) return true;
            }

            return false;
        }

        private string CreateMaskedString(IReadOnlyList<ParsedNameValue> parsedValues, UserInputDTM userInput,
            UserInputType valueType, string separator)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parsedValues?.Count; i++)
            {
                // The separator goes before every pair except the first. Example: pairs a=1 and
                // b=2 with separator & and b masked to M give a=1&b=M, with each name and value
                // URL-encoded; a null list gives an empty string.
                if (sb.Length > 0) sb.Append(separator);
                ParsedNameValue p = parsedValues[i];
                string encodedValue = TryGetMaskedValue(p.Name, userInput, valueType, out string maskedValue)
                                          ? _httpUtility.UrlEncode(maskedValue)
                                          : _httpUtility.UrlEncode(p.Value);
                sb.Append(_httpUtility.UrlEncode(p.Name)).Append("=").Append(encodedValue);
            }

            return sb.ToString();
        }
    }
}
