/*
 * Declares a configurable rule with two hooks: one while a type is being deserialized, named by
 * type and deserializer, and one when a command runs, with its file name, arguments and stack
 * trace.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    public interface IUntrustedDeserializationProtectRule : IConfigurableProtectRule
    {
        void OnDeserializing(string typeName, string deserializerName);
        void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack);
    }
}
