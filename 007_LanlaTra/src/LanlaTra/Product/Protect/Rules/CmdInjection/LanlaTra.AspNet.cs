/*
 * Provides two helpers for command-injection checks: a cursor over a command string that records
 * the offsets where tokens split, and a reflection lookup that reads the ArgumentList of a
 * ProcessStartInfo. A caller tests upcoming text with Peek and moves forward with the Increment
 * methods, while boundaries build up in TokenBoundaries. The helper keeps the resolved property in
 * a field and reuses it on later calls.
 */
namespace LanlaTra.Product.Protect.Rules.CmdInjection {
    using DalteNo.Logs;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Reflection;
    
    
    public class CommandTokenizerLexicalState {
        
        private readonly string _command;
        
        private readonly int _length;
        
        private int _offset;
        
        public CommandTokenizerLexicalState(string command) {
            this._command = command;
            this._length = command.Length;
            this.TokenBoundaries = new System.Collections.Generic.List<int>();
        }
        
        public System.Collections.Generic.List<int> TokenBoundaries {
            get;
        }
        
        public bool AtEnd => (this._offset >= this._length);
        
        /// <summary>
        /// This throws once AtEnd is true, because the offset then equals the length, so check
        /// AtEnd first.
        /// </summary>
        public char CurrentChar => this._command[this._offset];
        
        public bool Peek(char c) => ((this._offset < this._command.Length) 
                    && (this._command[this._offset] == c));
        
        public bool Peek(params char[] chars) {
            for (int index = 0; (index < chars.Length); index = (index + 1)) {
                if (this.Peek(chars[index])) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Matches the whole string at the current offset without consuming it, and an empty string
        /// matches. For example, in "a&amp;&amp;b" at offset 1, "&amp;&amp;" matches, but at offset
        /// 3 it fails on 'b'.
        /// </summary>
        public bool Peek(string str) {
            for (int index = 0; (index < str.Length); index = (index + 1)) {
                int position = (this._offset + index);
                if ((position >= this._length)) {
                    return false;
                }
                if ((this._command[position] != str[index])) {
                    return false;
                }
            }
            return true;
        }
        
        public bool Peek(params string[] strings) {
            for (int index = 0; (index < strings.Length); index = (index + 1)) {
                if (this.Peek(strings[index])) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Clamps at the end of the command, so with length 5, offset 4 and count 3 the offset
        /// becomes 5, not 7.
        /// </summary>
        public void IncrementOffset(int count = 1) {
            if (((this._offset + count) 
                        < this._length)) {
                this._offset = (this._offset + count);
            }
            else {
                this._offset = this._length;
            }
        }
        
        /// <summary>
        /// The boundary is the offset before advancing, and it is recorded only while input
        /// remains.
        /// </summary>
        public void IncrementOffsetAndAddBoundary(int count = 1) {
            if ((this._offset < this._length)) {
                this.TokenBoundaries.Add(this._offset);
            }
            this.IncrementOffset(count);
        }
    }
    
    public class ProcessStartInfoHelper : IProcessStartInfoHelper {
        
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProcessStartInfoHelper");
        
        private PropertyInfo _argumentListGetter;
        
        public ICollection<string> GetArgumentList(ProcessStartInfo processStartInfo) {
            // A null result from GetProperty means the property is missing, so the lookup runs
            // again on each call until it succeeds.
            if ((null == this._argumentListGetter)) {
                try {
                    this._argumentListGetter = typeof(ProcessStartInfo).GetProperty("ArgumentList", (BindingFlags.Instance | BindingFlags.Public));
                }
                catch (Exception exception) {
                    Logger.Error(exception, "Failed to get ArgumentList property for ProcessStartInfo");
                }
            }
            if ((null == this._argumentListGetter)) {
                return null;
            }
            object obj = this._argumentListGetter.GetValue(processStartInfo);
            // This returns null when the value is not a Collection<string>.
            return obj as Collection<string>;
        }
    }
}
