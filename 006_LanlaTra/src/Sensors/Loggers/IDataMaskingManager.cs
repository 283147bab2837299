using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Loggers
{
    /// <summary>
    /// The interface for the data masking manager
    /// </summary>
    public interface IDataMaskingManager
    {
        /// <summary>
        /// Used to define the data masking settings before use
        /// </summary>
        /// <param name="dataMaskingSettings"></param>
        void Initialize(DataMaskingSettings dataMaskingSettings);

        /// <summary>
        /// Try to retrieve the masked value for the given <paramref name="name"/> and its
        /// value in the <paramref name="userInput"/>
        /// </summary>
        /// <param name="name">the name of the value to mask</param>
        /// <param name="userInput">the user input</param>
        /// <param name="valueType">the type of the value</param>
        /// <param name="maskedValue">the masked value</param>
        /// <returns>true if the value was found in the input, false otherwise</returns>
        bool TryGetMaskedValue(string name, UserInputDTM userInput, UserInputType valueType, out string maskedValue);

        /// <summary>
        /// Try to mask the given original query string
        /// </summary>
        /// <param name="originalQueryString"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedQueryString"></param>
        /// <returns>true if the value was found in the input, false otherwise</returns>
        bool TryGetMaskedQueryString(string originalQueryString, UserInputDTM userInput, out string maskedQueryString);

        /// <summary>
        /// Try to mask the given original cookie header
        /// </summary>
        /// <param name="originalCookieHeader"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedCookieHeader"></param>
        /// <returns>true if the value was found in the input, false otherwise</returns>
        bool TryGetMaskedCookieHeader(string originalCookieHeader, UserInputDTM userInput, out string maskedCookieHeader);

        /// <summary>
        /// Try to mask the given original request body
        /// </summary>
        /// <param name="originalBody"></param>
        /// <param name="contentType"></param>
        /// <param name="userInput"></param>
        /// <param name="maskedBody"></param>
        /// <returns>true if the value was found in the input, false otherwise</returns>
        bool TryGetMaskedRequestBody(string originalBody, string contentType, UserInputDTM userInput, out string maskedBody);
    }
}
