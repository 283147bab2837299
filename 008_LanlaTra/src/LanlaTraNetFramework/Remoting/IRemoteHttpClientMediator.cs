/*
 * Sends a request and returns its typed response; the generic constraint ties each TRequest to the
 * TResponse it yields.
 */
using LanlaTraNetFramework.Remoting.Messages;

namespace LanlaTraNetFramework.Remoting
{
    public interface IRemoteHttpClientMediator
    {
        TResponse Send<TRequest, TResponse>(TRequest request) where TRequest : IRemotingRequest<TResponse>;
    }
}
