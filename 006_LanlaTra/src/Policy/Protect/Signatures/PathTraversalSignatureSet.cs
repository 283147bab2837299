/*
 * Builds the protect rules for file path handling, choosing method signatures from the runtime
 * flags of an injected IRuntimeUtil. GetSignatures is an iterator, so the flags are read only when
 * enumeration begins, and each enumeration builds new rule objects. Framework-only rules come
 * first, then Core-only rules, then a group yielded in every case. The two flag checks are
 * independent: a runtime reporting both flags gets both blocks, and one reporting neither gets
 * only the final group. Most hook rules run before the call; the path resolution rules run after
 * it.
 */
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class PathTraversalSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// The util is kept instead of copying its flags, so the flags are read each time
        /// GetSignatures is enumerated.
        /// </summary>
        private readonly IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// There is no null check here. Because GetSignatures is deferred, a null util only fails
        /// once the caller starts enumerating.
        /// </summary>
        public PathTraversalSignatureSet(IRuntimeUtil runtimeUtil)
        {
            this._runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Nothing runs until the caller enumerates. A caller that stops early never reaches the
        /// later flag checks or rules.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Checked on its own; the NetCore check below runs whether or not this one is true.
            if (this._runtimeUtil.NetFramework)
            {
                // The signature lists all thirteen parameter types of FileStream.Init in order,
                // including the Win32Native security attributes type.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.FileStream.Init(System.String,System.IO.FileMode,System.IO.FileAccess,System.Int32,System.Boolean,System.IO.FileShare,System.Int32,System.IO.FileOptions,Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES,System.String,System.Boolean,System.Boolean,System.Boolean)");

                // The Core block yields this same FileInfo constructor rule again, so a runtime
                // reporting both flags receives it twice.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.FileInfo..ctor(System.String)");

                // hookAfter makes this rule run once MapPath has returned. No target is passed, so
                // Source stays null.
                yield return new ProtectHookMethodRule(
                    name: "path-resolution",
                    sig: "System.String System.Web.UI.Page.MapPath(System.String)",
                    hookAfter: true);

                // The three-argument HttpRequest.MapPath overload is hooked the same way and under
                // the same name as Page.MapPath.
                yield return new ProtectHookMethodRule(
                    name: "path-resolution",
                    sig: "System.String System.Web.HttpRequest.MapPath(System.String,System.String,System.Boolean)",
                    hookAfter: true);

                // This is the only rule in these blocks that is not a ProtectHookMethodRule. It
                // passes inherit, enterOnly and isScoped as false and has no hook timing or
                // Source, and it is yielded only for .NET Framework.
                yield return new ProtectSkipAnalysisViaScopeRule(
                    name: "SkipIsolatedStorageCtorProtect",
                    sig: "void System.IO.IsolatedStorage.IsolatedStorageFileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.IsolatedStorage.IsolatedStorageFile)");
            }

            // The Core block hooks public File, FileInfo, FileStream and StreamReader members
            // instead of the FileStream.Init used above.
            if (this._runtimeUtil.NetCore)
            {
                // The async entries name the overloads that take an Encoding and a
                // CancellationToken, each written with its full parameter list.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.AppendAllText(System.String,System.String)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Threading.Tasks.Task System.IO.File.AppendAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.AppendAllText(System.String,System.String,System.Text.Encoding)");

                // The generic brackets are written as plain characters; the target text must match
                // these characters exactly, so an escaped bracket here is a different signature.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String,System.Text.Encoding)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.String[] System.IO.File.ReadAllLines(System.String)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.String[] System.IO.File.ReadAllLines(System.String,System.Text.Encoding)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Threading.Tasks.Task<System.String[]> System.IO.File.ReadAllLinesAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.String System.IO.File.ReadAllText(System.String)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.String System.IO.File.ReadAllText(System.String,System.Text.Encoding)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Threading.Tasks.Task<System.String> System.IO.File.ReadAllTextAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Threading.Tasks.Task System.IO.File.WriteAllLinesAsync(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding,System.Threading.CancellationToken)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.WriteAllText(System.String,System.String)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.File.WriteAllText(System.String,System.String,System.Text.Encoding)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.Threading.Tasks.Task System.IO.File.WriteAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)");

                // This rule is also yielded by the Framework block; see there for the case where
                // both flags are set.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.FileInfo..ctor(System.String)");

                // CopyTo and MoveTo receive the destination path. The FileInfo's own path came
                // through its constructor, which is hooked above.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "System.IO.FileInfo System.IO.FileInfo.CopyTo(System.String,System.Boolean)");

                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.FileInfo.MoveTo(System.String)");

                // Replace takes two path strings and uses the name path-traversal-12, like the
                // static File.Copy, Move and Replace rules below.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal-12",
                    sig: "System.IO.FileInfo System.IO.FileInfo.Replace(System.String,System.String,System.Boolean)");

                // .NET Core 3.0 added a constructor for FileStream which accepts a "preallocationSize" parameter.
                // This will either cause a signature mismatch (3.0+) or fail to load (pre-3.0).
                // See: https://github.com/dotnet/coreclr/commit/49d53b79fbe52045dddae9855f2c1cc6bdc2e6c5
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.FileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.FileOptions)");

                // StreamReader is hooked through its four-argument path constructor, which takes
                // the path, an encoding, a byte-order-mark detection flag and a buffer size.
                yield return new ProtectHookMethodRule(
                    name: "path-traversal",
                    sig: "void System.IO.StreamReader..ctor(System.String,System.Text.Encoding,System.Boolean,System.Int32)");
            }

            // Both .NET Framework and .NET Core

            yield return new ProtectHookMethodRule(
                name: "path-traversal",
                sig: "void System.IO.File.SetAccessControl(System.String,System.Security.AccessControl.FileSecurity)");

            // This rule, the SetAccessControl rule just above and all that follow are yielded even
            // when neither runtime flag is set. Copy, Move and Replace take two or three path
            // strings and share the name path-traversal-12.
            yield return new ProtectHookMethodRule(
                name: "path-traversal-12",
                sig: "void System.IO.File.Copy(System.String,System.String)");

            yield return new ProtectHookMethodRule(
                name: "path-traversal-12",
                sig: "void System.IO.File.Copy(System.String,System.String,System.Boolean)");

            yield return new ProtectHookMethodRule(
                name: "path-traversal-12",
                sig: "void System.IO.File.Move(System.String,System.String)");

            yield return new ProtectHookMethodRule(
                name: "path-traversal-12",
                sig: "void System.IO.File.Replace(System.String,System.String,System.String)");

            yield return new ProtectHookMethodRule(
                name: "path-traversal-12",
                sig: "void System.IO.File.Replace(System.String,System.String,System.String,System.Boolean)");

            // The two resolution rules in the shared group hook after the call and give no Source,
            // like the Framework MapPath rules.
            yield return new ProtectHookMethodRule(
                name: "path-resolution",
                sig: "System.String System.IO.Path.GetFullPath(System.String)",
                hookAfter: true);

            // get_FullName is the property getter, so reads of FileInfo.FullName match this
            // signature.
            yield return new ProtectHookMethodRule(
                name: "file-info-path-resolution",
                sig: "System.String System.IO.FileInfo.get_FullName()",
                hookAfter: true);
        }
    }
}
