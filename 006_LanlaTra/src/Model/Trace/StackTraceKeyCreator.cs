using DalteNo;
using DalteNo.Utilities;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using DalteNo.Logs;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// StackTrace via SOS if it exists OR just .Net process thread IL offsets
    /// </summary>
    /// <remarks>
    /// This handles all the copy of .NET to create a lightweight analog to a stack trace
    /// It copies relevant bits of .Net code from:
    /// mscorlib.Debugging.StackTrace
    /// and
    /// mscorlib.Debugging.StackFrameHelper
    /// .Net reflection for SOS is derived from looking at the interop assembly for older CLRs at DebugEE.PDB. See Magic.cs
    /// as well as looking at src/debug/inc/sos_structs.h
    /// https://github.com/dotnet/diagnostics/blob/master/src/inc/sos_structs.h
    /// </remarks>
    public class StackTraceKeyCreator: IStackTraceKeyCreator
    {
        private readonly ILanlaTraRuntime _sensorsRuntime;
        private readonly IRuntimeUtil _runtimeUtil;

        private DGetStackFrameHelper _getStackFrameHelper;
        private FieldInfo _rgMethodHandle;
        private FieldInfo _rgiILOffset;
        private bool _initialized;

        public StackTraceKeyCreator(ILanlaTraRuntime sensorsRuntime, IRuntimeUtil runtimeUtil)
        {
            _sensorsRuntime = sensorsRuntime;
            _runtimeUtil = runtimeUtil;
        }

        public bool Init()
        {
            // This private runtime type must be present or hashing stays off.
            Type typeOfStackFrameHelper = typeof(Object).Assembly.GetType("System.Diagnostics.StackFrameHelper");

            if (typeOfStackFrameHelper == null)
            {
                return false;
            }

            var stackTraceType = Type.GetType("System.Diagnostics.StackTrace, mscorlib");

            if (stackTraceType == null)
            {
                return false;
            }

            MethodInfo stackTraceGetStackFramesInternal = stackTraceType.GetMethod("GetStackFramesInternal", BindingFlags.Static | BindingFlags.NonPublic);

            if (stackTraceGetStackFramesInternal == null)
            {
                return false;
            }

            // The parameter count of GetStackFramesInternal decides which constructor and which IL
            // are used; 4 and 3 are the only counts accepted, and any other count fails below.
            int paramCount = stackTraceGetStackFramesInternal.GetParameters()?.Length ?? 0;
            ConstructorInfo ctorOfStackFrameHelper = null;
            bool stackTraceParamCountIsOneFour = false;

            // Versions 2.0 through 4.6.1 have 3 params
            // Version 4.7.1 and greater have 4
            if (paramCount == 4)
            {
                if (_runtimeUtil.NetCore)
                {
                    // .NET Core based version has other ctor arguments between "thread" and "targetThread" which is >- .NET Framework 4.7.1
                    ConstructorInfo[] ctors = typeOfStackFrameHelper.GetConstructors();

                    // On .NET Core exactly one constructor is accepted, and its first parameter
                    // must be a Thread.
                    if (ctors.Length != 1)
                    {
                        return false;
                    }

                    ParameterInfo[] ctorParams = ctors[0].GetParameters();

                    if (ctorParams.Length < 1 || ctorParams[0].ParameterType.FullName != "System.Threading.Thread")
                    {
                        return false;
                    }

                    ctorOfStackFrameHelper = ctors[0];
                }
                else
                {
                    // .NET Framework wording version
                    ctorOfStackFrameHelper = typeOfStackFrameHelper.GetConstructor(new[] { typeof(Thread) });
                }

                stackTraceParamCountIsOneFour = true;
            }
            else if (paramCount == 3)
            {
                ctorOfStackFrameHelper = typeOfStackFrameHelper.GetConstructor(new[] { typeof(bool), typeof(Thread) });
            }

            if (ctorOfStackFrameHelper == null)
            {
                return false;
            }

            if (stackTraceParamCountIsOneFour)
            {
                SetGetStackFrameHelperIL_After471(typeOfStackFrameHelper, stackTraceGetStackFramesInternal, ctorOfStackFrameHelper);
            }
            else
            {
                SetGetStackFrameHelperIL_Before471(typeOfStackFrameHelper, stackTraceGetStackFramesInternal, ctorOfStackFrameHelper);
            }

            _rgMethodHandle = typeOfStackFrameHelper.GetField("rgMethodHandle", BindingFlags.NonPublic | BindingFlags.Instance);

            if (_rgMethodHandle == null)
            {
                return false;
            }

            _rgiILOffset = typeOfStackFrameHelper.GetField("rgiILOffset", BindingFlags.NonPublic | BindingFlags.Instance);

            if (_rgiILOffset == null)
            {
                return false;
            }

            //Initialize system:

            GetHashCodeForCurrentStackFrame_Internal();
            // The warm-up call runs first, so a failure there throws before _initialized is set,
            // and the cache treats that as Init failing.
            _initialized = true;

            Logging.LogVerbose(() => "StackTraceKeyCreator initialized successfully");
            return true;
        }

        /// <summary>
        /// Sets the il for the GetStackFrameHelper method
        /// </summary>
        private void SetGetStackFrameHelperIL_Before471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            // Set IL for "GetStackFrameHelper"
            DynamicMethod dm = new DynamicMethod("GetStackTraceFast", typeof(Object), new Type[] { }, typeof(StackTrace), true);

            ILGenerator il = dm.GetILGenerator();

            il.DeclareLocal(stackFrameHelperType);
            // The first false/null pair goes to the (bool, Thread) constructor; the second pair is
            // passed to GetStackFramesInternal after the helper.
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Newobj, stackFrameHelperCtor);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Call, getStackFramesInternal);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);

            _getStackFrameHelper = (DGetStackFrameHelper)dm.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        private void SetGetStackFrameHelperIL_After471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            // Set IL for "GetStackFrameHelper"
            DynamicMethod dm = new DynamicMethod("GetStackTraceFast", typeof(Object), new Type[] { }, typeof(StackTrace), true);

            ILGenerator il = dm.GetILGenerator();

            il.DeclareLocal(stackFrameHelperType);
            // Passes a null thread to the constructor; the 4-argument call then gets the helper,
            // 0, false and null.
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Newobj, stackFrameHelperCtor);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Call, getStackFramesInternal);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);

            _getStackFrameHelper = (DGetStackFrameHelper)dm.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        private IntPtr[] GetMethodHandlesClr4(object stackFrameHelper)
        {
            return (IntPtr[])_rgMethodHandle.GetValue(stackFrameHelper);
        }

        private RuntimeMethodHandle[] GetMethodHandlesClr2(object stackFrameHelper)
        {
            return (RuntimeMethodHandle[])_rgMethodHandle.GetValue(stackFrameHelper);
        }

        private int[] GetILOffsets(object stackFrameHelper)
        {
            return (int[])_rgiILOffset.GetValue(stackFrameHelper);
        }

        public long GetHashCodeForCurrentStackTrace()
        {
            if (!_initialized)
            {
                // Returns 0 before Init succeeds, so every stack would share a single key.
                return 0;
            }

            return GetHashCodeForCurrentStackFrame_Internal();
        }

        private long GetHashCodeForCurrentStackFrame_Internal()
        {
            object stackFrameHelper = _getStackFrameHelper();
            int[] ilOffsets = GetILOffsets(stackFrameHelper);
            //We used to use System.Int64, so to minimize the chance of collision, we'll keep that model.
            long hashCode = 0;

            // MVID and RID are IntPtrs.  IntPtr is also used for RuntimeMethodHandles (__RuntimeMethodHandles), on both .NET 2.0 and .NET 4
            IntPtr[] methodHandles = GetMethodHandlesClr4(stackFrameHelper);
            // The seed mixes in both lengths, so stacks of different depth start from different
            // values.
            hashCode = methodHandles.Length + ilOffsets.Length;

            // Handles are added as 64 bit values in 64 bit processes and as 32 bit values otherwise
            for (int i = 0; i < methodHandles.Length; ++i)
            {
                if (_runtimeUtil.X64BitProcess)
                {
                    // The multiply and add can overflow; in an unchecked context they wrap
                    // silently, so two different stacks can share one key.
                    hashCode = (hashCode * 17) + methodHandles[i].ToInt64();
                }
                else
                {
                    hashCode = (hashCode * 17) + methodHandles[i].ToInt32();
                }
            }

            for (int i = 0; i < ilOffsets.Length; ++i)
            {
                // IL offsets are folded in after all the handles, so the same methods at different
                // call sites give different keys.
                hashCode = (hashCode * 23) + ilOffsets[i];
            }


            return hashCode;
        }

        delegate object DGetStackFrameHelper();
    }
}
