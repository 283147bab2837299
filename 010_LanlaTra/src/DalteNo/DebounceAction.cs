using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo 
{
    /// <summary>
    /// Thread safe multi-debounce action class.
    /// This class is used to protect against multiple debounce calls interleaving.
    /// This accomplishes this because the debounce timers will only run the action specified if the ticket
    /// of the current action matches the ticket of the latest triggered debounce.
    /// 
    /// If you were to want a 2s debounce with 3 actions triggered a second apart, for example, 
    /// each one would trigger a different timer. With the locking around the ticket number,
    /// only the final action timer's ticket will match, and that is the one that will trigger the debounce call.
    /// </summary>
    public class DebounceAction : IDebounceAction, IDisposable
    {
        /// <summary>
        /// The action to be invoked
        /// </summary>
        private readonly Action _action;

        /// <summary>
        /// The amount of timeout in ms before debounce occurs
        /// </summary>
        private readonly int _timeoutMs;

        /// <summary>
        /// The ticket last triggered by a debounce. If the repeatedly called action's ticket matches this number,
        /// it means that there has been not been any more invokations. Therefore, you can debounce safely.
        /// </summary>
        private int _lastTicket;

        /// <summary>
        /// Number of tickets whose timers have not yet run
        /// </summary>
        private int _activeTickets = 0;

        /// <summary>
        /// Indicates whether this action should be called again
        /// </summary>
        private bool _disposed = false;
        
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="action"></param>
        /// <param name="timeoutMs"></param>
        public DebounceAction(Action action, int timeoutMs)
        {
            _action = action;
            _timeoutMs = timeoutMs;
        }

        /// <summary>
        /// Invokes the action with a debounce timeout
        /// </summary>
        public void Invoke()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("DebounceAction", "New invocations are not allowed after being disposed.");
            }

            // Counted before the ticket is issued, so WaitForSettleAsync already sees this call as
            // pending before its timer exists.
            Interlocked.Increment(ref _activeTickets);

            // Each call gets a unique, increasing ticket, and only the newest one will run the
            // action. With 2000 ms and calls at 0, 0.5 and 1.0 s, tickets 1 and 2 fire at 2.0 and
            // 2.5 s, see ticket 3 is newer and skip; ticket 3 fires at 3.0 s and runs once.
            var ticket = Interlocked.Increment(ref _lastTicket);
            var context = new ActionContext 
            { 
                Ticket = ticket
            };

            // The timer is kept in the context so the callback can dispose it after its single
            // run.
            context.Timer = new Timer(
                Debounce,
                context,
                _timeoutMs,
                // make sure this only executes once
                Timeout.Infinite);
        }

        /// <summary>
        /// Debounce timer callback. This sets off all action chains with the ticket that matches
        /// the latest ticket
        /// </summary>
        /// <param name="state"></param>
        private void Debounce(object state)
        {
            var context = (ActionContext)state;
            // If the current ticket matches that last action, we want to debounce
            if (context.Ticket == _lastTicket)
            {
                // Disposing does not cancel timers already scheduled; they still fire but skip the
                // action.
                if (!_disposed)
                {
                    _action.Invoke();
                }
            }
            
            // now that we have executed action, we can dispose of the timer
            context?.Timer?.Dispose();
            // Decremented for every ticket, whether or not it ran the action, so the count returns
            // to zero once all timers have fired.
            Interlocked.Decrement(ref _activeTickets);
        }

        /// <summary>
        /// Asynchronously waits until the <see cref="DebounceAction"/> has successfully run
        /// and all tickets returned. 
        /// </summary>
        /// <returns>A task that represents the asynchronous wait operation.</returns>
        public async Task WaitForSettleAsync()
        {
            // Always waits at least one half-timeout, even with nothing pending, then polls at
            // that interval (1000 ms for a 2000 ms timeout).
            do
            {
                // Wait for some time before checking for completion, basing the
                // sleep time on the timeout.
                await Task.Delay(_timeoutMs / 2);
            }
            while (_activeTickets > 0);
        }

        /// <summary>
        /// Indicates that this action should no longer be invoked.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                // Only blocks new Invoke calls and pending actions; outstanding timers still fire
                // and release their tickets.
                _disposed = true;
            }
        }

        /// <summary>
        /// Helper context class to provide better detail to the debounce callback
        /// </summary>
        private class ActionContext
        {
            public int Ticket { get; set; }

            public Timer Timer { get; set; }
        }
    }
}
