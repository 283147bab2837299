/*
 * Starts the sensor layer inside an ASP.NET app domain and records whether that domain should be
 * analyzed. JalsaTixHost.Initialize first sets up logging, then asks the service for a startup
 * policy. It feeds the returned settings into the configuration and the message client, applies a
 * CLR 2 gate, and runs SensorsInitializer. Every exit path, including exceptions, records
 * readiness through SetAppDomainReady into the shared SensorsInitState. TestUtility reads the
 * assess context's trace map for tracking, tag ranges and propagator scope, and the generic pair
 * classes hold two values with value equality and a formatted ToString.
 */
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Serialization;
using DalteNo.Configurations.ValueSources;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Client;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.SensorInitialization;
using LanlaTra.Sensors.Utilities;
using LanlaTraNetFramework.WebModule;
using DryIoc;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Web;
using System.Web.Configuration;

/// <summary>
/// Holds a type together with its attributes. Both properties are set only by the constructor, so
/// equality and the hash code stay stable for the object's life.
/// </summary>
internal sealed class TypeAttributePair<T0, T1>
{
    public T0 Type { get; }

    public T1 Attributes { get; }

    public TypeAttributePair(T0 type, T1 attributes)
    {
        Type = type;
        Attributes = attributes;
    }

    public override bool Equals(object value)
    {
        // Two pairs are equal only when both components are equal under their default comparers,
        // so pairs can serve as dictionary keys or in grouping.
        return value is TypeAttributePair<T0, T1> w && EqualityComparer<T0>.Default.Equals(Type, w.Type) && EqualityComparer<T1>.Default.Equals(Attributes, w.Attributes);
    }

    public override int GetHashCode()
    {
        // Folds the two component hashes into one using a per-class seed and a fixed multiplier,
        // so pairs that are equal under Equals give the same hash.
        return (unchecked(-367186771 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(Type)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(Attributes);
    }

    public override string ToString()
    {
        // A null component prints as an empty slot rather than throwing, because string.Format
        // renders a null argument as an empty string.
        return string.Format(null, "{{ t = {0}, attributes = {1} }}", new object[]
        {
            (this.Type != null) ? this.Type.ToString() : null,
            (this.Attributes != null) ? this.Attributes.ToString() : null
        });
    }
}

/// <summary>
/// Holds a method together with its attributes, with the same value equality and hashing scheme as
/// the other pair classes.
/// </summary>
internal sealed class MethodAttributePair<T0, T1>
{
    public T0 Method { get; }

    public T1 Attributes { get; }

    public MethodAttributePair(T0 method, T1 attributes)
    {
        Method = method;
        Attributes = attributes;
    }

    public override bool Equals(object value)
    {
        return value is MethodAttributePair<T0, T1> w && EqualityComparer<T0>.Default.Equals(Method, w.Method) && EqualityComparer<T1>.Default.Equals(Attributes, w.Attributes);
    }

    public override int GetHashCode()
    {
        return (unchecked(-994009334 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(Method)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(Attributes);
    }

    public override string ToString()
    {
        return string.Format(null, "{{ m = {0}, attributes = {1} }}", new object[]
        {
            (this.Method != null) ? this.Method.ToString() : null,
            (this.Attributes != null) ? this.Attributes.ToString() : null
        });
    }
}

/// <summary>
/// Holds a type together with a single service attribute. Equality compares both components.
/// </summary>
internal sealed class ServiceAttributePair<T0, T1>
{
    public T0 Type { get; }

    public T1 ServiceAttribute { get; }

    public ServiceAttributePair(T0 type, T1 serviceAttribute)
    {
        Type = type;
        ServiceAttribute = serviceAttribute;
    }

    public override bool Equals(object value)
    {
        return value is ServiceAttributePair<T0, T1> w && EqualityComparer<T0>.Default.Equals(Type, w.Type) && EqualityComparer<T1>.Default.Equals(ServiceAttribute, w.ServiceAttribute);
    }

    public override int GetHashCode()
    {
        return (unchecked(-26537036 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(Type)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(ServiceAttribute);
    }

    public override string ToString()
    {
        return string.Format(null, "{{ t = {0}, serviceAttr = {1} }}", new object[]
        {
            (this.Type != null) ? this.Type.ToString() : null,
            (this.ServiceAttribute != null) ? this.ServiceAttribute.ToString() : null
        });
    }
}

/// <summary>
/// Pairs an intermediate value with a generated-code attribute. Equality, hashing and formatting
/// follow the same pattern as the other pairs.
/// </summary>
internal sealed class TransparentIdentifierPair<T0, T1>
{
    public T0 TransparentIdentifier { get; }

    public T1 GeneratedCodeAttribute { get; }

    public TransparentIdentifierPair(T0 transparentIdentifier, T1 generatedCodeAttribute)
    {
        TransparentIdentifier = transparentIdentifier;
        GeneratedCodeAttribute = generatedCodeAttribute;
    }

    public override bool Equals(object value)
    {
        return value is TransparentIdentifierPair<T0, T1> w && EqualityComparer<T0>.Default.Equals(TransparentIdentifier, w.TransparentIdentifier) && EqualityComparer<T1>.Default.Equals(GeneratedCodeAttribute, w.GeneratedCodeAttribute);
    }

    public override int GetHashCode()
    {
        return (unchecked(-1929011250 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(TransparentIdentifier)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(GeneratedCodeAttribute);
    }

    public override string ToString()
    {
        return string.Format(null, "{{ <>h__TransparentIdentifier0 = {0}, generatedCodeAttr = {1} }}", new object[]
        {
            (this.TransparentIdentifier != null) ? this.TransparentIdentifier.ToString() : null,
            (this.GeneratedCodeAttribute != null) ? this.GeneratedCodeAttribute.ToString() : null
        });
    }
}

/// <summary>
/// Holds a method together with one operation attribute.
/// </summary>
internal sealed class MethodOperationAttributePair<T0, T1>
{
    public T0 Method { get; }

    public T1 OperationAttribute { get; }

    public MethodOperationAttributePair(T0 method, T1 operationAttribute)
    {
        Method = method;
        OperationAttribute = operationAttribute;
    }

    public override bool Equals(object value)
    {
        return value is MethodOperationAttributePair<T0, T1> w && EqualityComparer<T0>.Default.Equals(Method, w.Method) && EqualityComparer<T1>.Default.Equals(OperationAttribute, w.OperationAttribute);
    }

    public override int GetHashCode()
    {
        return (unchecked(886662691 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(Method)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(OperationAttribute);
    }

    public override string ToString()
    {
        return string.Format(null, "{{ m = {0}, operationAttr = {1} }}", new object[]
        {
            (this.Method != null) ? this.Method.ToString() : null,
            (this.OperationAttribute != null) ? this.OperationAttribute.ToString() : null
        });
    }
}

/// <summary>
/// Holds a method together with its operation. The ToString labels use the property names as
/// written.
/// </summary>
internal sealed class MethodOperationPair<T0, T1>
{
    public T0 Method { get; }

    public T1 Operation { get; }

    public MethodOperationPair(T0 method, T1 operation)
    {
        Method = method;
        Operation = operation;
    }

    public override bool Equals(object value)
    {
        return value is MethodOperationPair<T0, T1> w && EqualityComparer<T0>.Default.Equals(Method, w.Method) && EqualityComparer<T1>.Default.Equals(Operation, w.Operation);
    }

    public override int GetHashCode()
    {
        return (unchecked(-669578552 * -1521134295) + EqualityComparer<T0>.Default.GetHashCode(Method)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(Operation);
    }

    public override string ToString()
    {
        return string.Format(null, "{{ Method = {0}, Operation = {1} }}", new object[]
        {
            (this.Method != null) ? this.Method.ToString() : null,
            (this.Operation != null) ? this.Operation.ToString() : null
        });
    }
}

namespace LanlaTraNetFramework
{
    /// <summary>
    /// Drives sensor initialization for one app domain and exposes a way to resolve module
    /// instances.
    /// </summary>
    public class JalsaTixHost : IBaseTelrarioHost
    {
        private readonly InternalConfigValueSource _internalConfigValueSource;

        private readonly IConfig _config;

        private readonly IResolver _resolver;

        private readonly MessageClientManager _messageClientManager;

        /// <summary>
        /// Derived once in the constructor from the runtime's IsClr2 flag. Initialize uses it to
        /// decide whether the CLR 2 gate applies.
        /// </summary>
        private readonly BaseTelrarioResponseModule.ClrType _clrType;

        private readonly string _iisVersion;

        private readonly Version _targetFramework;

        private readonly string _logDirectory;

        /// <summary>
        /// Copies the runtime facts (CLR kind, IIS version, target framework) and the log directory
        /// into fields, so later messages and state updates do not query the runtime again.
        /// </summary>
        public JalsaTixHost(InternalConfigValueSource internalConfigValueSource, IConfig config, IResolver resolver, ILanlaTraRuntime sensorsRuntime, ITelrarioDirectoryProvider directoryProvider, MessageClientManager messageClientManager)
        {
            _internalConfigValueSource = internalConfigValueSource;
            _config = config;
            _resolver = resolver;
            _messageClientManager = messageClientManager;
            _clrType = (sensorsRuntime.IsClr2 ? BaseTelrarioResponseModule.ClrType.Clr2 : BaseTelrarioResponseModule.ClrType.Clr4);
            _iisVersion = sensorsRuntime.IisVersion;
            _targetFramework = sensorsRuntime.TargetFramework;
            _logDirectory = directoryProvider.LogDirectory;
        }

        /// <summary>
        /// Each call resolves a new or shared TelrarioModuleInstance as the container registration
        /// decides; an unresolvable type throws.
        /// </summary>
        public TelrarioModuleInstance CreateInstance()
        {
            return DryIoc.Resolver.Resolve<TelrarioModuleInstance>(_resolver, DryIoc.IfUnresolved.Throw);
        }

        /// <summary>
        /// Returns true only when a usable policy was obtained, the CLR 2 gate passed and
        /// SensorsInitializer ran; otherwise the domain is marked not ready. A rejected policy or a
        /// closed CLR 2 gate returns false. An exception is logged, marked not ready and rethrown
        /// to the caller.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Logging is initialized before the sensors settings are added so that their
                // loading can already be logged. The second call re-reads agent.logger.level
                // afterwards, so a level supplied by those settings is applied via SetLogLevel.
                InitializeLogging();
                _internalConfigValueSource.AddSensorsSettings();
                InitializeLogging();
                // A null here covers three cases: no response, an application status other than
                // Unarchived, or a missing Config or Policy. In each case the domain is marked
                // ignored.
                ConfigPolicyDTO serverSettings = GetServerSettings();
                if (serverSettings == null)
                {
                    SetAppDomainReady(false);
                    return false;
                }
                // The server configuration has to be applied before the CLR 2 check below, because
                // that check reads agent.dotnet.enable_clr2_analysis from _config.
                SetSecuritySettings(serverSettings.Config);
                // Under CLR 4 this check is skipped entirely. Under CLR 2, analysis continues only
                // when the flag is true.
                if (_clrType == BaseTelrarioResponseModule.ClrType.Clr2 && !_config.GetBoolValue("agent.dotnet.enable_clr2_analysis", null, null))
                {
                    Logging.LogInfoAlways("Clr2Enabled set to false, skipping analysis.  TelrarioModule should not be loaded.", new object[0]);
                    SetAppDomainReady(false);
                    return false;
                }
                // SensorsInitializer receives the whole policy and config object. Readiness is set
                // to true only after it returns without throwing.
                DryIoc.Resolver.Resolve<SensorsInitializer>(_resolver, DryIoc.IfUnresolved.Throw).Initialize(serverSettings);
                SetAppDomainReady(true);
                return true;
            }
            catch (Exception ex)
            {
                Logging.LogErrorAlways(string.Format("{0}.{1} Error: {2}", "JalsaTixHost", "Initialize", ex), new object[0]);
                SetAppDomainReady(false);
                // The rethrow keeps the original stack. The domain has already been marked not
                // ready, so the sensors ignore it even if the caller swallows the exception.
                throw;
            }
        }

        /// <summary>
        /// Writes the outcome into the shared SensorsInitState. It resolves from
        /// LanlaTra.DependencyInjection.Container rather than the injected resolver, so the
        /// state and context are the ones held by that container.
        /// </summary>
        private void SetAppDomainReady(bool isReady)
        {
            IAgentContext context = DryIoc.Resolver.Resolve<IAgentContext>(LanlaTra.DependencyInjection.Container, DryIoc.IfUnresolved.Throw);
            SensorsInitState sensorsInitState = DryIoc.Resolver.Resolve<SensorsInitState>(LanlaTra.DependencyInjection.Container, DryIoc.IfUnresolved.Throw);
            IConfig config = DryIoc.Resolver.Resolve<IConfig>(LanlaTra.DependencyInjection.Container, DryIoc.IfUnresolved.Throw);
            // The flag is set before any early return, so the state reflects the requested outcome
            // even when config is null and the context is never told.
            sensorsInitState.ShouldIgnoreApplication = !isReady;
            sensorsInitState.TargetFramework = _targetFramework;
            // IsHeaderCheckingEnabled is only overwritten when the httpRuntime section exists;
            // otherwise it keeps its previous value.
            HttpRuntimeSection httpRuntimeSection = ConfigurationManager.GetSection("system.web/httpRuntime") as HttpRuntimeSection;
            if (httpRuntimeSection != null)
            {
                sensorsInitState.IsHeaderCheckingEnabled = httpRuntimeSection.EnableHeaderChecking;
                Logging.LogDebug(() => string.Format("HttpRuntimeSection EnableHeaderChecking is set to: {0}", sensorsInitState.IsHeaderCheckingEnabled));
            }
            if (config == null)
            {
                return;
            }
            // When the context cannot record readiness, the application is ignored regardless of
            // isReady. For example, a call with true whose context call fails still ends with
            // ShouldIgnoreApplication set to true.
            if (!context.SetAppDomainReady(isReady))
            {
                Logging.LogError("Could not verify IsAppDomainSetup field.  Application will be set to IsArchived.", new object[0]);
                sensorsInitState.ShouldIgnoreApplication = true;
                return;
            }
            sensorsInitState.ShouldIgnoreApplication = !isReady;
            string message = isReady
                ? "TelrarioModule completed configuration and the AppDomain is setup for Telrario instrumentation."
                : "TelrarioModule completed configuration and the AppDomain will not be analyzed by Telrario.";
            Logging.LogInfoAlways(message, new object[0]);
        }

        /// <summary>
        /// Pushes the service's key and value pairs into SensorConfigValueSource, so later _config
        /// reads see them. It then refreshes the log level and lets the message client react to the
        /// new configuration.
        /// </summary>
        private void SetSecuritySettings(SensorConfigDTO serverSettings)
        {
            SensorConfigValueSource resolve = DryIoc.Resolver.Resolve<SensorConfigValueSource>(_resolver, DryIoc.IfUnresolved.Throw);
            SerializableDictionary<string, string> values = serverSettings.Values;
            resolve.UpdateConfig(values);
            IMessageClient messageClient = DryIoc.Resolver.Resolve<IMessageClient>(this._resolver, DryIoc.IfUnresolved.Throw);
            // Runs after UpdateConfig so that an agent.logger.level value from the server takes
            // effect before the client is notified.
            InitializeLogging();
            // Only clients that implement IHandleConfigChange are notified; others are left as
            // they are.
            IHandleConfigChange handleConfigChange = messageClient as IHandleConfigChange;
            if (handleConfigChange != null)
            {
                handleConfigChange.ChangeConfig(this._config);
            }
            Logging.LogInfo(new Func<string>(GetConfiguredMessage));
        }

        /// <summary>
        /// The first call initializes logging and writes the environment banner. Later calls only
        /// adjust the level, and only when the parsed configured level differs from the current
        /// one. For example, configured "debug" against a current info level triggers
        /// SetLogLevel("debug") and a change message.
        /// </summary>
        private void InitializeLogging()
        {
            // "info" is used only when no config object is present; with a config, whatever
            // agent.logger.level returns is used.
            string level = "info";
            if (this._config != null)
            {
                level = this._config.GetStringValue("agent.logger.level", null, null);
            }
            if (!Logging.IsInitialized)
            {
                // The log file name includes the ASP.NET name, so each app gets its own module
                // log.
                string aspNetName = LoggingUtil.GetAspNetName();
                Logging.Initialize(LoggingUtil.GetLogName("Module_" + aspNetName), Logging.ParseLogLevel(level), _logDirectory, this._config);
                Logging.LogInfoAlways("Logging initialized to '" + level + "'", new object[0]);
                Logging.LogInfoAlways(string.Format("Telrario Version: {0}", Assembly.GetExecutingAssembly().GetName().Version), new object[0]);
                Logging.LogInfoAlways("Command Line: " + Environment.CommandLine, new object[0]);
                Logging.LogInfoAlways("Server Path: '" + CmdUtil.ServerPath + "'", new object[0]);
                Logging.LogInfoAlways("AppPool/User: '" + Environment.UserName + "'", new object[0]);
                Logging.LogInfoAlways(string.Format(".NET Framework Version: {0}", Environment.Version), new object[0]);
                Logging.LogInfoAlways("AppDomain FriendlyName: '" + AppDomain.CurrentDomain.FriendlyName + "'", new object[0]);
                return;
            }
            if (Logging.LogLevel != Logging.ParseLogLevel(level))
            {
                Logging.SetLogLevel(level);
                Logging.LogInfo(() => "Log level changed to " + level);
            }
        }

        /// <summary>
        /// Publishes startup information for the resolved AppInfo and returns the policy only if
        /// all three checks pass; otherwise it logs why and returns null.
        /// </summary>
        private ConfigPolicyDTO GetServerSettings()
        {
            AppInfo appInfo = DryIoc.Resolver.Resolve<AppInfo>(_resolver, DryIoc.IfUnresolved.Throw);
            Logging.LogInfo(new Func<string>(GetStartupMessage));
            ConfigPolicyDTO configPolicyDTO = _messageClientManager.PublishStartupAndGetPolicyAndConfig(appInfo, false);
            if (configPolicyDTO == null)
            {
                Logging.LogError("TelrarioHttpModule: Error obtaining configuration from service. Disabling analysis.", new object[0]);
                return null;
            }
            // Any status other than Unarchived stops analysis, and the status value is written
            // into the message.
            if (configPolicyDTO.AppStatus != ApplicationStatus.Unarchived)
            {
                Logging.LogInfoAlways("TelrarioHttpModule: Application will not be analyzed. Application Status:{0}", new object[]
                {
                    configPolicyDTO.AppStatus
                });
                return null;
            }
            if (configPolicyDTO.Config == null || configPolicyDTO.Policy == null)
            {
                Logging.LogError("TelrarioHttpModule: Error either Config or Policy are not populated. Disabling analysis.", new object[0]);
                return null;
            }
            Logging.LogInfo(() => "TelrarioHttpModule: Application is NOT archived. Proceeding with analysis.");
            return configPolicyDTO;
        }

        /// <summary>
        /// Built only through the delegate handed to Logging.LogInfo. It reports the current log
        /// level and the three feature switches read from _config.
        /// </summary>
        private string GetConfiguredMessage()
        {
            return string.Format("TelrarioHttpModule configured. LogLevel:{0}, Assessment:{1}, Protect:{2}, Activity:{3}", new object[]
            {
                Logging.LogLevel,
                this._config.GetBoolValue("assess.enable", null, null),
                this._config.GetBoolValue("protect.enable", null, null),
                this._config.GetBoolValue("inventory.enable", null, null)
            });
        }

        /// <summary>
        /// IntPtr.Size shows the process bitness: 4 for a 32-bit process and 8 for a 64-bit one.
        /// </summary>
        private string GetStartupMessage()
        {
            return string.Format("TelrarioHttpModule: Initializing TelrarioResponseModule version: {0}. ", Assembly.GetExecutingAssembly().GetName().Version)
                + "App: " + HttpRuntime.AppDomainAppPath + ". "
                + string.Format("IntegratedPipeline: {0}. ", HttpRuntime.UsingIntegratedPipeline)
                + string.Format("TargetFramework: {0}. ", this._targetFramework)
                + "IIS: " + this._iisVersion + ". "
                + string.Format("IntPtr: {0}", IntPtr.Size);
        }
    }

    /// <summary>
    /// Static probes into the assess context of the global container. Each probe returns false when
    /// no container or context is available.
    /// </summary>
    public static class TestUtility
    {
        public static bool IsTracked(object obj)
        {
            IResolver container = DependencyInjection.Container;
            // With IfUnresolved.Throw, an unregistered IAssessContext throws instead of yielding
            // null; the null result here comes only from a missing container.
            IAssessContext assessContext = (container != null) ? DryIoc.Resolver.Resolve<IAssessContext>(container, IfUnresolved.Throw) : null;
            if (assessContext == null)
            {
                return false;
            }
            TraceMap traceMap = assessContext.TraceMap;
            bool? flag;
            if (traceMap == null)
            {
                flag = null;
            }
            else
            {
                bool value = traceMap.IsTracked(obj);
                flag = new bool?(value);
            }
            bool? flag2 = flag;
            // A null trace map yields a null flag, which ends as false. Only an actual true from
            // TraceMap.IsTracked returns true.
            return flag2.GetValueOrDefault() && flag2 != null;
        }

        /// <summary>
        /// Looks only at the top event of the object's trace and needs an exact match of tag name,
        /// start and stop. For example, a range ("x", 2, 5) matches only the arguments "x", 2, 5,
        /// not 2, 4.
        /// </summary>
        public static bool TraceContainsTag(object obj, string tagName, int startIndex, int endIndex)
        {
            IResolver container = DependencyInjection.Container;
            IAssessContext assessContext;
            if (container == null)
            {
                assessContext = null;
            }
            else
            {
                assessContext = DryIoc.Resolver.Resolve<IAssessContext>(container, IfUnresolved.Throw);
            }
            IAssessContext assessContext2 = assessContext;
            if (((assessContext2 != null) ? assessContext2.TraceMap : null) == null)
            {
                return false;
            }
            AssessTrace assessTrace;
            // An object with no trace entry returns false, as does a missing context or trace map.
            if (!assessContext2.TraceMap.TryGetValue(obj, out assessTrace))
            {
                return false;
            }
            foreach (TagRange tagRange in assessTrace.TopEvent.TagRanges.TagRangeList)
            {
                if (tagRange.Tag == tagName && tagRange.Start == startIndex && tagRange.Stop == endIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether the current assess context is inside a propagator scope, and returns
        /// false when there is no container.
        /// </summary>
        public static bool IsScoped()
        {
            IResolver container = DependencyInjection.Container;
            IAssessContext assessContext;
            if (container != null)
            {
                assessContext = DryIoc.Resolver.Resolve<IAssessContext>(container, IfUnresolved.Throw);
            }
            else
            {
                assessContext = null;
            }
            if (assessContext != null)
            {
                return assessContext.IsInsidePropagatorScope;
            }
            return false;
        }
    }
}
