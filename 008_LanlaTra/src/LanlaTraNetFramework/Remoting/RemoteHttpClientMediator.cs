namespace LanlaTraNetFramework.Remoting
{
    using System;
    using System.Net.Http;
    using LanlaTraNetFramework.Remoting.Helpers;
    using LanlaTraNetFramework.Remoting.Messages;
    using Telrario.TeamServer.Utilities;

    public class RemoteHttpClientMediator : IRemoteHttpClientMediator
    {
        public RemoteHttpClientMediator(IRemoteHttpClientAppDomain httpClientAppDomain)
        {
            this._httpClientAppDomain = httpClientAppDomain;
        }

        public TResponse Send<TRequest, TResponse>(TRequest request)
            where TRequest : IRemotingRequest<TResponse>
        {
            try
            {
                // The callback below is static and takes no arguments, so the request reaches the
                // other application domain through the logical call context, and the answer comes
                // back the same way under ResponseKey.
                CallContextHelper.LogicalSetData(RequestKey, request);
                this._httpClientAppDomain.DoCallBack(Send);
                var result = CallContextHelper.LogicalGetData<RemotingResponse>(ResponseKey);

                switch (result)
                {
                    case SuccessfulRemotingResponse response:
                        return response.GetResult<TResponse>();
                    case FaultedRemotingResponse fault:
                        // Unable to log
                        throw fault.Exception;
                    case HttpExceptionRemotingResponse http:
                        // This is a hack around serializing and sending HttpRequestExceptions using the
                        // CallContextHelper approach. The HttpRequestException contains members that make
                        // it cross the app-domain boundary and fail during deserialization, so we attach
                        // the complete details to an ephemeral 'message', add that as the exception, then
                        // throw the ephemeral 'message', preserving the stack, which is what folks expect.
                        throw new HttpRequestException(http.Message, new Exception("HttpRequestException cannot transition between app domains. Exception data was truncated at the boundary.", http.InnerException));
                    default:
                        // Reached when the callback set no response, for example when it failed
                        // before writing the slot, or when a RemotingResponse subtype has no case
                        // here.
                        throw new ArgumentOutOfRangeException("response", "Response from callback was either null or an unknown type.");
                }
            }
            finally
            {
                // Both slots are freed even on failure, so a later call on this context cannot
                // read a stale request or response left over from this one.
                CallContextHelper.FreeNamedDataSlot(RequestKey);
                CallContextHelper.FreeNamedDataSlot(ResponseKey);
            }
        }

        /// <summary>
        /// Runs inside the client application domain. Every outcome is written to ResponseKey
        /// instead of being thrown, since exceptions are turned into response records.
        /// </summary>
        private static void Send()
        {
            var request = CallContextHelper.LogicalGetData<object>(RequestKey);
            try
            {
                var response = MessageRouter.Send(request);
                CallContextHelper.LogicalSetData(ResponseKey, new SuccessfulRemotingResponse(response));
            }
            catch (HttpRequestException exception)
            {
                // Only the message and inner exception are kept. The mediator rebuilds the
                // HttpRequestException from them on the caller's side.
                CallContextHelper.LogicalSetData(ResponseKey, new HttpExceptionRemotingResponse(exception.Message, exception.InnerException));
            }
            catch (Exception exception)
            {
                CallContextHelper.LogicalSetData(ResponseKey, new FaultedRemotingResponse(exception));
            }
        }

        [Serializable]
        public record RemotingResponse;

        /// <summary>
        ///     Faulted response when an exception type is expected by the caller but not an HttpRequestException. 
        /// </summary>
        [Serializable]
        public record FaultedRemotingResponse(Exception Exception) : RemotingResponse;

        /// <summary>
        ///     Faulted response where an exception was triggered by an HttpRequestException and the ability to
        ///     serialize or deserialize the non-primitive type cannot be guaranteed. It contains the original
        ///     exception's message and inner exception, for the mediator to inflate as a new exception.
        /// </summary>
        [Serializable]
        public record HttpExceptionRemotingResponse(string Message, Exception? InnerException) : RemotingResponse;

        /// <summary>
        ///     Happy path where a response is received and no fault encountered.
        /// </summary>
        [Serializable]
        public record SuccessfulRemotingResponse(object Result) : RemotingResponse
        {
            /// <summary>
            /// Throws InvalidCastException when the handler's result is not a T.
            /// </summary>
            public T GetResult<T>() => (T)this.Result;
        }

        /// <summary>
        ///     Routing logic to test the dynamic object. Controls strict access to the request -> handler
        ///     lookup on the .NET Fx data store used to communicate request / response pairs.
        ///     Sends an <see cref="IRemotingRequest" /> to a matching <see cref="IRemotingHandler" />.
        /// </summary>
        private static class MessageRouter
        {
            /// <summary>
            /// Static, so there is one container per application domain, and clients created by one
            /// request are found by later send and destroy requests in that domain.
            /// </summary>
            private static readonly RemoteHttpClientContainer ClientContainer = new RemoteHttpClientContainer();

            private static readonly ServicePointManagerWrapper ServicePointManagerWrapper =
                new ServicePointManagerWrapper();

            /// <summary>
            /// Each request type maps to one handler. A new message type needs a case here, or it
            /// fails with NotImplementedException.
            /// </summary>
            public static object Send(object request)
            {
                switch (request)
                {
                    case Messages.CreateHttpClient.Request:
                        var createRequest = (Messages.CreateHttpClient.Request)request;
                        var createHandler = new Messages.CreateHttpClient.Handler(ClientContainer);
                        return createHandler.Invoke(createRequest);
                    case Messages.SendHttpRequest.Request:
                        var sendRequest = (Messages.SendHttpRequest.Request)request;
                        var sendHandler = new Messages.SendHttpRequest.Handler(ClientContainer);
                        // Blocks until the handler finishes on a pool thread. Exceptions from
                        // GetResult arrive unwrapped, so each reaches its matching catch in Send.
                        return System.Threading.Tasks.Task.Run(() => sendHandler.Invoke(sendRequest)).GetAwaiter().GetResult();
                    case Messages.DestroyHttpClient.Request:
                        var destroyRequest = (Messages.DestroyHttpClient.Request)request;
                        var destroyHandler = new Messages.DestroyHttpClient.Handler(ClientContainer);
                        return destroyHandler.Invoke(destroyRequest);
                    case Messages.ConfigureServicePointManager.Request:
                        var cspmRequest = (Messages.ConfigureServicePointManager.Request)request;
                        var cspmResponse = new Messages.ConfigureServicePointManager.Handler(ServicePointManagerWrapper);
                        return cspmResponse.Invoke(cspmRequest);
                    default:
                        throw new NotImplementedException($"Request of type '{request.GetType()}' has no registered handler.");
                }
            }
        }

        #region Private Fields

        private const string RequestKey = "Mediator.Request";
        private const string ResponseKey = "Mediator.Response";
        private readonly IRemoteHttpClientAppDomain _httpClientAppDomain;

        #endregion
    }
}
