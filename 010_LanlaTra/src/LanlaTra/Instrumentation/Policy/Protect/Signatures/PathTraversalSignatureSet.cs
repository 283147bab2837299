/*
 * Builds the file-path hook rules as a lazy sequence whose contents depend on two runtime flags
 * read from the injected IRuntimeUtil. The order is: entries only for NetFramework, then entries
 * yielded on every runtime, then the NetCore block, then more unconditional entries. The two flags
 * are tested separately, so both blocks run when both are true and neither runs when both are
 * false. Each rule pairs a category string with a method signature in a fixed text form. That form
 * is the return type, the full declaring type, the method name and the comma-separated parameter
 * types without spaces, with constructors as ..ctor and property getters as get_ names.
 */
using System.Collections.Generic;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
	/// <summary>
	/// The only instance state is the runtime helper. Each call to GetSignatures builds new rule
	/// objects, so two enumerations never share rule instances.
	/// </summary>
	public class PathTraversalSignatureSet : IProtectSignatureSet
	{
		private readonly IRuntimeUtil _runtimeUtil;

		/// <summary>
		/// The argument is stored without a null check. Because GetSignatures is an iterator, a
		/// null helper only throws when the returned sequence is first enumerated, not here and not
		/// at the call to GetSignatures.
		/// </summary>
		public PathTraversalSignatureSet(IRuntimeUtil runtimeUtil)
		{
			_runtimeUtil = runtimeUtil;
		}

		public IEnumerable<ProtectRule> GetSignatures()
		{
			// Iterator bodies run on enumeration, so the flags are read when enumeration reaches
			// this test, not when GetSignatures is called. An enumerated sequence reflects the
			// helper's values at that moment.
			if (_runtimeUtil.NetFramework)
			{
				// This signature lists thirteen parameter types, including
				// Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES. A single wrong type name
				// anywhere in the text is enough for it not to correspond to the intended method.
				yield return new ProtectHookMethodRule(
					"path-traversal",
					"void System.IO.FileStream.Init(System.String,System.IO.FileMode,System.IO.FileAccess,System.Int32,System.Boolean,System.IO.FileShare,System.Int32,System.IO.FileOptions,Microsoft.Win32.Win32Native.SECURITY_ATTRIBUTES,System.String,System.Boolean,System.Boolean,System.Boolean)");

				// On .NET Core the same signature is yielded in the block below.
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.FileInfo..ctor(System.String)");
			}

			// The MapPath hooks are yielded whatever the runtime flags say. Like every
			// path-resolution entry in this method, they return System.String and pass
			// ProtectWithReturnCodeTransform, which the path-traversal entries do not.
			yield return new ProtectHookMethodRule("path-resolution", "System.String System.Web.UI.Page.MapPath(System.String)", protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);
			yield return new ProtectHookMethodRule("path-resolution", "System.String System.Web.HttpRequest.MapPath(System.String,System.String,System.Boolean)", protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);

			// This is a different rule type from the hooks. It is keyed by the name
			// SkipIsolatedStorageCtorProtect, targets the IsolatedStorageFileStream constructor,
			// and is yielded on every runtime.
			yield return new ProtectSkipAnalysisViaScopeRule("SkipIsolatedStorageCtorProtect", "void System.IO.IsolatedStorage.IsolatedStorageFileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.IsolatedStorage.IsolatedStorageFile)");

			// Each overload is listed on its own. An overload not written out here, such as
			// AppendAllTextAsync without an Encoding argument, has no rule from this block.
			if (_runtimeUtil.NetCore)
			{
				// Signatures are matched as text, so generic brackets are written as plain characters.
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.AppendAllText(System.String,System.String)");

				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.AppendAllText(System.String,System.String,System.Text.Encoding)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Threading.Tasks.Task System.IO.File.AppendAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Collections.Generic.IEnumerable<System.String> System.IO.File.ReadLines(System.String,System.Text.Encoding)");
				yield return new ProtectHookMethodRule("path-traversal", "System.String[] System.IO.File.ReadAllLines(System.String)");
				yield return new ProtectHookMethodRule("path-traversal", "System.String[] System.IO.File.ReadAllLines(System.String,System.Text.Encoding)");
				// The return type, including Task<System.String[]>, is part of the matched text,
				// so the sync and async forms of the same method each need their own entry.
				yield return new ProtectHookMethodRule("path-traversal", "System.Threading.Tasks.Task<System.String[]> System.IO.File.ReadAllLinesAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)");
				yield return new ProtectHookMethodRule("path-traversal", "System.String System.IO.File.ReadAllText(System.String)");
				yield return new ProtectHookMethodRule("path-traversal", "System.String System.IO.File.ReadAllText(System.String,System.Text.Encoding)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Threading.Tasks.Task<System.String> System.IO.File.ReadAllTextAsync(System.String,System.Text.Encoding,System.Threading.CancellationToken)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.WriteAllLines(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Threading.Tasks.Task System.IO.File.WriteAllLinesAsync(System.String,System.Collections.Generic.IEnumerable<System.String>,System.Text.Encoding,System.Threading.CancellationToken)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.WriteAllText(System.String,System.String)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.WriteAllText(System.String,System.String,System.Text.Encoding)");
				yield return new ProtectHookMethodRule("path-traversal", "System.Threading.Tasks.Task System.IO.File.WriteAllTextAsync(System.String,System.String,System.Text.Encoding,System.Threading.CancellationToken)");
				yield return new ProtectHookMethodRule("path-traversal", "Microsoft.Win32.SafeHandles.SafeFileHandle System.IO.File.OpenHandle(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.Int64)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.Delete(System.String)");
				// The rules tagged path-traversal-12, here and below, are the copy, move and
				// replace methods that take more than one System.String argument. FileInfo.CopyTo
				// and MoveTo take one String and stay under path-traversal.
				yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Move(System.String,System.String,System.Boolean)");
				yield return new ProtectHookMethodRule("path-traversal", "System.IO.FileStream System.IO.File.Open(System.String,System.IO.FileStreamOptions)");
				// This entry repeats the FileInfo constructor yielded in the NetFramework block,
				// so when both flags are true the sequence contains that signature twice.
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.FileInfo..ctor(System.String)");
				yield return new ProtectHookMethodRule("path-traversal", "System.IO.FileInfo System.IO.FileInfo.CopyTo(System.String,System.Boolean)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.FileInfo.MoveTo(System.String)");
				yield return new ProtectHookMethodRule("path-traversal-12", "System.IO.FileInfo System.IO.FileInfo.Replace(System.String,System.String,System.Boolean)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.FileStream..ctor(System.String,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.Int32,System.IO.FileOptions)");
				yield return new ProtectHookMethodRule("path-traversal", "void System.IO.StreamReader..ctor(System.String,System.Text.Encoding,System.Boolean,System.Int32)");
			}

			// From here to the end, each rule is yielded regardless of the runtime flags.
			yield return new ProtectHookMethodRule("path-traversal", "void System.IO.File.SetAccessControl(System.String,System.Security.AccessControl.FileSecurity)");

			yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Copy(System.String,System.String)");
			yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Copy(System.String,System.String,System.Boolean)");
			yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Move(System.String,System.String)");
			yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Replace(System.String,System.String,System.String)");
			yield return new ProtectHookMethodRule("path-traversal-12", "void System.IO.File.Replace(System.String,System.String,System.String,System.Boolean)");

			yield return new ProtectHookMethodRule("path-resolution", "System.String System.IO.Path.GetFullPath(System.String)", protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);

			// The FullName getter is the only signature in this method with an empty parameter
			// list. It uses its own category name instead of path-resolution, while sharing the
			// same return-code transform.
			yield return new ProtectHookMethodRule("file-info-path-resolution", "System.String System.IO.FileInfo.get_FullName()", protectTransform: ProtectTransform.ProtectWithReturnCodeTransform);
		}
	}
}
