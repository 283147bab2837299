namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Protect.Rules.UnsafeFileUpload.Configuration;
    using LanlaTra.Product.Protect.Rules.Evaluators;
    using NLog;

    /// <summary>
    /// This is the implementation of the evaluator logic for Unsafe File Upload
    /// </summary>
    public class UnsafeFileUploadEvaluator : SignatureEvaluator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnsafeFileUploadEvaluator"/> class.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="attackThreshold">The attack threshold.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="featuresEvaluator">The features evaluator.</param>
        /// <param name="regexFactory">The regex factory.</param>
        public UnsafeFileUploadEvaluator(string ruleId,
                                         int attackThreshold,
                                         IConfiguration configuration,
                                         IProtectFeaturesEvaluator featuresEvaluator,
                                         RegexFactory regexFactory)
            : base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
        {
        }

        /// <summary>
        /// Evaluate an input to see if it contains a null character, a semicolon, a period
        /// or another character suggestive of an exploit.
        /// If false, there is nothing to check.
        /// </summary>
        /// <param name="value">A value to be evaluated.</param>
        /// <returns>True if the input contains characters suggestive of an exploit.</returns>
        protected override bool ContainsRequiredExploitCharacters(string value)
        {
            // value must not be null, because value.Length is read without a check.
            for (var index = 0; index < value.Length; index++)
            {
                switch (value[index])
                {
                    case ';':
                    case '�':
                    case '\0':
                    // Any one of these characters anywhere returns true. A period alone qualifies,
                    // so any file name with an extension passes this gate. A false result means
                    // there is nothing to check.
                    case '.':
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
