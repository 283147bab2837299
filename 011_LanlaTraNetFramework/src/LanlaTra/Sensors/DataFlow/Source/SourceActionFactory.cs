/*
 * Builds a SourceActionCustom for one SourceRule by choosing four parts from the rule's method
 * signature, return type, class type, name and deserializer flag. The four parts are an event
 * creator, a cancel condition, an after-create adjuster and an after-source action. The event
 * creator is never null, while the other three are null when no case matches. The shared agent
 * context and its Request go into several parts. The sensor init state is passed only to the ASMX
 * SOAP creator.
 */
using System;
using LanlaTra.Sensors;
using DalteNo.Policy;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using SourceActionCustom = LanlaTra.DataFlow.SourceActionCustom;

namespace LanlaTra.Sensors.DataFlow.Source
{
    public class SourceActionFactory
    {
        private readonly SensorsInitState _sensorInitState;
        private readonly IAgentContext _agentContext;

        public SourceActionFactory(SensorsInitState sensorInitState, IAgentContext agentContext)
        {
            _sensorInitState = sensorInitState;
            _agentContext = agentContext;
        }

        /// <summary>
        /// Each helper reads only the rule and the injected fields, so the four parts do not depend
        /// on one another.
        /// </summary>
        public SourceActionCustom Create(SourceRule rule)
        {
            var createEvent = CreateSourceEvent(rule);
            var cancelCondition = CreateCancelCondition(rule);
            var afterCreate = CreateAfterCreateSourceEvent(rule);
            var afterSrc = CreateAfterSourceAction(rule);
            return new SourceActionCustom(rule, _agentContext, cancelCondition, createEvent, afterCreate, afterSrc);
        }

        /// <summary>
        /// The first matching case wins, so order matters. String[] is tested before everything
        /// else. get_Params is tested before the general NameValueCollection case. RawUrl and
        /// CookieState.get_Value are tested before the general System.String case, so those getters
        /// never reach CreateSourceEvent_String.
        /// </summary>
        private ICreateSourceEvent CreateSourceEvent(SourceRule rule)
        {
            if (rule.SigInfo.ReturnType == "System.String[]")
            {
                return new CreateSourceEvent_StringArray();
            }
            else if (rule.MethodSignature == "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()")
            {
                // HttpRequest.get_Params - includes cookies
                return new CreateSourceEvent_NameValueCollection(true);
            }
            else if (rule.SigInfo.ReturnType == "System.Collections.Specialized.NameValueCollection" && rule.SigInfo.ClassType != "System.Web.HttpCookie")
            {
                return new CreateSourceEvent_NameValueCollection(false);
            }
            else if (rule.SigInfo.ClassType == "System.Web.HttpCookie")
            {
                return new CreateSourceEvent_HttpCookie();
            }
            else if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Value()")
            {
                return new CreateSourceEvent_CookieStateGetValue();
            }
            else if (rule.MethodSignature == "System.String System.Web.HttpRequest.get_RawUrl()")
            {
                return new CreateSourceEvent_RawUrl();
            }
            else if (rule.SigInfo.ReturnType == "System.String")
            {
                return new CreateSourceEvent_String(rule);
            }
            else if (rule.IsDeserializer)
            {
                return new CreateSourceEvent_Deserializer(_agentContext.Request);
            }
            else if (rule.SigInfo.ReturnType == "System.Collections.Generic.IEnumerable<System.String>")
            {
                return new CreateSourceEvent_IEnumerableString();
            }
            else if (rule.MethodSignature == "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)")
            {
                return new CreateSourceEvent_KeyValuePair();
            }
            else if (rule.Name == "ASMX SOAP Sources")
            {
                return new CreateSourceEvent_AsmxSoap(_sensorInitState, _agentContext.Request);
            }
            else 
            {
                return new CreateSourceEvent_Object();
            }
        }

        /// <summary>
        /// The WCF client check comes first. A rule with one of those signatures and a non-empty
        /// stack blacklist gets only the WCF client condition. Null means the source is never
        /// cancelled.
        /// </summary>
        private static ISourceCancelCondition CreateCancelCondition(SourceRule rule)
        {
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                // Ignore WCF request on the client side
                return new IgnoreWcfClientSources();
            }
            if (rule.StackBlacklist.Length > 0)
            {
                return new StackBlacklistCancelCondition();
            }
            return null;
        }

        private static IAfterCreateSourceEvent CreateAfterCreateSourceEvent(SourceRule rule)
        {
            if (rule.MethodSignature == "void System.Web.Http.Controllers.HttpParameterBinding.SetValue(System.Web.Http.Controllers.HttpActionContext,System.Object)")
            {
                return new AdjustWebApiBindingSource();
            }
            return null;
        }

        /// <summary>
        /// The two signature sets do not overlap, so at most one assignment happens. For
        /// GetReaderAtBodyContents and ToString the Message is the call's instance (This). For the
        /// DeserializeRequest methods it is the first argument (P0). Message.ToString also receives
        /// the WCF client cancel condition above.
        /// </summary>
        private IAfterSourceAction CreateAfterSourceAction(SourceRule rule)
        {
            IAfterSourceAction afterSourceAction = null;
            if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()"|| 
                rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()" ||
                rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
            {
                afterSourceAction = new WcfSetRequestBody(MessageTypeLocation.This, _agentContext.Request);
            }
            if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" ||
                rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])")
            {
                afterSourceAction = new WcfSetRequestBody(MessageTypeLocation.P0, _agentContext.Request);
            }

            return afterSourceAction;
        }
    }
}
