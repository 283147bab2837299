namespace LanlaTraNetFramework.Remoting.Messages
{
    /// <summary>
    /// Handles one request type inside the client application domain; the mediator's router
    /// picks the handler by the request's type and calls its Invoke.
    /// </summary>
    public interface IRemotingHandler<TRequest, TResponse> where TRequest : IRemotingRequest<TResponse>
    {
    }
}
