using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.UnsafeFileUpload
{
	public class UnsafeFileUploadEvaluator : SignatureEvaluator
	{
		/// <summary>
		/// The signature search runs only when the value holds at least one of these characters.
		/// </summary>
		private static readonly char[] ExploitCharacters =
		{
			//this controls whether the search is
			//performed, so to catch bug fixes moving forward
			//should be generic (ie '.' for the extension bypass CVEs)
			'.',
			'\0', //for poison byte
			';',
			(char)0xff
		};

		public UnsafeFileUploadEvaluator(string ruleId, int attackThreshold, IConfiguration configuration,
			IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory)
			: base(ruleId, attackThreshold, configuration, featuresEvaluator, regexFactory)
		{
		}
		
		/// <summary>
		/// A file name with none of these characters skips signature matching.
		/// </summary>
		protected override bool ContainsRequiredExploitCharacters(string value)
		{
			return StringUtil.ContainsAnyChar(value, ExploitCharacters);
		}
	}
}
