/*
 * Detects which technologies, databases, LDAP servers and web services an application uses, and
 * records them on the activity of the request being served. Initialize binds four delegate fields
 * in a container class to this instance's callback methods, matched by name; until it runs,
 * nothing here is called. Each callback wraps its raw state in a DataFlowContext, checks the rule
 * id with ShouldAnalyzeMethodCall, and hands the context to the matching event method. That method
 * looks up the rule in the shared RuleActionMap and adds a component. A missing request, activity,
 * rule or value makes the event return without recording anything.
 */
using System;
using LanlaTra.Sensors;
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Model.Trace;

namespace LanlaTra
{
    /// <inheritdoc />
    public class ComponentDetectionSensorPlugin : ISensorPlugin
    {
        /// <summary>
        /// Supplies the RuleActionMap that every event method uses to turn context.RuleId into its
        /// rule.
        /// </summary>
        private readonly SensorsInitState _sensorsInitState;
        /// <summary>
        /// Read once in the constructor; when true, Initialize returns at once and no callback is
        /// ever bound.
        /// </summary>
        private readonly bool _isUnitTestContext;

        /// <summary>
        /// Read at callback time, so each event lands on whichever request is current when the
        /// callback fires.
        /// </summary>
        private readonly IRequestContext _requestContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentDetectionSensorPlugin"/> class.
        /// </summary>
        /// <param name="config">The config.</param>
        public ComponentDetectionSensorPlugin(Config config, IRequestContext requestContext, SensorsInitState sensorsInitState)
        {
            _sensorsInitState = sensorsInitState;
            _requestContext = requestContext;
            _isUnitTestContext = config.GetBoolValue("Telrario.IsUnitTestContext");
        }

        /// <inheritdoc />
        public void Initialize()
        {
            if (_isUnitTestContext)
                return;

            Type classType = typeof(ComponentDetectionSensorPlugin);
            // The delegate field names and callback method names below are matched as strings, so
            // renaming a callback or a field in the container class breaks this binding.
            Type containerClass = DelegateHelper.GetContainerClass();

            try
            {
                // Invoke our generic CreateAndPopulateInstanceDelegate method with the correct calling parameters based on callback type.
                DelegateHelper.CreateAndPopulateInstanceDelegate(classType, this, containerClass, "TechnologyEventDelegate", "TechnologyEventDelegate_Callback");
                DelegateHelper.CreateAndPopulateInstanceDelegate(classType, this, containerClass, "DatabaseEventDelegate", "DatabaseEventDelegate_Callback");
                DelegateHelper.CreateAndPopulateInstanceDelegate(classType, this, containerClass, "LdapEventDelegate", "LdapEventDelegate_Callback");
                DelegateHelper.CreateAndPopulateInstanceDelegate(classType, this, containerClass, "WsEventDelegate", "WsEventDelegate_Callback");
            }
            catch (InvalidCastException e)
            {
                Logging.LogError("Could not set ComponentDetectionCommon delegate fields.  Application will not be analyzed. Error: " + e);
                // Rethrown after logging so a failed binding reaches the caller; only these two
                // exception types are logged here, and any other exception propagates without this
                // message.
                throw;
            }
            catch (NullReferenceException e)
            {
                Logging.LogError("Could not set ComponentDetectionCommon delegate fields.  Application will not be analyzed. Error: " + e);
                throw;
            }
        }

        /// <summary>
        /// Optionally processes technology event rules (assembly analysis)
        /// </summary>
        /// <param name="context">rule information & arguments</param>
        public void TechnologyEvent(ref DataFlowContext context, RequestContext request)
        {
            // Takes the whole RequestContext rather than its activity, because it reaches the
            // activity itself; the value is null when no request is current.
            if (request == null)
            {
                return;
            }

            // search generic applications like ASP.NET MVC, REST API, etc.
            Rule rule = _sensorsInitState.RuleActionMap.GetRuleActionForId(context.RuleId)?.Rule;
            // An id with no rule action records nothing.
            if (rule == null)
                return;

            string technology = rule.Name;

            // The rule's name serves as the technology label and is written both as the framework
            // and into the technology list.
            request.Activity.SetFramework(technology);
            request.Activity.AddTechnology(technology);

            // The message is passed as a lambda, so its string is built only if the logger invokes
            // it.
            Logging.Log(LoggingLevel.TRACE, () => $"Adding Technology Event for {technology}");
        }

        /// <summary>
        /// Optionally processes database event rules.
        /// </summary>
        /// <param name="context">rule information & arguments</param>
        public void DatabaseEvent(ref DataFlowContext context, RequestActivity activity)
        {
            if (activity == null)
            {
                return;
            }

            // search database
            ComponentDatabaseRule rule = _sensorsInitState.RuleActionMap.GetRuleActionForId(context.RuleId)?.Rule as ComponentDatabaseRule;
            // The `as` cast makes a rule of any other type count as absent.
            if (rule == null)
                return;

            // The rule says where in the intercepted call's data the connection string sits; a
            // null result means nothing is recorded.
            object connStringObj = context.GetSpecifiedObject(rule.ConnectionStringLocation);
            if (connStringObj == null)
                return;

            // The database type comes from the rule, not from parsing the connection string.
            DbComponentInfoDTO dbComponent = new DbComponentInfoDTO {
                ConnectionString = connStringObj.ToString(),
                DbType = rule.DatabaseType
            };

            activity.AddDbComponent(dbComponent);

            Logging.Log(LoggingLevel.TRACE, () => $"Adding Database event for {dbComponent.DbType}");
        }

        /// <summary>
        /// Optionally processes ldap event rules.
        /// </summary>
        /// <param name="context">rule information & arguments</param>
        public void LdapEvent(ref DataFlowContext context, RequestActivity activity)
        {
            if (activity == null)
            {
                return;
            }

            // search ldap
            ComponentLdapRule rule = _sensorsInitState.RuleActionMap.GetRuleActionForId(context.RuleId)?.Rule as ComponentLdapRule;
            if (rule == null)
                return;

            object connStringObj = context.GetSpecifiedObject(rule.ConnectionStringLocation);
            if (connStringObj == null)
                return;

            // Only the connection string's text is stored for LDAP; no type is attached.
            activity.AddLdapComponent(connStringObj.ToString());

            Logging.Log(LoggingLevel.TRACE, () => $"Adding Ldap event for connString: {connStringObj.ToString()}");
        }

        /// <summary>
        /// Optionally processes web service event rules.
        /// </summary>
        /// <param name="context">rule information & arguments</param>
        public void WsEvent(ref DataFlowContext context, RequestActivity activity)
        {
            if (activity == null)
            {
                return;
            }

            // search ws
            ComponentWsRule rule = _sensorsInitState.RuleActionMap.GetRuleActionForId(context.RuleId)?.Rule as ComponentWsRule;

            if (rule == null)
                return;

            // The value found may be a Uri or any other object.
            object originStringObj = context.GetSpecifiedObject(rule.UrlLocation);
            if (originStringObj == null)
                return;

            Uri url = originStringObj as Uri;
            // For a Uri, OriginalString keeps the text exactly as it was given; any other object
            // uses its ToString.
            string urlString = url == null ? originStringObj.ToString() : url.OriginalString;

            if (string.IsNullOrEmpty(urlString))
                return;

            // The normalized form is recorded, while the trace message below shows the raw
            // urlString.
            var normalizedUrl = UrlUtil.NormalizeURI(urlString);

            activity.AddWsComponent(normalizedUrl);
            activity.AddWsComponent(normalizedUrl);

            Logging.Log(LoggingLevel.TRACE, () => $"Adding WS event for url: {urlString}");
        }

        /// <summary>
        /// Technology event callback.
        /// </summary>
        public void TechnologyEventDelegate_Callback(object state)
        {
            if (state == null)
                return;

            // The context exposes RuleId, which is checked before any event method runs.
            var context = new DataFlowContext(state);
            if (ShouldAnalyzeMethodCall(context.RuleId))
            {
                // Unlike the other callbacks, this one passes Current itself, because
                // TechnologyEvent needs the request and checks it for null.
                TechnologyEvent(ref context, _requestContext.Current);
            }
        }

        /// <summary>
        /// Database event callback.
        /// </summary>
        public void DatabaseEventDelegate_Callback(object state)
        {
            if (state == null)
                return;

            var context = new DataFlowContext(state);
            if (ShouldAnalyzeMethodCall(context.RuleId))
            {
                // A null Current yields a null activity, which DatabaseEvent checks for null.
                DatabaseEvent(ref context, _requestContext.Current?.Activity);
            }
        }

        /// <summary>
        /// Ldap event callback.
        /// </summary>
        public void LdapEventDelegate_Callback(object state)
        {
            if (state == null)
                return;

            var context = new DataFlowContext(state);
            if (ShouldAnalyzeMethodCall(context.RuleId))
            {
                LdapEvent(ref context, _requestContext.Current?.Activity);
            }
        }

        /// <summary>
        /// Ws event callback.
        /// </summary>
        public void WsEventDelegate_Callback(object state)
        {
            if (state == null)
                return;

            var context = new DataFlowContext(state);

            if (ShouldAnalyzeMethodCall(context.RuleId))
            {
                WsEvent(ref context, _requestContext.Current?.Activity);
            }
        }


        /// <summary>
        /// Guards every event method: rule id -1 means no rule, and a null RuleActionMap would
        /// throw on lookup. For example, ruleId -1 returns false and the event is skipped.
        /// </summary>
        private bool ShouldAnalyzeMethodCall(int ruleId)
        {
            if (ruleId == -1)
            { 
                return false;
            }

            if (_sensorsInitState.RuleActionMap == null)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public void ProcessFinding(FindingSensors finding)
        { }
    }
}
