/*
 * Holds the two lookup tables for the rule. Type names are matched by substring against the names
 * passed to OnDeserializing, and class/method pairs are matched exactly against stack frames in
 * OnCommandExecuted.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.Deserialization
{
    /// <inheritdoc />
    public partial class UntrustedDeserializationProtectRule
    {
        /// <summary>
        /// Each entry is tested with Contains, so the HashSet only keeps entries unique and does
        /// not make the lookup faster. Nested types use the runtime '+' separator, as in
        /// AxHost+State. An entry that is a substring of another entry would make the longer one
        /// redundant.
        /// </summary>
        private static readonly HashSet<string> maliciousTypes = new HashSet<string>
        {
            "System.Windows.Data.ObjectDataProvider",
            "System.Security.Principal.WindowsIdentity",
            "System.Workflow.ComponentModel.Serialization.ActivitySurrogateSelector",
            "System.Management.Automation.PSObject",
            "System.DelegateSerializationHolder",
            "Microsoft.IdentityModel.Claims.WindowsClaimsIdentity",
            "System.Windows.Forms.AxHost+State",
            "System.Data.DataSet",
            "System.Web.Security.RolePrincipal",
            "System.IdentityModel.Tokens.SessionSecurityToken",
            "System.Web.UI.MobileControls.SessionViewState+SessionViewStateHistoryItem",
            "System.Configuration.Install.AssemblyInstaller",
            "System.Activities.Presentation.WorkflowDesigner",
            "System.Windows.ResourceDictionary",
            "System.Windows.Forms.BindingSource",
            "Microsoft.Exchange.Management.SystemManager.WinForms.ExchangeSettingsProvider",
            "System.Data.DataViewManager",
            "System.Xml.XmlDocument",
            "System.Xml.XmlDataDocument"
        };

        /// <summary>
        /// Each pair must equal a frame's DeclaringClass and MethodName exactly, and constructors
        /// appear as ".ctor", as they do in stack frames. Only the class part is reported, so two
        /// entries for the same class would report the same deserializer name.
        /// </summary>
        private static readonly List<(string @class, string method)> maliciousCommands = new List<(string @class, string method)>
        {
            ("Newtonsoft.Json.JsonSerializer", "DeserializeInternal"),
            ("Newtonsoft.Json.JsonConvert", "DeserializeObject"),
            ("System.Runtime.Serialization.Formatters.Binary.ObjectReader", "Deserialize"),
            ("System.Runtime.Serialization.Formatters.Binary.BinaryFormatter", "Deserialize"),
            ("System.Web.UI.ObjectStateFormatter", "Deserialize"),
            ("System.Web.UI.LosFormatter", "Deserialize"),
            ("System.Runtime.Serialization.DataContractSerializer", "ReadObject"),
            ("System.Runtime.Serialization.Json.DataContractJsonSerializer", "ReadObject"),
            ("System.Xml.Serialization.XmlSerializer", ".ctor"),
            ("System.Runtime.Serialization.XmlObjectSerializer", "ReadObject"),
            ("System.Runtime.Serialization.NetDataContractSerializer", "Deserialize"),
            ("System.Web.Script.Serialization.JavaScriptSerializer", "Deserialize"),
            ("System.Runtime.Serialization.Formatters.Soap.SoapFormatter", "Deserialize")
        };
    }
}
