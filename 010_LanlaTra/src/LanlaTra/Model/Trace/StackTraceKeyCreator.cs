using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Create a long key representing the hash of the stack frame at the current location.
    /// NOTE: This class make use of System.Diagnostics.StackTrace internals and is therefore not valid for other runtimes. The expected approach to
    /// retrieving a stack trace is to use System.Diagnostics.StackTrace's constructor (e.g. System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.Stacktrace(1);).
    /// </summary>
    public class StackTraceKeyCreator : IStackTraceKeyCreator
    {
        /// <summary>
        /// Delegate setup for getting the "fast" version of a stack trace using Reflection.
        /// </summary>
        /// <returns>Object used to create a "fast" version of a stack trace.</returns>
        private delegate object DGetStackFrameHelper();

        private static readonly ILogger Logger = NLogManager.CreateLogger("StackTraceKeyCreator");
        private readonly IRuntimeUtil _runtimeUtil;
        private DGetStackFrameHelper _getStackFrameHelper;
        private FieldInfo _rgMethodHandle;
        private FieldInfo _rgiILOffset;

        [MemberNotNullWhen(true, nameof(_getStackFrameHelper))]
        [MemberNotNullWhen(true, nameof(_rgMethodHandle))]
        [MemberNotNullWhen(true, nameof(_rgiILOffset))]
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="runtimeUtil">Utility used to determine runtime type and version.</param>
        public StackTraceKeyCreator(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Initialize resources to allow the creation of a stack trace.
        /// </summary>
        /// <returns>Whether this instance was initialized successfully.</returns>
        public bool Init()
        {
            // StackFrameHelper is an internal type of the core library, so it is looked up by
            // name; if it is absent, initialization stops and hashing stays disabled, returning 0.
            var stackFrameHelperType = typeof(object).Assembly.GetType("System.Diagnostics.StackFrameHelper");
            if (stackFrameHelperType == null)
            {
                return false;
            }

            var stackTraceType = Type.GetType("System.Diagnostics.StackTrace, mscorlib");
            if (stackTraceType == null)
            {
                return false;
            }

            // The parameter count of this private method selects which constructor shape and which
            // IL sequence are used below; any other count leaves the constructor null and Init
            // fails.
            var getStackFramesInternal = stackTraceType.GetMethod("GetStackFramesInternal", BindingFlags.Static | BindingFlags.NonPublic);
            if (getStackFramesInternal == null)
            {
                return false;
            }

            var getStackFrameInternalParamsLength = getStackFramesInternal.GetParameters()?.Length ?? 0;
            ConstructorInfo stackFrameHelperCtor = null;
            var threadTypeConstructorFound = false;

            // GetStackFramesInternal taking four parameters: StackFrameHelper is built from a Thread
            if (getStackFrameInternalParamsLength == 4)
            {
                if (_runtimeUtil.NetCore)
                {
                    var stackFrameHelperConstructors = stackFrameHelperType.GetConstructors();
                    // On .NET Core the constructor is not fetched by exact signature; instead the
                    // single public constructor must take a Thread as its first parameter, or Init
                    // gives up.
                    if (stackFrameHelperConstructors.Length != 1)
                    {
                        return false;
                    }

                    var constructorParameters = stackFrameHelperConstructors[0].GetParameters();
                    if (constructorParameters.Length < 1 || constructorParameters[0].ParameterType.FullName != "System.Threading.Thread")
                    {
                        return false;
                    }

                    stackFrameHelperCtor = stackFrameHelperConstructors[0];
                }
                else
                {
                    // Here an exact (Thread) signature is required; a null result is caught by the
                    // shared null check below.
                    stackFrameHelperCtor = stackFrameHelperType.GetConstructor(new[] { typeof(Thread) });
                }

                threadTypeConstructorFound = true;
            }
            // GetStackFramesInternal taking three parameters: StackFrameHelper is built from a bool and a Thread
            else if (getStackFrameInternalParamsLength == 3)
            {
                stackFrameHelperCtor = stackFrameHelperType.GetConstructor(new[] { typeof(bool), typeof(Thread) });
            }

            if (stackFrameHelperCtor == null)
            {
                return false;
            }

            // The IL variant has to match the constructor picked above, because each one pushes a
            // different argument list for both the constructor and GetStackFramesInternal.
            _getStackFrameHelper = threadTypeConstructorFound
                ? GetGetStackFrameHelperIL_After471(stackFrameHelperType, getStackFramesInternal, stackFrameHelperCtor)
                : GetGetStackFrameHelperIL_Before471(stackFrameHelperType, getStackFramesInternal, stackFrameHelperCtor);

            _rgMethodHandle = stackFrameHelperType.GetField("rgMethodHandle", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_rgMethodHandle == null)
            {
                return false;
            }

            _rgiILOffset = stackFrameHelperType.GetField("rgiILOffset", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_rgiILOffset == null)
            {
                return false;
            }

            // This warm-up call returns 0 while IsInitialized is still false, so it generates no
            // hash and calls no delegate.
            GetHashCodeForCurrentStackFrame_Internal();

            // This is set only after every reflected member is non-null, which is what the
            // MemberNotNullWhen attributes on IsInitialized promise.
            IsInitialized = true;
            Logger.Trace(() => "StackTraceKeyCreator initialized successfully");

            return true;
        }

        /// <summary>
        /// Get a hash for the current stack trace.
        /// </summary>
        /// <returns>A created stack trace hash, or 0 when not initialized.</returns>
        public long GetHashCodeForCurrentStackTrace()
        {
            return IsInitialized ? GetHashCodeForCurrentStackFrame_Internal() : 0;
        }

        /// <summary>
        /// Get a stack frame helper for creating a "fast" stack trace.
        /// Used when the StackFrameHelper constructor takes a bool and a Thread.
        /// </summary>
        /// <param name="stackFrameHelperType">Type of a helper used to get a "fast" stack trace.</param>
        /// <param name="getStackFramesInternal">MethodInfo used to create a "fast" stack trace.</param>
        /// <param name="stackFrameHelperCtor">ConstructorInfo used to create a stack frame helper.</param>
        /// <returns>DGetStackFrameHelper used by this instance to get a stack frame helper.</returns>
        private DGetStackFrameHelper GetGetStackFrameHelperIL_Before471(
            Type stackFrameHelperType,
            MethodInfo getStackFramesInternal,
            ConstructorInfo stackFrameHelperCtor)
        {
            // Owning the method on StackTrace with visibility checks skipped lets the emitted code
            // call the non-public constructor and static method.
            var dynamicMethod = new DynamicMethod("GetStackTraceFast",     // Name of generated method
                typeof(object),                                            // Return type of generated method
                new Type[0],                                               // Parameter types of generated method
                typeof(StackTrace),                                        // Owner type
                true);                                                     // Skip visibility

            var ilGenerator = dynamicMethod.GetILGenerator();

            ilGenerator.DeclareLocal(stackFrameHelperType);         // Declare StackFrameHelper
            // The stack holds false and a null Thread for the (bool, Thread) constructor; the
            // current thread is implied by the null.
            ilGenerator.Emit(OpCodes.Ldc_I4_0);                     // Load 'false'

            // Load 'null'
            ilGenerator.Emit(OpCodes.Ldnull);

            // Call StackFrameHelper constructor
            ilGenerator.Emit(OpCodes.Newobj, stackFrameHelperCtor);

            // Store result into StackFrameHelper
            ilGenerator.Emit(OpCodes.Stloc_0);

            // Load StackFrameHelper
            ilGenerator.Emit(OpCodes.Ldloc_0);

            // Load 'false'
            ilGenerator.Emit(OpCodes.Ldc_I4_0);

            // Load 'null'
            ilGenerator.Emit(OpCodes.Ldnull);

            // Call GetStackFramesInternal
            ilGenerator.Emit(OpCodes.Call, getStackFramesInternal);

            // Load stackFrameHelper
            ilGenerator.Emit(OpCodes.Ldloc_0);
            // The helper is returned after GetStackFramesInternal has filled its arrays, so the
            // caller reads rgMethodHandle and rgiILOffset from it.
            ilGenerator.Emit(OpCodes.Ret);

            return (DGetStackFrameHelper)dynamicMethod.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        /// <summary>
        /// Get a stack frame helper for creating a "fast" stack trace.
        /// Used when the StackFrameHelper constructor takes a Thread.
        /// </summary>
        /// <param name="stackFrameHelperType">Type of a helper used to get a "fast" stack trace.</param>
        /// <param name="getStackFramesInternal">MethodInfo used to create a "fast" stack trace.</param>
        /// <param name="stackFrameHelperCtor">ConstructorInfo used to create a stack frame helper.</param>
        /// <returns>DGetStackFrameHelper used by this instance to get a stack frame helper.</returns>
        private DGetStackFrameHelper GetGetStackFrameHelperIL_After471(
            Type stackFrameHelperType,
            MethodInfo getStackFramesInternal,
            ConstructorInfo stackFrameHelperCtor)
        {
            var dynamicMethod = new DynamicMethod("GetStackTraceFast",     // Name of generated method
                typeof(object),                                            // Return type of generated method
                new Type[0],                                               // Parameter types of generated method
                typeof(StackTrace),                                        // Owner type
                true);                                                     // Skip visibility

            var ilGenerator = dynamicMethod.GetILGenerator();

            ilGenerator.DeclareLocal(stackFrameHelperType);         // Declare StackFrameHelper

            // Load 'null'
            ilGenerator.Emit(OpCodes.Ldnull);

            // Call StackFrameHelper constructor
            ilGenerator.Emit(OpCodes.Newobj, stackFrameHelperCtor);

            // Store result into StackFrameHelper
            ilGenerator.Emit(OpCodes.Stloc_0);

            // Load StackFrameHelper
            ilGenerator.Emit(OpCodes.Ldloc_0);

            // Load 'false'
            ilGenerator.Emit(OpCodes.Ldc_I4_0);

            // Load '0'
            ilGenerator.Emit(OpCodes.Ldc_I4_0);

            // Load 'null'
            ilGenerator.Emit(OpCodes.Ldnull);

            // Call GetStackFramesInternal
            ilGenerator.Emit(OpCodes.Call, getStackFramesInternal);

            // Load stackFrameHelper
            ilGenerator.Emit(OpCodes.Ldloc_0);
            ilGenerator.Emit(OpCodes.Ret);

            return (DGetStackFrameHelper)dynamicMethod.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        /// <summary>
        /// Implementation of hash creation using helper to get "fast" version of a stack trace.
        /// </summary>
        /// <returns>Created hash of the stack frame for the current location, or 0 when not initialized.</returns>
        private long GetHashCodeForCurrentStackFrame_Internal()
        {
            if (!IsInitialized)
            {
                return 0;
            }

            // Every call walks the stack again; the result depends on the caller's stack, which
            // includes this method and the dynamic method.
            var stackFrameHelper = _getStackFrameHelper.Invoke();
            var rgiOffset = (int[])_rgiILOffset.GetValue(stackFrameHelper);
            var rgMethodHandle = (IntPtr[])_rgMethodHandle.GetValue(stackFrameHelper);
            // The hash is seeded with both array lengths, so stacks of different depth tend to
            // differ even before their contents are mixed in.
            long hash = rgMethodHandle.Length + rgiOffset.Length;
            for (var i = 0; i < rgMethodHandle.Length; ++i)
            {
                // IntPtr.Size chooses between the 64-bit and 32-bit handle value so that no
                // overflow exception is thrown on 32-bit processes; multiplication wraps silently
                // in an unchecked context.
                if (IntPtr.Size == 8)
                {
                    // Example: with seed 2 and handle 5, hash becomes 2*17+5 = 39. Frame order
                    // affects the result.
                    hash = (hash * 17) + rgMethodHandle[i].ToInt64();
                    continue;
                }

                hash = (hash * 17) + rgMethodHandle[i].ToInt32();
            }

            for (var j = 0; j < rgiOffset.Length; ++j)
            {
                // IL offsets are mixed in with a separate multiplier after every handle, so the
                // same methods at different call sites give different keys.
                hash = (hash * 23) + rgiOffset[j];
            }

            return hash;
        }
    }
}
