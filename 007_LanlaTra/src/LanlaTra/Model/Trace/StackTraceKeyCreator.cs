/*
 * Produces a long key for the current call stack by reading the runtime's internal stack frame
 * arrays directly instead of building a StackTrace object. Init looks up the non-public
 * StackFrameHelper type and StackTrace.GetStackFramesInternal by reflection, picks a helper
 * constructor from that method's parameter count, emits a parameterless dynamic method that
 * creates and fills a helper, and caches the two array fields. GetHashCodeForCurrentStackTrace
 * calls that delegate on each request, reads the method handles and IL offsets, and folds them
 * into one number. Until Init has succeeded, key requests return 0.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using NullGuard;
using System.Diagnostics.CodeAnalysis;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// A key creation for stackframes
    /// </summary>
    public class StackTraceKeyCreator : IStackTraceKeyCreator
    {
        private static readonly NLog.ILogger Logger =
            NLogManager.CreateLogger("StackTraceKeyCreator");

        /// <summary>
        /// Built by Init. Each call returns a new StackFrameHelper that GetStackFramesInternal has
        /// filled.
        /// </summary>
        [AllowNull] private DGetStackFrameHelper _getStackFrameHelper;
        /// <summary>
        /// Used to read the method handle array from each helper that the delegate returns.
        /// </summary>
        [AllowNull] private FieldInfo _rgMethodHandle;
        /// <summary>
        /// Used to read the IL offset array from the same helper, so both arrays describe one stack
        /// walk.
        /// </summary>
        [AllowNull] private FieldInfo _rgiILOffset;

        /// <summary>
        /// Set only on Init's last path, after the delegate and both fields are assigned, so a true
        /// value lets the compiler treat all three as non-null.
        /// </summary>
        [MemberNotNullWhen(true, nameof(_getStackFrameHelper),
            nameof(_rgMethodHandle), nameof(_rgiILOffset))]
        private bool IsInitialized { get; set; }

        /// <summary>
        /// Matches the emitted dynamic methods, which take no arguments and return the helper as
        /// object.
        /// </summary>
        private delegate Object DGetStackFrameHelper();

        public StackTraceKeyCreator(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
        }
        private readonly IRuntimeUtil _runtimeUtil;

        /// <summary>
        /// Prepares fast access to the runtime's stack frame data
        /// </summary>
        public bool Init()
        {
            // These types are internal, so they are found by name. A missing type means an unknown
            // runtime layout, and Init reports false instead of throwing.
            Type _stackFrameHelperType = typeof(object).Assembly.GetType("System.Diagnostics.StackFrameHelper");
            if (_stackFrameHelperType == null)
                return false;

            Type _stackTraceType = System.Type.GetType("System.Diagnostics.StackTrace, mscorlib");
            if (_stackTraceType == null)
                return false;

            MethodInfo _getStackFramesInternal = _stackTraceType.GetMethod("GetStackFramesInternal", BindingFlags.Static | BindingFlags.NonPublic);
            if (_getStackFramesInternal == null)
                return false;

            ParameterInfo[] _getStackFramesParameters = _getStackFramesInternal.GetParameters();
            // A null parameter array counts as length 0, which falls to the default case and fails
            // Init.
            int _getStackFramesParametersLength = _getStackFramesParameters != null ? _getStackFramesParameters.Length : 0;

            ConstructorInfo? _stackFrameHelperCtor = null;
            bool _withThreadParameter = false;

            // The parameter count picks the shape. With 4 parameters the constructor takes a
            // Thread and the call is (sfh, 0, 0, null). With 3 parameters the constructor takes
            // (bool, Thread) and the call is (sfh, 0, null).
            switch (_getStackFramesParametersLength)
            {
                // On .NET Core the constructor is matched by shape, not by exact signature: there
                // must be exactly one public constructor, and its first parameter must be a
                // Thread.
                case 4 when _runtimeUtil.NetCore:
                    {
                        ConstructorInfo[] stackFramePossibleCtors = _stackFrameHelperType.GetConstructors();

                        if (stackFramePossibleCtors.Length != 1)
                        {
                            return false;
                        }
                        else
                        {
                            ParameterInfo[] stackFramePossibleCtorsParameters = stackFramePossibleCtors[0].GetParameters();

                            if (stackFramePossibleCtorsParameters.Length < 1 ||
                                stackFramePossibleCtorsParameters[0].ParameterType.FullName != "System.Threading.Thread")
                                return false;

                            _stackFrameHelperCtor = stackFramePossibleCtors[0];
                        }
                        _withThreadParameter = true;

                        break;
                    }
                // On other runtimes with the 4-parameter method, a constructor taking exactly one
                // Thread is required.
                case 4:
                    {
                        _stackFrameHelperCtor = _stackFrameHelperType
                            .GetConstructor(
                                new[] { typeof(Thread) });
                        _withThreadParameter = true;

                        break;
                    }

                case 3:
                    {
                        _stackFrameHelperCtor = _stackFrameHelperType
                            .GetConstructor(
                                new[] { typeof(bool), typeof(Thread) });

                        break;
                    }

                default:
                    {
                        return false;
                    }
            }

            // GetConstructor returns null when no public constructor matches, so this covers the
            // two exact-signature cases.
            if (_stackFrameHelperCtor == null) return false;

            // The choice depends only on _withThreadParameter: true selects the Thread-only
            // constructor and the four-argument call.
            _getStackFrameHelper = _withThreadParameter ?
                    GetGetStackFrameHelperIL_After471(
                        _stackFrameHelperType, _getStackFramesInternal, _stackFrameHelperCtor) :
                    GetGetStackFrameHelperIL_Before471(
                        _stackFrameHelperType, _getStackFramesInternal, _stackFrameHelperCtor);

            // If a field lookup fails here, the delegate is already assigned but IsInitialized
            // stays false, so it is never invoked.
            _rgMethodHandle = _stackFrameHelperType.GetField("rgMethodHandle", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_rgMethodHandle == null)
                return false;

            _rgiILOffset = _stackFrameHelperType.GetField("rgiILOffset", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_rgiILOffset == null)
                return false;

            GetHashCodeForCurrentStackFrame_Internal();

            IsInitialized = true;

            Logger.Trace(() => "StackTraceKeyCreator initialized successfully");

            return true;
        }

        /// <summary>
        /// Get hash key for current stack frame
        /// </summary>
        public long GetHashCodeForCurrentStackTrace()
        {
            // A 0 result can mean either an uninitialized creator or a real hash of 0, so callers
            // cannot tell the two apart.
            if (!IsInitialized)
                return 0;
#pragma warning disable CS8774 // Member must have a non-null value when exiting.
            return GetHashCodeForCurrentStackFrame_Internal();
#pragma warning restore CS8774 // Member must have a non-null value when exiting.
        }

        /// <summary>
        /// The method is owned by StackTrace and skips visibility checks, so its IL can call the
        /// non-public constructor and GetStackFramesInternal.
        /// </summary>
        private DGetStackFrameHelper GetGetStackFrameHelperIL_Before471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            DynamicMethod methodHandler =
                new DynamicMethod("GetStackTraceFast",
                typeof(object),
                new Type[] { },
                typeof(System.Diagnostics.StackTrace),
                true);

            ILGenerator ilGen = methodHandler.GetILGenerator();
            // Add local variables
            ilGen.DeclareLocal(stackFrameHelperType);

            // Create a StackFrame helper
            // The StackFrameHelper ctor takes a bool and a Thread argument here.

            // false
            ilGen.Emit(OpCodes.Ldc_I4_0);

            // null
            ilGen.Emit(OpCodes.Ldnull);

            // new StackFrameHelper(false, null)
            ilGen.Emit(OpCodes.Newobj, stackFrameHelperCtor);
            // assign to local-var #0
            ilGen.Emit(OpCodes.Stloc_0);

            // Call StackTrace.GetStackFramesInternal(sfh, skip, exception);
            ilGen.Emit(OpCodes.Ldloc_0);
            // 0
            ilGen.Emit(OpCodes.Ldc_I4_0);
            // null
            ilGen.Emit(OpCodes.Ldnull);
            // GetStackFramesInternal(sfh, 0, null);
            ilGen.Emit(OpCodes.Call, getStackFramesInternal);

            // The filled helper in local 0 is the only value returned to the caller.
            ilGen.Emit(OpCodes.Ldloc_0);
            ilGen.Emit(OpCodes.Ret);

            // The delegate type must match the dynamic method's signature of no parameters
            // returning object.
            return (DGetStackFrameHelper)methodHandler.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        /// <summary>
        /// Same emitted pattern as the older form, but the constructor takes only a Thread and
        /// GetStackFramesInternal gets an extra integer argument.
        /// </summary>
        private DGetStackFrameHelper GetGetStackFrameHelperIL_After471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            DynamicMethod methodHandler =
                new DynamicMethod("GetStackTraceFast",
                typeof(object),
                new Type[] { },
                typeof(System.Diagnostics.StackTrace),
                true);

            ILGenerator ilGen = methodHandler.GetILGenerator();
            // Add local variables
            ilGen.DeclareLocal(stackFrameHelperType);

            // Create a StackFrame helper
            // The StackFrameHelper ctor takes only a Thread argument here.
            // null -- start stack walking from the caller
            ilGen.Emit(OpCodes.Ldnull);

            // new StackFrameHelper(null)
            ilGen.Emit(OpCodes.Newobj, stackFrameHelperCtor);

            // assign to local-var #0
            ilGen.Emit(OpCodes.Stloc_0);

            // Call StackTrace.GetStackFramesInternal(sfh, skip, fNeedFileInfo, exception);
            ilGen.Emit(OpCodes.Ldloc_0);
            // 0
            ilGen.Emit(OpCodes.Ldc_I4_0);
            // 0
            ilGen.Emit(OpCodes.Ldc_I4_0);
            // null
            ilGen.Emit(OpCodes.Ldnull);

            // GetStackFramesInternal(sfh, 0, 0, null);
            ilGen.Emit(OpCodes.Call, getStackFramesInternal);

            ilGen.Emit(OpCodes.Ldloc_0);
            ilGen.Emit(OpCodes.Ret);

            return (DGetStackFrameHelper)methodHandler.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        private long GetHashCodeForCurrentStackFrame_Internal()
        {
            int[] stackIlOffsets;
            IntPtr[] stackMethodHandles;
            long hash;
            int offsetsIndex;

            if (!IsInitialized)
                return 0;

            // Every call walks the stack again, so the cost grows with stack depth.
            object sfh = _getStackFrameHelper!();

            stackIlOffsets = (int[])_rgiILOffset!.GetValue(sfh);
            stackMethodHandles = (IntPtr[])_rgMethodHandle!.GetValue(sfh);

            // The seed is the sum of both array lengths. For 2 handles h0, h1 and 2 offsets o0,
            // o1, the seed is 4, the handle pass gives (4*17+h0)*17+h1, and the offset pass then
            // applies *23+o0 and *23+o1.
            hash = stackMethodHandles.Length + stackIlOffsets.Length;
            for (int i = 0; i < stackMethodHandles.Length; i++)
            {
                // On 64-bit processes the full handle value is mixed in; on 32-bit processes
                // ToInt32 reads the handle at its native size.
                if (IntPtr.Size == 8)
                {
                    hash = hash * 17 + stackMethodHandles[i].ToInt64();
                }
                else
                {
                    hash = hash * 17 + stackMethodHandles[i].ToInt32();
                }
            }
            // Offsets are mixed in after all handles with a different multiplier, so the same
            // methods called from different IL positions give different keys.
            for (offsetsIndex = 0; offsetsIndex < stackIlOffsets.Length; offsetsIndex++)
            {
                hash = hash * 23 + stackIlOffsets[offsetsIndex];
            }

            return hash;
        }
    }
}
