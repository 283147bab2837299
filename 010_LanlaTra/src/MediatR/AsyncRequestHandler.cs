/*
 * Base class for asynchronous handlers of requests that return nothing. Subclasses implement a
 * Task-returning Handle, and the interface method adapts it to the Unit-returning contract.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MediatR
{
    public abstract class AsyncRequestHandler<TRequest> : IRequestHandler<TRequest>
        where TRequest : IRequest
    {
        async Task<Unit> IRequestHandler<TRequest, Unit>.Handle(TRequest request, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) keeps the continuation from resuming on a captured
            // synchronization context.
            await Handle(request, cancellationToken).ConfigureAwait(false);
            return Unit.Value;
        }

        protected abstract Task Handle(TRequest request, CancellationToken cancellationToken);
    }
}
