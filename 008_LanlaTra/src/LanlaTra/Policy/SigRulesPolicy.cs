/*
 * Holds a policy's signature rules and defines the exception raised for policy file problems.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Policy
{
    public class SigRulesPolicy
    {
        public List<Rule> SigRules { get; }

        public SigRulesPolicy()
        {
            SigRules = new List<Rule>();
        }

        /// <summary>
        /// The list is stored by reference, so later changes to it show through SigRules, and null
        /// leaves SigRules null.
        /// </summary>
        public SigRulesPolicy(List<Rule> rules)
        {
            SigRules = rules;
        }
    }

    [Serializable]
    public class PolicyFileException : Exception {
        public PolicyFileException() {}
        public PolicyFileException(string message) : base(message) {}
        public PolicyFileException(string message, Exception e) : base(message, e) {}
        /// <summary>
        /// Used when a PolicyFileException is deserialized.
        /// </summary>
        protected PolicyFileException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext sc) : base(info, sc) {}
    }
}
