/*
 * Keeps per-request state (request data, request activity, protect context and an analysis flag)
 * in static AsyncLocal slots, so each value follows the async flow that set it rather than the
 * object or thread. Each value sits in a small mutable holder. Setters first blank the field of
 * the holder already in the slot and only then install a new holder, so every flow still sharing
 * the old holder also stops seeing the old value. Setting null clears without installing anything,
 * and getters then return null, or false for the flag.
 */
using System.Threading;
using LanlaTra;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;

namespace JalveMex
{
    public class AsyncLocalBasedRequestContext : IRequestContext
    {
        public RequestData Current
        {
            get
            {
                // The slot is null in a flow where nothing was ever set, and its field is null
                // once a later setter in a shared flow has cleared it; both cases read as null.
                RequestContextHolder requestContextHolder = CurrentRequestContext.Value;

                return requestContextHolder == null ? null : requestContextHolder.RequestData;
            }

            private set
            {
                RequestContextHolder holder = CurrentRequestContext.Value;
                if (holder != null)
                {
                    // Blanking the shared holder, not just replacing the slot, matters because
                    // child flows captured earlier keep a reference to this same holder object and
                    // would otherwise keep the old request.
                    holder.RequestData = null;
                }

                // With a null value the blanked holder stays in the slot, so Current reads null
                // afterwards.
                if (value != null)
                {
                    CurrentRequestContext.Value = new RequestContextHolder { RequestData = value };
                }
            }
        }

        public RequestActivity RequestActivity
        {
            get
            {
                RequestActivityHolder requestActivityHolder = CurrentRequestActivityContext.Value;

                return requestActivityHolder == null ? null : requestActivityHolder.RequestActivity ;
            }

            set
            {
                RequestActivityHolder holder = CurrentRequestActivityContext.Value;
                if (holder != null)
                {
                    holder.RequestActivity = null;
                }

                if (value != null)
                {
                    CurrentRequestActivityContext.Value = new RequestActivityHolder { RequestActivity = value };
                }
            }
        }

        public IProtectContext ProtectContext
        {
            get
            {
                ProtectContextHolder protectContextHolder = CurrentProtectContext.Value;

                return protectContextHolder == null ? null : protectContextHolder.ProtectContext;
            }

            set
            {
                ProtectContextHolder holder = CurrentProtectContext.Value;

                if (holder != null)
                {
                    holder.ProtectContext = null;
                }

                if (value != null)
                {
                    CurrentProtectContext.Value = new ProtectContextHolder { ProtectContext = value };
                }
            }
        }

        public bool ShouldRequestBeAnalyzed
        {
            get
            {
                CurrentShouldRequestBeAnalyzedHolder currentShouldRequestBeAnalyzedHolder = CurrentShouldRequestBeAnalyzed.Value;

                return currentShouldRequestBeAnalyzedHolder != null && currentShouldRequestBeAnalyzedHolder.ShouldRequestBeAnalyzed;
            }

            set
            {
                // Unlike the other setters, the previous holder is not blanked, so flows still
                // holding it keep their old flag. An unset flag reads as false.
                CurrentShouldRequestBeAnalyzed.Value = new CurrentShouldRequestBeAnalyzedHolder { ShouldRequestBeAnalyzed = value };
            }
        }

        /// <summary>
        /// Public way to set Current, because the property's setter is private.
        /// </summary>
        public void SetCurrent(RequestData request)
        {
            Current = request;
        }

        /// <summary>
        /// The slots are static, so every instance of this class reads and writes the same values;
        /// isolation comes only from the async flow.
        /// </summary>
        private static readonly AsyncLocal<RequestContextHolder> CurrentRequestContext = new AsyncLocal<RequestContextHolder>();

        private static readonly AsyncLocal<RequestActivityHolder> CurrentRequestActivityContext = new AsyncLocal<RequestActivityHolder>();

        private static readonly AsyncLocal<ProtectContextHolder> CurrentProtectContext = new AsyncLocal<ProtectContextHolder>();

        private static readonly AsyncLocal<CurrentShouldRequestBeAnalyzedHolder> CurrentShouldRequestBeAnalyzed = new AsyncLocal<CurrentShouldRequestBeAnalyzedHolder>();

        private class RequestContextHolder
        {
            public RequestData RequestData {get; set;}
        }

        private class RequestActivityHolder
        {
            public RequestActivity RequestActivity { get; set; }
        }

        private class ProtectContextHolder
        {
            public IProtectContext ProtectContext { get; set; }
        }

        private class CurrentShouldRequestBeAnalyzedHolder
        {
            public bool ShouldRequestBeAnalyzed { get; set; }
        }
    }
}
