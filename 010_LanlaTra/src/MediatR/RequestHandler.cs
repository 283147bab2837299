/*
 * Base classes that let request handlers be written synchronously. Each explicit interface Handle
 * calls the subclass's Handle, then either wraps its return value with Task.FromResult or returns
 * Unit.Task for the form that has no result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MediatR
{
    public abstract class RequestHandler<TRequest, TResponse> : IRequestHandler<TRequest, TResponse>
        where TRequest : IRequest<TResponse>
    {
        protected abstract TResponse Handle(TRequest request);

        Task<TResponse> IRequestHandler<TRequest, TResponse>.Handle(TRequest request, CancellationToken cancellationToken)
        {
            // The cancellation token is not passed on, so a synchronous handler cannot observe
            // cancellation, and any exception it raises escapes directly instead of as a faulted
            // task.
            return Task.FromResult(Handle(request));
        }
    }

    public abstract class RequestHandler<TRequest> : IRequestHandler<TRequest>
        where TRequest : IRequest
    {
        protected abstract void Handle(TRequest request);

        Task<Unit> IRequestHandler<TRequest, Unit>.Handle(TRequest request, CancellationToken cancellationToken)
        {
            Handle(request);
            return Unit.Task;
        }
    }
}
