/*
 * Declares masking for request data: single values, the query string, the cookie header and the
 * body, each through a Try method that works from the original text and a UserInputDTM, with
 * settings supplied through Initialize.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Product.Shared.DataMasking
{

    public interface IDataMaskingManager
    {
        bool ShouldMaskAttackVector { get; }

        bool TryGetMaskedValue(string name, UserInputDTM userInput, UserInputType valueType, [NotNullWhen(true)] out string maskedValue);

        /// <summary>
        /// Unlike the value and cookie methods, this method and the body method carry no
        /// NotNullWhen annotation, so their signatures promise nothing about the output when they
        /// return true.
        /// </summary>
        bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString);

        void Initialize(DataMaskingSettings dataMaskingSettings);

        bool TryGetMaskedCookieHeader(string originalCookieHeader, UserInputDTM userInput, [NotNullWhen(true)] out string maskedCookieHeader);

        bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody);
    }
}
