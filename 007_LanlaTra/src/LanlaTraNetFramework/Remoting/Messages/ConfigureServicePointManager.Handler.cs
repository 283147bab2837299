/*
 * Applies a ConfigureServicePointManager request to the service point wrapper and changes only the
 * settings the caller supplied; a null field leaves the current setting as it is. Settings are
 * applied one after another, so an exception partway through leaves the earlier ones in effect.
 */
using Telrario.TeamServer.Utilities;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public partial class ConfigureServicePointManager
    {
        public class Handler : IRemotingHandler<Request, Response>
        {
            private readonly IServicePointManagerWrapper _servicePointManagerWrapper;

            public Handler(IServicePointManagerWrapper servicePointManagerWrapper)
            {
                _servicePointManagerWrapper = servicePointManagerWrapper;
            }

            public Response Invoke(Request request)
            {
                if (request.DefaultConnectionLimit != null)
                {
                    _servicePointManagerWrapper.DefaultConnectionLimit = request.DefaultConnectionLimit.Value;
                }

                if (request.ServerCertificateValidationCallback != null)
                {
                    _servicePointManagerWrapper.ServerCertificateValidationCallback = request.ServerCertificateValidationCallback;
                }

                if (request.SecurityProtocol != null)
                {
                    _servicePointManagerWrapper.SecurityProtocol = request.SecurityProtocol.Value;
                }

                // Each entry sets one URI's ConnectionLeaseTimeout in milliseconds; for example,
                // an entry with value 60000 closes idle sockets to that service point after one
                // minute.
                if (request.ServicePointTimeout != null)
                {
                    foreach (var pair in request.ServicePointTimeout)
                    {
                        _servicePointManagerWrapper.FindServicePoint(pair.Key).ConnectionLeaseTimeout = pair.Value;
                    }
                }

                return new Response();
            }
        }
    }
}
