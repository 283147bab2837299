using System.Linq;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Http;

using DalteNo.Utilities;

namespace LanlaTra.Product.Assess.Reporting.Mutators
{
    /// <summary>
    /// The framework does not use index-get operation as source events in NameValueCollection.Get(int) calls,
    /// instead, it shows these events as collection propagations on the returning value. These collection
    /// propagation events do not contain target ID neither name, so we cannot represent NameValueCollection.Get(int)
    /// as a NameValueCollection index-get without further mutation.
    /// </summary>
    public class NameValueCollectionEventMutator : IVulnerabilityMutator
    {
        private readonly INameValueCollectionAccessCodeBuilder _accessCodeBuilder;
        private readonly IRuntimeUtil _runtimeUtil;
        public NameValueCollectionEventMutator(INameValueCollectionAccessCodeBuilder accessCodeBuilder, IRuntimeUtil runtimeUtil)
        {
            _accessCodeBuilder = accessCodeBuilder;
            _runtimeUtil = runtimeUtil;
        }
        
        /// <summary>
        /// Once we identify the getter propagation events on vulnerability events, we populate the name value collection's
        /// access code and operation using the propagation event's information.
        /// For each vulnerability event;
        ///   Find an event that calls a NameValueCollection Get method
        ///   Check if the previous event has a collection-index operation
        ///   Check if the previous event's object id equals the Get event's first parent object id
        ///     populate the collection-index operation on the Get event
        ///     populate the NameValueCollection access code on the previous event
        /// </summary>
        public void Mutate(DalteNo.TeamServerMessages.Finding.FindingDTM vulnerability, RequestData request, RequestActivity requestActivity)
        {
            // The pairing below is applied only on .NET Core; on other runtimes events are left as
            // they are.
            if (!_runtimeUtil.NetCore)
            {
                return;
            }
            if (vulnerability.Events.Count == 0)
            {
                return;
            }
            // Starts at 1 because each Get event is paired with the event just before it; index 0
            // has no predecessor, so a Get event there is never paired.
            for (int i = 1; i < vulnerability.Events.Count; i++)
            {
                EventDTM vulnEvent = vulnerability.Events[i];
                string vulnEventSignature = vulnEvent.Signature?.Signature;
                if (IsNameValueCollectionGetEvent(vulnEventSignature))
                {
                    EventDTM sourceEvent = vulnerability.Events[i - 1];

                    // Only a preceding collection-index propagation can be linked; any other
                    // predecessor leaves the Get event untouched.
                    if (DoesSourceEventHasCollectionOperation(sourceEvent) == false)
                    {
                        continue;
                    }

                    // The predecessor must be the object the Get was called on, compared through
                    // the Get event's first parent object id only.
                    if (IsSourceEventParentOfEvent(sourceEvent, vulnEvent) == false)
                    {
                        continue;
                    }

                    string sig = sourceEvent.Signature?.Signature;

                    // The source signature feeds the access code builder, so an event with no
                    // signature is skipped rather than given an access code built from null.
                    if (string.IsNullOrEmpty(sig) == false)
                    {
                        PopulateCollectionProperties(sourceEvent, vulnEvent);
                        continue;
                    }
                }
            }
        }

        private bool IsNameValueCollectionGetEvent(string signature)
        {
            switch (signature)
            {
                // Both the string-key and the integer-index overloads are matched, so the same
                // pairing applies to either form of access.
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)":
                    return true;
                case "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)":
                    return true;
                default:
                    return false;
            }
        }

        private bool DoesSourceEventHasCollectionOperation(EventDTM sourceEvent)
        {
            foreach (var property in sourceEvent.Properties)
            {
                if (property.Key == "operation" && property.Value == "collection-index")
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsSourceEventParentOfEvent(EventDTM sourceEvent, EventDTM assessEvent)
        {
            if ( assessEvent.ParentObjectIds.Count == 0 )
            {
                return false;
            }

            var firstOrDefault = assessEvent.ParentObjectIds.FirstOrDefault();

            if ( firstOrDefault is null )
            {
                return false;
            }

            // Returns false when there are no parent ids or the first one is null; later parent
            // ids are never compared.
            return sourceEvent.ObjectId == firstOrDefault.Id;
        }

        private void PopulateCollectionProperties(EventDTM sourceEvent, EventDTM nvcGetEvent)
        {
            // The access code is built from a single key or index argument; calls with no args or
            // more than one are left unchanged.
            if (nvcGetEvent.Args == null ||
                nvcGetEvent.Args.Count != 1)
            {
                return;
            }

            string argValue = nvcGetEvent.Args[0].Value;

            string nvcAccessCode = _accessCodeBuilder.Build(sourceEvent.Signature.Signature, argValue);
            // Properties are appended, not replaced, so running this mutator twice on one finding
            // adds duplicate entries.
            nvcGetEvent.Properties.Add(new EventPropertyDTM { Key = "operation", Value = "collection-index" });
            sourceEvent.Properties.Add(new EventPropertyDTM { Key = "collectionAccessCode", Value = nvcAccessCode });
        }
    }
}
