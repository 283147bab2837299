using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Model.Http
{
    /// <summary>
    /// Builds the request sent to the server with a finding or sample, with sensitive data masked.
    /// </summary>
    public interface IRequestDataConverter
    {
        HttpRequestDTM ConvertToHttpRequestDTM(RequestData request, RequestActivity requestActivity, UserInputDTM userInput = null);

        HttpRequestDTM ApplyMasking(HttpRequestDTM request, UserInputDTM userInput, string contentType);
    }
}
