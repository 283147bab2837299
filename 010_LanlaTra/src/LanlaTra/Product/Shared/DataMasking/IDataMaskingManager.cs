/*
 * Masks user input values. After Initialize with the data masking settings, the TryGet methods
 * cover a named value, a query string, a cookie header, or a request body whose content type is
 * passed along. Each returns a bool and hands the masked text back through an out parameter.
 */
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Shared.DataMasking
{
    public interface IDataMaskingManager
    {
        bool ShouldMaskAttackVector { get; }
        void Initialize(DataMaskingSettings dataMaskingSettings);
        bool TryGetMaskedValue(string name, UserInputDTM userInput, UserInputType valueType, out string maskedValue);
        bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString);
        bool TryGetMaskedCookieHeader(string originalCookieHeader, UserInputDTM userInput, out string maskedCookieHeader);
        bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody);
    }
}
