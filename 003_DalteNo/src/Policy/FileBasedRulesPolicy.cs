/*
 * Describes, as XML-serializable settings, which file-based checks are switched on. A root element
 * holds a client-side detection toggle and two groups: one for web.config checks and one for .aspx
 * checks. Each group has its own enabled attribute and a set of named PolicyToggle children. Every
 * constructor starts everything enabled, so when XmlSerializer builds these objects, any element
 * or attribute missing from the policy XML stays on. LogDisabledRules uses Logging.LogDebug to
 * report either that a whole group is off or which of its toggles are off. It finds those toggles
 * through PolicyToggle.GetListOfDisabledToggles, which reads properties and their XmlElement names
 * by reflection.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using DalteNo.Utilities;
using System.Collections.Generic;
using DalteNo.Logs;


namespace DalteNo.Policy
{

    [Serializable]
    [XmlRoot("file-based-rules")]
    public class FileBasedRulesPolicy
    {
        /// <summary>
        /// Creates all three parts enabled, so a policy document lacking one of these elements
        /// leaves that part on rather than null; an empty element still yields an object whose own
        /// constructor turns everything on.
        /// </summary>
        public FileBasedRulesPolicy()
        {
            ClientSideTechnologies = new PolicyToggle() { Enabled = true };
            WebConfigChecks = new WebConfigCheckPolicy() { Enabled = true };
            AspxConfigChecks = new AspxCheckPolicy() { Enabled = true };
        }

        [XmlElement("client-side-technology-detection")]
        public PolicyToggle ClientSideTechnologies { get; set; }

        [XmlElement("web-config-checks")]
        public WebConfigCheckPolicy WebConfigChecks { get; set; }

        [XmlElement("aspx-config-checks")]
        public AspxCheckPolicy AspxConfigChecks { get; set; }

        #region Logging

        /// <summary>
        /// A null group is treated the same as enabled="false" and logs one line for the whole
        /// group. Within an enabled group only toggles set off are listed, and nothing is logged
        /// when there are none. ClientSideTechnologies is not examined here.
        /// </summary>
        internal void LogDisabledRules()
        {
            if (this.WebConfigChecks != null && this.WebConfigChecks.Enabled)
            {
                // Example: if the only change in the XML is <custom-errors enabled="false"/>, this
                // list holds one name and the debug line ends in custom-errors.
                List<string> disabledToggles = PolicyToggle.GetListOfDisabledToggles(WebConfigChecks);
                if (disabledToggles.Count > 0)
                {
                    Logging.LogDebug("The following web.config-based checks will be disabled: {0}", string.Join(",", disabledToggles.ToArray()));
                }
            }
            else
            {
                Logging.LogDebug("FileBasedRulesPolicy: web.config-based checks will be disabled.");
            }
            if (AspxConfigChecks != null && AspxConfigChecks.Enabled)
            {
                List<string> disabledToggles = PolicyToggle.GetListOfDisabledToggles(AspxConfigChecks);
                if (disabledToggles.Count > 0)
                {
                    Logging.LogDebug("The following web.config-based checks will be disabled: {0}", string.Join(",", disabledToggles.ToArray()));
                }
            }
            else
            {
                Logging.LogDebug("FileBasedRulesPolicy: .ASPX-based checks will be disabled.");
            }
        }

        #endregion Logging

    }

    /// <summary>
    /// Wraps one on/off flag so it can appear in XML as an element with an enabled attribute, such
    /// as &lt;trace enabled="false"/&gt;, while code can still treat it as a bool through the
    /// conversions below.
    /// </summary>
    [Serializable]
    public class PolicyToggle
    {
        public PolicyToggle()
        {
            // A toggle element written without the enabled attribute therefore reads as on.
            Enabled = true;
        }

        [XmlAttribute("enabled", DataType = "boolean")]
        public bool Enabled { get; set; }


        /// <summary>
        /// Cached type used to pick out toggle properties; the match is by exact type, so a
        /// property declared as a subclass of PolicyToggle would not be found.
        /// </summary>
        private static Type _toggleType = typeof(PolicyToggle);

        /// <summary>
        /// Lets a toggle stand directly in a condition, such as if (policy.Trace); the result is
        /// the Enabled value of the instance passed in.
        /// </summary>
        public static implicit operator bool(PolicyToggle value) { return value.Enabled; }

        public static bool ToBoolean(PolicyToggle value) { return value.Enabled; }

        /// <summary>
        /// Allows assigning a bool to a toggle property; each conversion creates a new instance
        /// rather than changing an existing one.
        /// </summary>
        public static implicit operator PolicyToggle(bool b) { return new PolicyToggle() { Enabled = b }; }

        public static PolicyToggle FromBoolean(bool b) { return new PolicyToggle() { Enabled = b }; }

        /// <summary>
        /// Collects the XML element names of every property on o whose declared type is exactly
        /// PolicyToggle and whose value is non-null with Enabled false. Null o gives an empty list,
        /// and any exception during reflection stops the scan and returns what was gathered until
        /// then. Properties of other types, such as the bool Enabled, are skipped, so a group's own
        /// switch never appears in the list.
        /// </summary>
        public static List<string> GetListOfDisabledToggles(object o)
        {
            List<string> disabledToggles = new List<string>();
            if (o == null) { return disabledToggles; }
            try
            {
                foreach (PropertyInfo prop in o.GetType().GetProperties())
                {
                    if (prop.PropertyType == _toggleType)
                    {
                        PolicyToggle objmember = prop.GetValue(o, null) as PolicyToggle;
                        if (objmember != null && !objmember.Enabled)
                        {
                            //prop is off; add the name of the property
                            foreach (object attr in prop.GetCustomAttributes(false))
                            {
                                // The name comes from the XmlElement attribute rather than the
                                // property name, so the log shows the name used in the policy XML;
                                // a toggle property without that attribute adds nothing.
                                if (attr is XmlElementAttribute)
                                {
                                    XmlElementAttribute attrXPATH = attr as XmlElementAttribute;
                                    disabledToggles.Add(attrXPATH.ElementName);
                                }
                            }
                        }
                    }

                }
            }
            catch
            { }
            return disabledToggles;
        }

    }

    /// <summary>
    /// Switches for checks on .aspx files. Enabled turns the whole group off, and each PolicyToggle
    /// child turns off one check while the group stays on.
    /// </summary>
    public class AspxCheckPolicy
    {
        /// <summary>
        /// All checks start on, so only checks named in the XML with enabled="false" are turned
        /// off.
        /// </summary>
        public AspxCheckPolicy()
        {
            Enabled = true;
            DebugCompilation = new PolicyToggle();
            EventValidation = new PolicyToggle();
            RequestValidation = new PolicyToggle();
            RequestValidationControls = new PolicyToggle();
            ViewstateEncryption = new PolicyToggle();
            ViewstateEncryptionMac = new PolicyToggle();
            Trace = new PolicyToggle();
        }

        [XmlAttribute("enabled", DataType = "boolean")]
        public bool Enabled { get; set; }

        [XmlElement("debug-compilation")]
        public PolicyToggle DebugCompilation { get; set; }

        [XmlElement("event-validation")]
        public PolicyToggle EventValidation { get; set; }

        [XmlElement("request-validation")]
        public PolicyToggle RequestValidation { get; set; }

        [XmlElement("request-validation-controls")]
        public PolicyToggle RequestValidationControls { get; set; }

        [XmlElement("viewstate-encryption")]
        public PolicyToggle ViewstateEncryption { get; set; }

        [XmlElement("viewstate-encryption-mac")]
        public PolicyToggle ViewstateEncryptionMac { get; set; }

        [XmlElement("trace")]
        public PolicyToggle Trace { get; set; }
    }

    /// <summary>
    /// Switches for web.config checks, laid out like AspxCheckPolicy. Some element names, such as
    /// debug-compilation, trace and request-validation, also appear there, but each class owns its
    /// own toggle instances.
    /// </summary>
    [Serializable]
    public class WebConfigCheckPolicy
    {
        /// <summary>
        /// Every toggle starts on. A toggle added here needs an XmlElement attribute to be named in
        /// the disabled list that LogDisabledRules writes.
        /// </summary>
        public WebConfigCheckPolicy()
        {
            Enabled                       = true;
            AuthorizationSettings         = new PolicyToggle();
            CustomErrors                  = new PolicyToggle();
            DebugCompilation              = new PolicyToggle();
            EventValidation               = new PolicyToggle();
            FormsAuthProtection           = new PolicyToggle();
            FormsAuthRedirect             = new PolicyToggle();
            FormsAuthSSL                  = new PolicyToggle();
            HttpOnlyCookies               = new PolicyToggle();
            HttpRuntimeVersionHeader      = new PolicyToggle();
            HttpRuntimeHeaderCheck        = new PolicyToggle();
            HttpRuntimeMaxRequestLength   = new PolicyToggle();
            HttpRuntimeCacheControl       = new PolicyToggle();
            MembershipPasswordSettings    = new PolicyToggle();
            PlainTextConnectionStrings    = new PolicyToggle();
            RequestValidation             = new PolicyToggle();
            RoleManagerCookieProtection   = new PolicyToggle();
            RoleManagerCookieSSL          = new PolicyToggle();
            SessionRewriting              = new PolicyToggle();
            SessionTimeout                = new PolicyToggle();
            SessionRegen                  = new PolicyToggle();
            Trace                         = new PolicyToggle();
            ViewstateValidation           = new PolicyToggle();
            ViewstateEncryption           = new PolicyToggle();
            WcfReplayDetection            = new PolicyToggle();
            WcfMetadata                   = new PolicyToggle();
            WcfExceptionDetail            = new PolicyToggle();
        }

        [XmlAttribute("enabled", DataType = "boolean")]
        public bool Enabled { get; set; }

        [XmlElement("authorization-settings")]
        public PolicyToggle AuthorizationSettings { get; set; }


        [XmlElement("custom-errors")]
        public PolicyToggle CustomErrors { get; set; }


        [XmlElement("debug-compilation")]
        public PolicyToggle DebugCompilation { get; set; }


        [XmlElement("event-validation")]
        public PolicyToggle EventValidation { get; set; }


        /// <summary>
        /// The element name says protected while the property says Protection; the policy XML must
        /// use forms-auth-protected.
        /// </summary>
        [XmlElement("forms-auth-protected")]
        public PolicyToggle FormsAuthProtection { get; set; }


        [XmlElement("forms-auth-redirect")]
        public PolicyToggle FormsAuthRedirect { get; set; }


        [XmlElement("forms-auth-ssl")]
        public PolicyToggle FormsAuthSSL { get; set; }


        [XmlElement("httponly-cookies")]
        public PolicyToggle HttpOnlyCookies { get; set; }


        [XmlElement("http-runtime-version-header")]
        public PolicyToggle HttpRuntimeVersionHeader { get; set; }


        [XmlElement("http-runtime-header-checking")]
        public PolicyToggle HttpRuntimeHeaderCheck { get; set; }


        [XmlElement("http-runtime-max-request-length")]
        public PolicyToggle HttpRuntimeMaxRequestLength { get; set; }


        [XmlElement("http-runtime-cache-control")]
        public PolicyToggle HttpRuntimeCacheControl { get; set; }


        [XmlElement("membership-password-settings")]
        public PolicyToggle MembershipPasswordSettings { get; set; }


        [XmlElement("plain-text-connection-strings")]
        public PolicyToggle PlainTextConnectionStrings { get; set; }


        [XmlElement("request-validation")]
        public PolicyToggle RequestValidation { get; set; }


        [XmlElement("role-cookie-protected")]
        public PolicyToggle RoleManagerCookieProtection { get; set; }


        [XmlElement("role-cookie-ssl")]
        public PolicyToggle RoleManagerCookieSSL { get; set; }


        [XmlElement("session-rewriting")]
        public PolicyToggle SessionRewriting { get; set; }


        [XmlElement("session-timeout")]
        public PolicyToggle SessionTimeout { get; set; }

        [XmlElement("session-regen")]
        public PolicyToggle SessionRegen { get; set; }


        [XmlElement("trace")]
        public PolicyToggle Trace { get; set; }


        [XmlElement("viewstate-validation")]
        public PolicyToggle ViewstateValidation { get; set; }


        [XmlElement("viewstate-encryption")]
        public PolicyToggle ViewstateEncryption { get; set; }


        [XmlElement("wcf-replay-detection")]
        public PolicyToggle WcfReplayDetection { get; set; }


        [XmlElement("wcf-metadata")]
        public PolicyToggle WcfMetadata { get; set; }


        [XmlElement("wcf-exception-detail")]
        public PolicyToggle WcfExceptionDetail { get; set; }

    }
}
