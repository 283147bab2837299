/*
 * Base class for synchronous notification handlers: the interface's Handle runs the subclass's
 * void Handle and then returns Unit.Task.
 */
using System.Threading;
using System.Threading.Tasks;

namespace MediatR
{
    public abstract class NotificationHandler<TNotification> : INotificationHandler<TNotification>
        where TNotification : INotification
    {
        protected abstract void Handle(TNotification notification);

        /// <summary>
        /// Because this method is not async, an exception from the subclass is thrown directly
        /// rather than returned as a faulted task, and the token is ignored.
        /// </summary>
        Task INotificationHandler<TNotification>.Handle(TNotification notification, CancellationToken cancellationToken)
        {
            Handle(notification);
            return Unit.Task;
        }
    }
}
