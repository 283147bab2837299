namespace LanlaTraNetFramework.Remoting.Messages
{
    /// <summary>
    /// A request sent through the remote HttpClient mediator; TResponse is the type its handler returns.
    /// </summary>
    public interface IRemotingRequest<TResponse>
    {
    }
}
