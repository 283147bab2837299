/*
 * Holds a forward-only cursor over a command string, which records token start offsets for a
 * tokenizer. It also holds a method-entry handler that runs when a Process start is intercepted
 * and passes the file name and arguments to six protect rules. The handler returns early when the
 * intercepted object is not a Process with a StartInfo, or when all six rules are OFF. On .NET
 * Core a non-empty ArgumentList replaces Arguments. One stack trace is generated and shared by
 * every rule call.
 */
namespace LanlaTra.Protect.Rules.Cmdinjection
{
	/// <summary>
	/// _offset starts at 0 and is clamped to _length by IncrementOffset, so with non-negative
	/// counts AtEnd stays true once reached.
	/// </summary>
	public class CommandTokenizerLexicalState
	{
		private readonly string _command;

		private readonly int _length;

		private int _offset;

		public System.Collections.Generic.List<int> TokenBoundaries
		{
			get;
		}

		public CommandTokenizerLexicalState(string command)
		{
			this._command = command;
			this._length = command.Length;
			this.TokenBoundaries = new System.Collections.Generic.List<int>();
		}

		public bool AtEnd => this._offset >= this._length;

		/// <summary>
		/// No bounds check here: reading when AtEnd is true throws IndexOutOfRangeException, so
		/// callers test AtEnd first.
		/// </summary>
		public char CurrentChar => this._command[this._offset];

		public bool Peek(char c)
		{
			// Returns false at the end instead of throwing, which lets callers peek without
			// checking AtEnd.
			return this._offset < this._command.Length && this._command[this._offset] == c;
		}

		public bool Peek(params char[] chars)
		{
			for (int i = 0; i < chars.Length; i++)
			{
				if (this.Peek(chars[i]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Compares ordinally without consuming anything, and an empty string returns true. For
		/// "a&amp;&amp;b" at offset 1, Peek("&amp;&amp;") is true. At offset 2 it compares '&amp;'
		/// and then 'b', and returns false.
		/// </summary>
		public bool Peek(string str)
		{
			for (int i = 0; i < str.Length; i++)
			{
				int position = this._offset + i;
				if (position >= this._length)
				{
					return false;
				}
				if (this._command[position] != str[i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// None of the overloads consume, so the order of candidates does not change the result. An
		/// empty array returns false.
		/// </summary>
		public bool Peek(params string[] strings)
		{
			for (int i = 0; i < strings.Length; i++)
			{
				if (this.Peek(strings[i]))
				{
					return true;
				}
			}
			return false;
		}

		public void IncrementOffset(int count = 1)
		{
			// Clamps rather than overshooting: with length 5, offset 3 and count 4, 7 is not below
			// 5, so the offset becomes 5.
			if (this._offset + count < this._length)
			{
				this._offset += count;
				return;
			}
			this._offset = this._length;
		}

		public void IncrementOffsetAndAddBoundary(int count = 1)
		{
			// The recorded boundary is the offset before advancing, i.e. where the consumed token
			// starts. An offset at or past the end is not recorded.
			if (this._offset < this._length)
			{
				this.TokenBoundaries.Add(this._offset);
			}
			this.IncrementOffset(count);
		}
	}

	/// <summary>
	/// Receives all rules and helpers through its constructor and keeps them in readonly fields, so
	/// every Enter call uses the same instances.
	/// </summary>
	public class ProcessStartEnter : LanlaTra.Protect.MethodEventHandlers.IMethodEnter
	{
		private readonly CmdInjectionInputTracingProtectRule _cmdInjectionRule;

		private readonly CmdInjectionSemanticChainedCommandsProtectRule _cmdInjectionSemanticChainedCommandsRule;

		private readonly CmdInjectionSemanticDangerousPathsProtectRule _cmdInjectionSemanticDangerousPathsRule;

		private readonly CmdInjectionCommandBackdoorsProtectRule _cmdInjectionCommandBackdoorsRule;

		private readonly LanlaTra.Protect.Rules.Pathtraversal.PathTraversalSemanticFileSecurityBypassProtectRule _pathTraversalFileSecurityBypassRule;

		private readonly LanlaTra.Protect.Rules.Deserialization.UntrustedDeserializationProtectRule _untrustedDeserializationRule;

		private readonly IProcessStartInfoHelper _processStartInfoHelper;

		private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;

		private readonly IStackTraceProvider _stackTraceProvider;

		public ProcessStartEnter(CmdInjectionInputTracingProtectRule cmdInjectionRule, CmdInjectionSemanticChainedCommandsProtectRule cmdInjectionSemanticChainedCommandsRule, CmdInjectionSemanticDangerousPathsProtectRule cmdInjectionSemanticDangerousPathsRule, CmdInjectionCommandBackdoorsProtectRule cmdInjectionCommandBackdoorsRule, LanlaTra.Protect.Rules.Pathtraversal.PathTraversalSemanticFileSecurityBypassProtectRule pathTraversalFileSecurityBypassRule, LanlaTra.Protect.Rules.Deserialization.UntrustedDeserializationProtectRule untrustedDeserializationRule, IProcessStartInfoHelper processStartInfoHelper, DalteNo.Utilities.IRuntimeUtil runtimeUtil, IStackTraceProvider stackTraceProvider)
		{
			this._cmdInjectionRule = cmdInjectionRule;
			this._cmdInjectionSemanticChainedCommandsRule = cmdInjectionSemanticChainedCommandsRule;
			this._cmdInjectionSemanticDangerousPathsRule = cmdInjectionSemanticDangerousPathsRule;
			this._cmdInjectionCommandBackdoorsRule = cmdInjectionCommandBackdoorsRule;
			this._pathTraversalFileSecurityBypassRule = pathTraversalFileSecurityBypassRule;
			this._untrustedDeserializationRule = untrustedDeserializationRule;
			this._processStartInfoHelper = processStartInfoHelper;
			this._runtimeUtil = runtimeUtil;
			this._stackTraceProvider = stackTraceProvider;
		}

		[System.Security.SecuritySafeCritical]
		public void Enter(ref LanlaTra.Sensors.DataFlow.DataFlowContext context)
		{
			// ThisObject is the instance whose method is being entered. Anything other than a
			// Process ends the handler here.
			System.Diagnostics.Process process = context.ThisObject as System.Diagnostics.Process;
			System.Diagnostics.ProcessStartInfo startInfo = process != null ? process.StartInfo : null;
			if (startInfo == null)
			{
				return;
			}
			// Avoids joining arguments and building a stack trace when every rule is OFF. If any
			// rule is not OFF, all six rules are still called below.
			if (this._cmdInjectionRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF
				&& this._cmdInjectionCommandBackdoorsRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF
				&& this._cmdInjectionSemanticChainedCommandsRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF
				&& this._cmdInjectionSemanticDangerousPathsRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF
				&& this._pathTraversalFileSecurityBypassRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF
				&& this._untrustedDeserializationRule.Mode == DalteNo.TeamServerMessages.AppCreate.ProtectionMode.OFF)
			{
				return;
			}
			string arguments = startInfo.Arguments;
			// ArgumentList elements are joined with single spaces, so ["-c", "ls /tmp"] becomes
			// "-c ls /tmp". The element boundaries are lost, and one element "a b" looks the same
			// as "a" and "b".
			if (this._runtimeUtil.NetCore)
			{
				System.Collections.Generic.ICollection<string> argumentList = this._processStartInfoHelper.GetArgumentList(startInfo);
				if (argumentList != null && argumentList.Count > 0)
				{
					arguments = string.Join(" ", argumentList);
				}
			}
			// Generated once and passed to every rule, so all six see the same trace.
			System.Collections.Generic.IReadOnlyList<DalteNo.TeamServerMessages.ApplicationActivity.ProtectionRuleSampleStackTraceElement> stackTrace = this._stackTraceProvider.GenerateProtectStackTrace();
			this._cmdInjectionRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
			this._untrustedDeserializationRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
			this._cmdInjectionSemanticChainedCommandsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
			this._cmdInjectionSemanticDangerousPathsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
			this._cmdInjectionCommandBackdoorsRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
			this._pathTraversalFileSecurityBypassRule.OnCommandExecuted(startInfo.FileName, arguments, stackTrace);
		}
	}
}
