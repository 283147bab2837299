/*
 * Builds the list of file-system hook rules for path traversal, choosing signatures by the runtime
 * that the injected ILanlaTraRuntime reports. Three independent flag checks add a FileStream.Init
 * overload for CLR 2, a longer FileStream.Init overload for CLR 4, and a large set of File,
 * FileInfo, FileStream and StreamReader members for CoreCLR. Six File members are then yielded
 * whatever the flags say. GetSignatures is an iterator, so the flags are read when enumeration
 * starts, not in the constructor, and again on every new enumeration. Every rule here has
 * hasAnySlot true, hasPreFilter false, no source and isNative false; only the id and the signature
 * text vary.
 */
namespace DalteNo.Policy.Rasp.Signatures
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Policy.Protect;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// A set of signatures related to RASP Path Traversal sensor.
    /// </summary>
    public class PathTraversalSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Only the IsClr2, IsClr4 and IsCoreClr flags are read from this object, and only inside
        /// GetSignatures.
        /// </summary>
        private readonly ILanlaTraRuntime _sensorsRuntime;

        /// <summary>
        /// Initializes a new instance of the <see cref="PathTraversalSignatureSet" /> class.
        /// </summary>
        /// <param name="sensorsRuntime">The sensors runtime.</param>
        public PathTraversalSignatureSet(ILanlaTraRuntime sensorsRuntime)
        {
            // Stored without a null check; a null runtime would only surface as a
            // NullReferenceException once enumeration reaches the IsClr2 test, not when the set is
            // constructed.
            _sensorsRuntime = sensorsRuntime;
        }

        /// <summary>
        /// It returns all the signatures of this instance of the Signatures Set.
        /// </summary>
        /// <returns>The collection of signatures.</returns>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // The three runtime checks are separate ifs, not else-if. A runtime reporting more
            // than one flag gets every matching block, and one reporting none still gets the six
            // trailing rules.
            if (_sensorsRuntime.IsClr2)
            {
                // The 11-parameter FileStream.Init form. Signatures are matched on their full
                // text, so this entry and the CLR 4 one cannot be merged into one.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.FileStream.Init(System.String,System.IO.FileMode,System.IO.FileAccess,System.Int32,System.Boolean,System.IO.FileShare,System.Int32,System.IO.FileOptions,Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES,System.String,System.Boolean)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false);
            }

            if (_sensorsRuntime.IsClr4)
            {
                // Same method as the CLR 2 rule but with two extra trailing System.Boolean
                // parameters, 13 in all. That one-parameter-pair difference in the text means
                // neither entry would match the other runtime's method.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.FileStream.Init(System.String,System.IO.FileMode,System.IO.FileAccess,System.Int32,System.Boolean,System.IO.FileShare,System.Int32,System.IO.FileOptions,Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES,System.String,System.Boolean,System.Boolean,System.Boolean)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false);
            }

            // This block yields 23 rules. With only IsCoreClr true, an enumeration returns 23 + 6
            // = 29 rules, against 1 + 6 = 7 when only IsClr2 or only IsClr4 is true.
            if (_sensorsRuntime.IsCoreClr)
            {
                // Each overload needs its own entry, because every overload has a distinct
                // signature text; synchronous and asynchronous helpers are listed separately in
                // the same way.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.AppendAllText(System.String,System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // The async AppendAllTextAsync entry is given only in its four-argument form, with
                // Encoding and CancellationToken in the signature text.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Threading.Tasks.Task System.IO.File.AppendAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // The Encoding overload of AppendAllText, kept separate from the two-argument form
                // above.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.AppendAllText(System.String,System.String,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // The generic angle brackets are written as plain < and > here, as the signatures
                // are compared as text.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // Second ReadLines overload; its return type text is part of the signature, so it
                // repeats the plain angle-bracket form of the previous entry.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // The array return type is written with its "[]" suffix exactly as it must appear
                // in the signature text.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.String[] System.IO.File.ReadAllLines(System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.String[] System.IO.File.ReadAllLines(System.String,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // Generic Task return types such as Task<System.String[]> use the same plain
                // angle-bracket form as IEnumerable above.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Threading.Tasks.Task<System.String[]> System.IO.File.ReadAllLinesAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // ReadAllText follows the same pattern as ReadAllLines: a one-argument form, an
                // Encoding form and an async form with Encoding and CancellationToken.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.String System.IO.File.ReadAllText(System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.String System.IO.File.ReadAllText(System.String,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Threading.Tasks.Task<System.String> System.IO.File.ReadAllTextAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // WriteAllLines takes its content as IEnumerable<System.String>, and that
                // parameter type must appear fully namespace-qualified for the text to match.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Threading.Tasks.Task System.IO.File.WriteAllLinesAsync(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding,System.Threading.CancellationToken)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // WriteAllText repeats the WriteAllLines pattern, with a System.String content
                // argument in place of the enumerable.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.WriteAllText(System.String,System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.File.WriteAllText(System.String,System.String,System.Text.Encoding)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.Threading.Tasks.Task System.IO.File.WriteAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // Constructors are written as the declaring type followed by "..ctor", with void
                // as the return type.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.FileInfo..ctor(System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                // CopyTo takes a single destination string and stays under the "path-traversal"
                // id, as does MoveTo below.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "System.IO.FileInfo System.IO.FileInfo.CopyTo(System.String,System.Boolean)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.FileInfo.MoveTo(System.String)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );

                // The "path-traversal-12" id is used here and for the trailing Copy, Move and
                // Replace rules, while the FileInfo CopyTo and MoveTo entries above keep
                // "path-traversal".
                yield return new RaspRule(
                    ruleId: "path-traversal-12",
                    signature: "System.IO.FileInfo System.IO.FileInfo.Replace(System.String,System.String,System.Boolean)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );

                // FileStream and StreamReader constructors are each listed with one overload and
                // its full parameter list.
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.FileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.FileOptions)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
                yield return new RaspRule(
                    ruleId: "path-traversal",
                    signature: "void System.IO.StreamReader..ctor(System.String,System.Text.Encoding,System.Boolean,System.Int32)",
                    hasAnySlot: true,
                    hasPreFilter: false,
                    source: null,
                    isNative: false
                );
            }

            // These six rules sit outside every runtime check, so they are yielded last on every
            // runtime, including when no flag is set.
            yield return new RaspRule(
                ruleId: "path-traversal",
                signature: "void System.IO.File.SetAccessControl(System.String,System.Security.AccessControl.FileSecurity)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
            // Every Copy, Move and Replace overload below uses "path-traversal-12";
            // SetAccessControl above is the only trailing rule under "path-traversal".
            yield return new RaspRule(
                ruleId: "path-traversal-12",
                signature: "void System.IO.File.Copy(System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
            // The overwrite-flag overload of Copy needs its own entry, because its signature text
            // has a third System.Boolean parameter.
            yield return new RaspRule(
                ruleId: "path-traversal-12",
                signature: "void System.IO.File.Copy(System.String,System.String,System.Boolean)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
            yield return new RaspRule(
                ruleId: "path-traversal-12",
                signature: "void System.IO.File.Move(System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
            // Replace appears twice, with and without the trailing System.Boolean, because each
            // overload has its own signature text.
            yield return new RaspRule(
                ruleId: "path-traversal-12",
                signature: "void System.IO.File.Replace(System.String,System.String,System.String)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
            yield return new RaspRule(
                ruleId: "path-traversal-12",
                signature: "void System.IO.File.Replace(System.String,System.String,System.String,System.Boolean)",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false
            );
        }
    }
}
