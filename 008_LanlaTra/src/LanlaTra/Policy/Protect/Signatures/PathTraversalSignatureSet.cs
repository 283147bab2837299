/*
 * Yields file and path hook rules chosen by runtime. The IRuntimeUtil flags are read when the
 * sequence is enumerated, not when the set is constructed. The .NET Framework block and the .NET
 * Core block are each included only if their flag is true, and both run if both flags are true.
 * After the two blocks, every enumeration yields the same SetAccessControl, Copy, Move and Replace
 * rules and two monitor-only path resolution rules. These rules pass no data pointer or
 * propagation flag, and the third argument is the monitor-only flag, passed by position in most
 * entries.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class PathTraversalSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// Because this is an iterator, nothing below, including the flag reads, runs until a
        /// caller enumerates the result, and it stops as soon as the caller stops enumerating.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // NetFramework and NetCore are tested independently, not as if/else; with both false
            // only the rules after the two blocks are yielded.
            if (_runtimeUtil.NetFramework)
            {
                // The string lists all thirteen parameter types in order, including
                // Win32Native.SECURITY_ATTRIBUTES, so it names a single overload of Init.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.FileStream.Init(System.String,System.IO.FileMode,System.IO.FileAccess,System.Int32,System.Boolean,System.IO.FileShare,System.Int32,System.IO.FileOptions,Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES,System.String,System.Boolean,System.Boolean,System.Boolean)",
                    false);

                // The .NET Core block yields this same FileInfo constructor signature again, so
                // with both flags true it is yielded twice.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.FileInfo..ctor(System.String)",
                    false);

                // Passing true makes the MapPath path-resolution rules monitor-only, while the
                // path-traversal rules in this block pass false.
                yield return new ProtectHookMethodRule(
                    "path-resolution",
                    "System.String System.Web.UI.Page.MapPath(System.String)",
                    true);

                yield return new ProtectHookMethodRule(
                    "path-resolution",
                    "System.String System.Web.HttpRequest.MapPath(System.String,System.String,System.Boolean)",
                    true);

                // A different rule type that takes only a name and a signature, with no
                // monitor-only flag, for the six-parameter IsolatedStorageFileStream constructor.
                yield return new ProtectSkipAnalysisViaScopeRule("SkipIsolatedStorageCtorProtect", "void System.IO.IsolatedStorage.IsolatedStorageFileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.IsolatedStorage.IsolatedStorageFile)");
            }

            // Lists File, FileInfo, FileStream and StreamReader entry points overload by overload,
            // since each overload needs its own exact signature string.
            if (_runtimeUtil.NetCore)
            {
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.AppendAllText(System.String,System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.AppendAllText(System.String,System.String,System.Text.Encoding)",
                    false);

                // Of the async overloads, only the one taking Encoding and CancellationToken is
                // listed here, and the same holds for every other Async entry in this block.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Threading.Tasks.Task System.IO.File.AppendAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    false);

                // The generic angle brackets are written as plain characters, like the ASP.NET
                // Core source set, so the signature matches as text.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String,System.Text.Encoding)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.String[] System.IO.File.ReadAllLines(System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.String[] System.IO.File.ReadAllLines(System.String,System.Text.Encoding)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Threading.Tasks.Task<System.String[]> System.IO.File.ReadAllLinesAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.String System.IO.File.ReadAllText(System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.String System.IO.File.ReadAllText(System.String,System.Text.Encoding)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Threading.Tasks.Task<System.String> System.IO.File.ReadAllTextAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Threading.Tasks.Task System.IO.File.WriteAllLinesAsync(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding,System.Threading.CancellationToken)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.WriteAllText(System.String,System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.File.WriteAllText(System.String,System.String,System.Text.Encoding)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.Threading.Tasks.Task System.IO.File.WriteAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)",
                    false);

                // OpenHandle's string must carry all six parameter types, ending with the Int64,
                // to name this overload.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "Microsoft.Win32.SafeHandles.SafeFileHandle System.IO.File.OpenHandle(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.Int64)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal", 
                    "void System.IO.File.Delete(System.String)",
                    false);

                // path-traversal-12 is used here, at FileInfo.Replace and for the shared Copy,
                // Move and Replace rules; File.Delete above uses path-traversal.
                yield return new ProtectHookMethodRule(
                    "path-traversal-12",
                    "void System.IO.File.Move(System.String,System.String,System.Boolean)",
                    false);

                // The overload that takes a FileStreamOptions object in place of separate mode,
                // access and share arguments.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.IO.FileStream System.IO.File.Open(System.String,System.IO.FileStreamOptions)",
                    false);

                // Repeats the FileInfo constructor rule from the .NET Framework block, so a run
                // with only NetCore true still yields it.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.FileInfo..ctor(System.String)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "System.IO.FileInfo System.IO.FileInfo.CopyTo(System.String,System.Boolean)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.FileInfo.MoveTo(System.String)",
                    false);

                // FileInfo.Replace is an instance method, so the signature lists only its two path
                // strings and the Boolean.
                yield return new ProtectHookMethodRule(
                    "path-traversal-12",
                    "System.IO.FileInfo System.IO.FileInfo.Replace(System.String,System.String,System.Boolean)",
                    false);

                // Only this six-parameter FileStream constructor and the four-parameter
                // StreamReader constructor below are named; no string in this file names any other
                // overload of those constructors.
                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.FileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.FileOptions)",
                    false);

                yield return new ProtectHookMethodRule(
                    "path-traversal",
                    "void System.IO.StreamReader..ctor(System.String,System.Text.Encoding,System.Boolean,System.Int32)",
                    false);
            }

            // Yielded whatever the runtime flags are, so this rule and those below are present
            // even when both flags are false.
            yield return new ProtectHookMethodRule(
                "path-traversal",
                "void System.IO.File.SetAccessControl(System.String,System.Security.AccessControl.FileSecurity)",
                false);
            
            // this signature does have significance for some families, so throw it out there
            yield return new ProtectHookMethodRule(
                        "path-traversal-12",
                        "void System.IO.File.Copy(System.String,System.String)",
                        false);
            
            // Each Copy, Move and Replace overload gets its own entry because the signature spells
            // out the parameter types; the three-argument Move appears only in the .NET Core
            // block.
            yield return new ProtectHookMethodRule(
                        "path-traversal-12",
                        "void System.IO.File.Copy(System.String,System.String,System.Boolean)",
                        false);
            
            yield return new ProtectHookMethodRule(
                        "path-traversal-12",
                        "void System.IO.File.Move(System.String,System.String)",
                        false);
            
            yield return new ProtectHookMethodRule(
                        "path-traversal-12",
                        "void System.IO.File.Replace(System.String,System.String,System.String)",
                        false);
            
            yield return new ProtectHookMethodRule(
                        "path-traversal-12",
                        "void System.IO.File.Replace(System.String,System.String,System.String,System.Boolean)",
                        false);
            
            // Here the flag is passed by name; GetFullPath and FullName below are the only
            // monitor-only rules outside the two runtime blocks.
            yield return new ProtectHookMethodRule(
                "path-resolution",
                "System.String System.IO.Path.GetFullPath(System.String)",
                monitorOnly: true);

            // The FullName getter appears under its accessor name get_FullName, with its own rule
            // name apart from path-resolution.
            yield return new ProtectHookMethodRule(
                "file-info-path-resolution",
                "System.String System.IO.FileInfo.get_FullName()",
                monitorOnly: true);
        }

        /// <summary>
        /// Read on every enumeration of GetSignatures; being readonly, it is set once in the
        /// constructor and never reassigned.
        /// </summary>
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// Stores the given runtime util without checking it, so a null value only surfaces as a
        /// NullReferenceException when GetSignatures is first enumerated and reads a flag.
        /// </summary>
        public PathTraversalSignatureSet(DalteNo.Utilities.IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }
    }

}
