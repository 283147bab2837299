/*
 * Derives AppCreationSettings from a TeamServerResponse, given the SensorsApplicationInfo of the
 * application involved.
 */
using DalteNo.TeamServerMessages.AppCreate;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer.ResponseProcessor;

namespace Telrario.TeamServer.ResponseProcessor
{
    public interface IAppCreateResponseProcessor
    {
        AppCreationSettings Process(
            SensorsApplicationInfo app,
            TeamServerResponse tsResponse);
    }
}
