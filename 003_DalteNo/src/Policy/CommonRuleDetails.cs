/*
 * Holds the settings every rule shares: the parsed signature, an action id, instrumentation flags
 * and the signatures excluded from inheritance. CreateFromXml reads them from a rule node's
 * attributes and dont-inherit children. AddXAttributes and AddXElements write the same names back,
 * so a node can be read, changed and written again.
 */
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    public class CommonRuleDetails
    {
        /// <summary>
        /// Shared by all instances and changed only by GetNewActionId.
        /// </summary>
        private static int _idCounter;

        public string MethodSignature => SigInfo?.GetSignature();

        public int ActionId { get; }
        public bool EnterOnly { get; }
        public bool IsScoped { get; }
        public bool Inherit { get; }
        public bool CopyReturn { get; }
        public MethodSignatureInfo SigInfo { get; }

        public IEnumerable<MethodSignatureInfo> InheritBlacklist { get; }

        public bool Enabled { get; set; }

        public CommonRuleDetails(string sig, int actionId = -1, bool enabled = true, bool enterOnly = false,
            bool isScoped = true, bool inherit = false, bool copyReturn = false,
            IEnumerable<MethodSignatureInfo> inheritBlacklist = null)
        {
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            EnterOnly = enterOnly;
            IsScoped = isScoped;
            Inherit = inherit;
            InheritBlacklist = inheritBlacklist;
            Enabled = enabled;
            CopyReturn = copyReturn;
            // -1 means no id was given, so a new one is drawn; any other value, including 0, is
            // kept as it is.
            ActionId = actionId == -1 ? GetNewActionId() : actionId;
        }

        private static int GetNewActionId()
        {
            // Interlocked gives concurrent constructions distinct ids. The counter starts at 0, so
            // the first auto-assigned id is 1, the next is 2, and so on.
            return System.Threading.Interlocked.Increment(ref _idCounter);
        }

        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // The signature attribute is required; without it the indexer returns null and reading
            // Value throws.
            string sig = node.Attributes["signature"].Value;

            bool enabled = GetEnabledSetting(node);

            // Missing attributes take the defaults shown. A present value that fails to parse
            // leaves its type's default instead: actionId="x" gives 0, which then counts as a real
            // id, and scoped="yes" gives false.
            int.TryParse(node.Attributes["actionId"]?.Value ?? "-1", out int actionId);
            bool.TryParse(node.Attributes["enterOnly"]?.Value ?? "false", out bool enterOnly);
            bool.TryParse(node.Attributes["scoped"]?.Value ?? "true", out bool isScoped);
            bool.TryParse(node.Attributes["inherit"]?.Value ?? "false", out bool inherit);
            bool.TryParse(node.Attributes["copyReturn"]?.Value ?? "false", out bool copyReturn);

            IEnumerable<MethodSignatureInfo> dontInheritBlacklist = GetInheritBlacklist(node);

            return new CommonRuleDetails(sig, actionId, enabled, enterOnly, isScoped, inherit, copyReturn, dontInheritBlacklist);
        }

        /// <summary>
        /// Unlike the other flags, an unparsable enabled value falls back to true.
        /// </summary>
        private static bool GetEnabledSetting(XmlNode node)
        {
            XmlAttribute enabled = node.Attributes["enabled"];
            if (enabled != null && bool.TryParse(enabled.Value, out bool val))
            {
                return val;
            }
            return true;
        }

        /// <summary>
        /// Entries for which the parser returns null are skipped, and a node with no dont-inherit
        /// children yields an empty list.
        /// </summary>
        private static IEnumerable<MethodSignatureInfo> GetInheritBlacklist(XmlNode node)
        {
            XmlNodeList dontInheritNodes = node.SelectNodes("dont-inherit");
            if (dontInheritNodes == null)
            {
                return null;
            }

            List<MethodSignatureInfo> res = new List<MethodSignatureInfo>();
            foreach (XmlNode dontInheritNode in dontInheritNodes)
            {
                MethodSignatureInfo info = MethodSignatureParser.ParseMethodSignature(dontInheritNode.InnerText);
                if (info != null)
                {
                    res.Add(info);
                }
            }
            return res;
        }

        internal void AddXAttributes(XElement xml)
        {
            xml.Add(new XAttribute("signature", MethodSignature));
            xml.Add(new XAttribute("actionId", ActionId.ToString()));
            // bool.ToString writes True or False, which bool.TryParse reads back in any case, so
            // the flags survive a round trip.
            xml.Add(new XAttribute("copyReturn", CopyReturn.ToString()));
            xml.Add(new XAttribute("enterOnly", EnterOnly.ToString()));
            xml.Add(new XAttribute("inherit", Inherit.ToString()));
            xml.Add(new XAttribute("scoped", IsScoped.ToString()));
            xml.Add(new XAttribute("enabled", Enabled.ToString()));
        }

        internal void AddXElements(XElement xml)
        {
            if (InheritBlacklist == null) { return; }

            foreach (MethodSignatureInfo sigInfo in InheritBlacklist)
            {
                var dontInheritNode = new XElement("dont-inherit", sigInfo.GetSignature());
                xml.Add(dontInheritNode);
            }
        }
    }
}
