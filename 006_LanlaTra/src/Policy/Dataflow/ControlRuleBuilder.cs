using System;
using NLog;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.ServerStartup;

namespace LanlaTra.Policy.Dataflow
{
    /// <summary>
    /// The SourceApi object contains the API defined by the user and needs to be converted to a usable ControlRule.
    /// This class converts the SourceApi to ControlRule.
    /// </summary>
    public class ControlRuleBuilder : IControlRuleBuilder
    {
        /// <summary>
        /// Builder failures are logged and return null rather than throwing, so one bad
        /// user-defined control does not stop the others.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ControlRuleBuilder");
        private static readonly int[] _emptyIntArray = new int[0];
        /// <summary>
        /// Text prefix to use when adding a tag to a string when it is sanitized using a user-specified sanitizer.
        /// </summary>
        private const string SanitizerPrefix = "custom-encoded-";
        /// <summary>
        /// Text prefix to use when adding a tag to a string when it is validated using a user-specified validator.
        /// </summary>
        private const string ValidatorPrefix = "custom-validated-";
        /// <summary>
        /// The list of string to use if any sanitizer can set this tag
        /// </summary>
        private static readonly string[] _allRuleSanitizer = { "custom-encoded" };
        /// <summary>
        /// The list of string to use if any validator can set this tag
        /// </summary>
        private static readonly string[] _allRuleValidator = { "custom-validated" };
        private enum ControlType
        {
            /// <summary>
            /// Return a string so that the result will not set the TAINTED flag.
            /// </summary>
            Sanitizer,
            /// <summary>
            /// Return void so that the taint does not get modified.
            /// </summary>
            Validator
        }

        /// <summary>
        /// Returns null when the API string cannot be turned into a usable rule. The reason is
        /// logged.
        /// </summary>
        public ControlRule CreateValidatorFromTeamServer( Validator validator )
        {
            if( validator == null )
            {
                return null;
            }

            string api = validator.Api;
            Logger.Debug(() => $"Processing user-specified validator with API '{api}'.");

            if( string.IsNullOrEmpty( api ) )
            {
                Logger.Warn( "User-specified validator has a null or empty API. Validator will not be used." );
                return null;
            }

            DataPointer[] sources = CreateSourcesForApi( api );
            if( sources == null )
            {
                return null;
            }

            // Note that for single-parameter security controls, this will always output DataPointerType.Parameter with Index = 0.
            DataPointer target = new DataPointer( "target", DataPointerType.Parameter, sources[0].ParameterIndex );

            string signatureStr = CreateSignatureFromApi( api );
            if( string.IsNullOrEmpty( signatureStr ) )
            {
                return null;
            }
            CommonRuleDetails signature = new CommonRuleDetails( signatureStr );
            if( !IsSignatureValid( signature.SigInfo, api ) )
            {
                return null;
            }

            string[] tags = CreateTags( validator.Rules, ControlType.Validator );

            Logger.Debug(() =>  $"Successfully created validator for API '{api}'." );
            // A validator tags the marked parameter in place, so its target is the first marked
            // parameter instead of the return value.
            return new ControlRule( "validator",
                signature,
                tags,
                target,
                sources,
                TagCommand.CONTROL_VALIDATOR,
                new StackDenylist( new string[0] ) );
        }

        /// <summary>
        /// Same validation sequence as the validator path, but the target is the return value,
        /// since a sanitizer yields a new string.
        /// </summary>
        public ControlRule CreateSanitizerFromTeamServer( Sanitizer sanitizer )
        {
            if( sanitizer == null )
            {
                return null;
            }

            string api = sanitizer.Api;
            Logger.Debug(() => $"Processing user-specified sanitizer with API '{api}'." );

            if( string.IsNullOrEmpty( api ) )
            {
                Logger.Warn( "User-specified sanitizer has a null or empty API. Sanitizer will not be used." );
                return null;
            }

            DataPointer[] sources = CreateSourcesForApi( api );
            if( sources == null )
            {
                return null;
            }

            string signatureStr = CreateSignatureFromApi( api );
            if( string.IsNullOrEmpty( signatureStr ) )
            {
                return null;
            }
            CommonRuleDetails signature = new CommonRuleDetails( signatureStr );
            if( !IsSignatureValid( signature.SigInfo, api ) )
            {
                return null;
            }

            string[] tags = CreateTags( sanitizer.Rules, ControlType.Sanitizer );

            Logger.Debug(() =>  $"Successfully created sanitizer for API '{api}'.");

            return new ControlRule( "sanitizer",
                signature,
                tags,
                new DataPointer( "target", DataPointerType.Return ),
                sources,
                TagCommand.CONTROL_SANITIZER,
                new StackDenylist( new string[0] ) );
        }

        /// <summary>
        /// Given a user defined method signature, create a DataPointer list of parameters to sanitize or validate.
        /// </summary>
        private static DataPointer[] CreateSourcesForApi( string api )
        {
            // An empty result means parsing failed or no parameter was marked; the reason is
            // already logged.
            int[] indexes = GetParameterIndexesFromApi( api );
            if( indexes.Length == 0 )
            {
                return null;
            }

            var sources = new List<DataPointer>();
            for( int i = 0; i < indexes.Length; i++ )
            {
                sources.Add( new DataPointer( "source", DataPointerType.Parameter, indexes[i] ) );
            }

            return sources.ToArray();
        }

        /// <summary>
        /// Create an array of integer indexes for each parameter to sanitize or validate.
        /// For example:
        ///     api="void foo(String s1, String s2*)":  This will return int[] {1}, meaning to sanitize or validate parameter 1.
        /// </summary>
        private static int[] GetParameterIndexesFromApi( string api )
        {
            // Only the first '(' and first ')' are used, so parentheses inside parameter types
            // would give a wrong parameter list.
            try
            {
                int paramStart = api.IndexOf( "(", StringComparison.Ordinal );
                int paramEnd = api.IndexOf( ")", StringComparison.Ordinal );

                if( paramStart < 0 )
                {
                    Logger.Warn($"Failed to find '(' opening parentheses in API '{api}'. User-specified security control will not be used.");
                    return _emptyIntArray;
                }
                if( paramEnd < 0 )
                {
                    Logger.Warn($"Failed to find ')' closing parentheses in API '{api}'. User-specified security control will not be used.");
                    return _emptyIntArray;
                }
                if( paramStart > paramEnd )
                {
                    Logger.Warn($"Starting parentheses found after closing parentheses in API '{api}'. User-specified security control will not be used.");
                    return _emptyIntArray;
                }

                // Example: "void C.m(String a, String b*)" becomes ["String a", "String b*"],
                // which yields index 1. Split never returns an empty list, so "()" gives one empty
                // entry.
                List<string> paramTypesList = api.Substring( paramStart + 1, paramEnd - paramStart - 1 ).Split( ',' ).Select( p => p.Trim() )
                    .ToList();
                if( paramTypesList.Count == 0 )
                {
                    Logger.Warn($"Failed to find parameters in API '{api}'. User-specified security control will not be used.");
                    return _emptyIntArray;
                }

                var indexes = new List<int>();
                // See if each parameter should be sanitized or validated.
                for( int i = 0; i < paramTypesList.Count; i++ )
                {
                    // Only a trailing '*' after trimming marks a parameter; a '*' placed elsewhere
                    // in the entry is ignored.
                    if( paramTypesList[i].EndsWith( "*" ) )
                    {
                        indexes.Add( i );
                    }
                }

                if( indexes.Count == 0 )
                {
                    Logger.Warn($"Did not identify source parameters in API '{api}'. At least one parameter should be followed by '*' to indicate parameter to be validated/sanitized. User-specified security control will not be used.");
                    return _emptyIntArray;
                }

                return indexes.ToArray();
            }
            catch( Exception e )
            {
                Logging.GlobalLogger.Warn( $"Error parsing source parameters in security control API '{api}'. Error:{e.Message}" );
                return _emptyIntArray;
            }
        }

        /// <summary>
        /// Create a method signature string from the user-defined API string.
        /// NOTE: leaving the '*' intact will result in a null assert on teamserver so we just remove it for now.
        /// </summary>
        private static string CreateSignatureFromApi( string api )
        {
            // Removes every '*' in the string, not only the markers, so the signature keeps the
            // parameter types with their markers stripped.
            string signatureStr = api.Replace( "*", string.Empty );
            if( string.IsNullOrEmpty( signatureStr ) )
            {
                Logger.Warn($"User-specified security control with api: {api} resulted in a null or empty method signature. Security control will not be used.");
            }

            return signatureStr;
        }

        /// <summary>
        /// Check the existence of a return type, method name, class type and parameter types in the passed MethodSignatureInfo
        /// </summary>
        private bool IsSignatureValid( MethodSignatureInfo sig, string api )
        {
            if( sig == null )
            {
                return false;
            }

            if( string.IsNullOrEmpty( sig.ClassType ) )
            {
                Logger.Warn($"Failed to identify class type for API {api}. User-specified security control will not be used.");
                return false;
            }
            if( string.IsNullOrEmpty( sig.ReturnType ) )
            {
                Logger.Warn($"Failed to identify return type for API {api}. User-specified security control will not be used.");
                return false;
            }
            if( string.IsNullOrEmpty( sig.MethodName ) )
            {
                Logger.Warn($"Failed to identify method name for API {api}. User-specified security control will not be used.");
                return false;
            }
            // Assumes the parser always sets ParameterTypes to a non-null array.
            if( sig.ParameterTypes.Length == 0 )
            {
                Logger.Warn($"Failed to identify parameters for API {api}. User-specified security control will not be used.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Create tags from the teamserver-designated rule list.
        /// If the list is null or empty, default to the generic control rule tags.
        /// </summary>
        private string[] CreateTags( List<string> ruleNames, ControlType controlType )
        {
            // With no rules named, the control applies to all rules through a single generic tag.
            if( ruleNames == null || ruleNames.Count == 0 )
            {
                // If no rules are specified, use the "all rule" tags.
                switch( controlType )
                {
                    case ControlType.Sanitizer:
                        return _allRuleSanitizer;
                    case ControlType.Validator:
                        return _allRuleValidator;
                    default:
                        throw new ArgumentOutOfRangeException( nameof( controlType ), "Did not recognize control type." );
                }
            }

            var tags = new List<string>();

            // Example: rules ["sql-injection"] for a sanitizer produce the tag
            // "custom-encoded-sql-injection".
            foreach (string rule in ruleNames)
            {
                switch( controlType )
                {
                    case ControlType.Sanitizer:
                        tags.Add( SanitizerPrefix + rule );
                        break;
                    case ControlType.Validator:
                        tags.Add( ValidatorPrefix + rule );
                        break;
                }
            }
            return tags.ToArray();
        }
    }
}
