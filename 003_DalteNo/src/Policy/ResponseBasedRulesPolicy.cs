/*
 * Holds the XML-serializable settings for checks run on HTTP responses: a body-analysis group and
 * a header-analysis group. Each group has an enabled attribute and named PolicyToggle children,
 * and all of them default to on. Copy builds a separate instance carrying the same flags.
 * LogDisabledRules reports whole groups or single toggles that are off, using
 * PolicyToggle.GetListOfDisabledToggles to read disabled toggles by their XML element names.
 */
using System;
using System.Xml.Serialization;
using DalteNo.Utilities;
using System.Collections.Generic;
using DalteNo.Logs;

namespace DalteNo.Policy
{
    [Serializable]
    [XmlRoot("response-based-rules")]
    public class ResponseBasedRulesPolicy
    {
        [XmlElement("full-content-analysis")]
        public ContentAnalysisPolicy ContentAnalysis { get; set; }

        [XmlElement("header-analysis")]
        public HeaderAnalysisPolicy HeaderAnalysis { get; set; }

        /// <summary>
        /// Both groups start enabled, so a response-based-rules element without either child
        /// element still leaves both groups on.
        /// </summary>
        public ResponseBasedRulesPolicy()
        {
            ContentAnalysis = new ContentAnalysisPolicy() { Enabled = true };
            HeaderAnalysis = new HeaderAnalysisPolicy() { Enabled = true };

        }
        /// <summary>
        /// Each object initializer here assigns into the instances the new constructor has already
        /// created, rather than replacing them. Only the listed flags are copied.
        /// XContentTypeHeaderMissing and HstsHeaderMissing are copied like the other header
        /// toggles. A null group or toggle on the source throws NullReferenceException.
        /// </summary>
        internal ResponseBasedRulesPolicy Copy()
        {
            // Because the new instance's constructors have already created every group and toggle,
            // the copy shares no PolicyToggle with this object, and changing a toggle on one
            // leaves the other untouched.
            return new ResponseBasedRulesPolicy()
            {
                ContentAnalysis =
                {
                    Enabled = this.ContentAnalysis.Enabled,
                    ClickJackingControl = { Enabled = this.ContentAnalysis.ClickJackingControl.Enabled },
                    FormAutocomplete =    {Enabled = this.ContentAnalysis.FormAutocomplete.Enabled},
                    FormParameterPollution = {Enabled=this.ContentAnalysis.FormParameterPollution.Enabled},
                },
                HeaderAnalysis =
                {
                    Enabled = this.HeaderAnalysis.Enabled,
                    CacheControl = {Enabled = this.HeaderAnalysis.CacheControl.Enabled},
                    HttpAuth = {Enabled = this.HeaderAnalysis.HttpAuth.Enabled},
                    HttpOnlyCookies = {Enabled = this.HeaderAnalysis.HttpOnlyCookies.Enabled},
                    SessionRewriting = {Enabled = this.HeaderAnalysis.SessionRewriting.Enabled},
                    CspHeaderMissing = {Enabled = this.HeaderAnalysis.CspHeaderMissing.Enabled},
                    CspHeaderInsecure = {Enabled = this.HeaderAnalysis.CspHeaderInsecure.Enabled},
                    XssProtectionHeaderDisabled = {Enabled = this.HeaderAnalysis.XssProtectionHeaderDisabled.Enabled},
                    XContentTypeHeaderMissing = {Enabled = this.HeaderAnalysis.XContentTypeHeaderMissing.Enabled},
                    HstsHeaderMissing = {Enabled = this.HeaderAnalysis.HstsHeaderMissing.Enabled},
                }
            };
        }

        #region Logging

        /// <summary>
        /// A null or disabled group logs one line covering the whole group. An enabled group logs
        /// the XML names of its disabled toggles, and logs nothing when all of them are on.
        /// </summary>
        internal void LogDisabledRules()
        {
            if (this.ContentAnalysis != null && this.ContentAnalysis.Enabled)
            {
                
                // Example: if form-autocomplete is the only toggle set off, this list holds just
                // form-autocomplete and a single debug line names it.
                List<string> disabledToggles = PolicyToggle.GetListOfDisabledToggles(ContentAnalysis);
                if (disabledToggles.Count > 0)
                {
                    Logging.LogDebug("The following response body-based checks will be disabled: {0}", string.Join(",", disabledToggles.ToArray()));
                }
            }
            else
            {
                Logging.LogDebug("ResponseBasedRulesPolicy: response body-based checks will be disabled.");
            }
            if (HeaderAnalysis != null && HeaderAnalysis.Enabled)
            {
                List<string> disabledToggles = PolicyToggle.GetListOfDisabledToggles(HeaderAnalysis);
                if (disabledToggles.Count > 0)
                {
                    Logging.LogDebug("The following response header-based checks will be disabled: {0}", string.Join(",", disabledToggles.ToArray()));
                }
            }
            else
            {
                Logging.LogDebug("ResponseBasedRulesPolicy: response header-based checks will be disabled.");
            }
        }

        #endregion Logging
    }

    /// <summary>
    /// Switches for checks that read the response body. The group's own Enabled is a plain bool, so
    /// GetListOfDisabledToggles never lists it among the toggles.
    /// </summary>
    public class ContentAnalysisPolicy
    {
        [XmlAttribute("enabled", DataType = "boolean")]
        public bool Enabled { get; set; }

        [XmlElement("clickjacking-controls")]
        public PolicyToggle ClickJackingControl { get; set; }

        [XmlElement("form-autocomplete")]
        public PolicyToggle FormAutocomplete { get; set; }

        [XmlElement("form-parameter-pollution")]
        public PolicyToggle FormParameterPollution { get; set; }

        /// <summary>
        /// Everything starts on, so a full-content-analysis element that names only some toggles
        /// leaves the rest enabled.
        /// </summary>
        public ContentAnalysisPolicy()
        {
            Enabled = true;
            ClickJackingControl = new PolicyToggle();
            FormAutocomplete = new PolicyToggle();
            FormParameterPollution = new PolicyToggle();
        }
    }

    /// <summary>
    /// Switches for response header checks. Each toggle's XmlElement name is what appears in the
    /// disabled-checks log line.
    /// </summary>
    public class HeaderAnalysisPolicy
    {
        [XmlAttribute("enabled", DataType = "boolean")]
        public bool Enabled { get; set; }

        [XmlElement("cache-controls")]
        public PolicyToggle CacheControl { get; set; }

        [XmlElement("http-insecure-auth-protocol")]
        public PolicyToggle HttpAuth { get; set; }

        [XmlElement("httponly-cookies")]
        public PolicyToggle HttpOnlyCookies { get; set; }

        [XmlElement("session-rewriting")]
        public PolicyToggle SessionRewriting { get; set; }

        [XmlElement("csp-header-missing")]
        public PolicyToggle CspHeaderMissing { get; set; }

        [XmlElement("csp-header-insecure")]
        public PolicyToggle CspHeaderInsecure { get; set; }

        [XmlElement("xxssprotection-header-disabled")]
        public PolicyToggle XssProtectionHeaderDisabled { get; set; }

        [XmlElement("xcontenttype-header-missing")]
        public PolicyToggle XContentTypeHeaderMissing { get; set; }

        [XmlElement("hsts-header-missing")]
        public PolicyToggle HstsHeaderMissing { get; set; }

        /// <summary>
        /// Every toggle starts on. A toggle added here must also be added to Copy, which lists each
        /// one by hand; otherwise copies will always have that toggle on.
        /// </summary>
        public HeaderAnalysisPolicy()
        {
            Enabled = true;
            CacheControl = new PolicyToggle();
            HttpAuth = new PolicyToggle();
            HttpOnlyCookies = new PolicyToggle();
            SessionRewriting = new PolicyToggle();
            CspHeaderMissing = new PolicyToggle();
            CspHeaderInsecure = new PolicyToggle();
            XssProtectionHeaderDisabled = new PolicyToggle();
            XContentTypeHeaderMissing = new PolicyToggle();
            HstsHeaderMissing = new PolicyToggle();
        }
    }


}
