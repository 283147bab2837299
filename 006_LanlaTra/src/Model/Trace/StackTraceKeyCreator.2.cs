using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using DalteNo.Utilities;
using DalteNo.Utilities;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// Creates a fast key that identifies the current code path without building a full StackTrace.
    ///
    /// The internal StackFrameHelper class in mscorlib has two relevant private member variables:
    /// 
    /// internal IntPtr[] rgMethodHandle;  
    /// internal int[] rgiILOffset;
    ///
    /// Which hold the method handle and the IL offset from the beginning of the method, respectively.
    /// Reading them through a full StackTrace every time is too slow, so a dynamic method is emitted
    /// that creates a StackFrameHelper (passing null for the thread) and fills it by calling
    /// StackTrace.GetStackFramesInternal without file info. The dynamic method is invoked through a delegate.
    ///
    /// The key starts as the sum of the lengths of the two arrays, then every method handle is mixed in
    /// (multiplying by 17), followed by every IL offset (multiplying by 23).
    /// </summary>
    public static class StackTraceKeyCreator
    {
        // Note that after .net CLR 4.7.1, we can no longer pass the thread parameter.
        private delegate object DGetStackFrameHelper();

        /// <summary>
        /// This is set by one of the SetGetStackFrameHelperIL methods during Init and calls the
        /// dynamically emitted method.
        /// </summary>
        private static DGetStackFrameHelper _getStackFrameHelper;

        private static FieldInfo _rgMethodHandle;
        private static FieldInfo _rgiILOffset;
        private static bool _initialized;
        private static bool _clr2;
      
        /// <summary>
        /// Returns false whenever a private runtime member it depends on cannot be found. Any
        /// exception goes to the caller, and StackTraceCache catches it.
        /// </summary>
        public static bool Init()
        {
            _clr2 = Environment.Version.Major < 4;
            
            var stackFrameHelperType = typeof(object).Assembly.GetType("System.Diagnostics.StackFrameHelper");

            if (stackFrameHelperType == null)
            {
                return false;
            }

            var stackTrace = Type.GetType("System.Diagnostics.StackTrace, mscorlib");
            if (stackTrace == null)
            {
                return false;
            }

            // clr4, at least 4.0.30319.42000, adds an argument, so we need to check for it
            var getStackFramesInternal = stackTrace.GetMethod("GetStackFramesInternal", BindingFlags.NonPublic | BindingFlags.Static);
            if (getStackFramesInternal == null)
            {
                return false;
            }
            // The parameter count of GetStackFramesInternal decides which constructor and which IL
            // sequence are used. Any count other than 3 or 4 leaves the constructor null and
            // returns false.
            var argCount = getStackFramesInternal.GetParameters()?.Length ?? 0;

            ConstructorInfo stackFrameHelperCtor = null;
            var after_4_7_1 = false;
            if (argCount == 4) // After CLR 4.7.1
            {
                if (RuntimeUtil.IsNetCore())
                {
                    // we need to find the ctor that accepts a thread type as a parameter, even
                    // though we have to pass null for it
                    var ctors = stackFrameHelperType.GetConstructors();
                    // On .NET Core exactly one constructor must exist, and its first parameter
                    // must be a Thread.
                    if (ctors.Length != 1)
                    {
                        return false;
                    }
                    var parameters = ctors[0].GetParameters();
                    if (parameters.Length < 1 || parameters[0].ParameterType.FullName != "System.Threading.Thread")
                    {
                        return false;
                    }
                    stackFrameHelperCtor = ctors[0];
                }
                else
                {
                    stackFrameHelperCtor = stackFrameHelperType.GetConstructor(new Type[] {typeof(Thread)});
                }
                after_4_7_1 = true;
            }
            else if (argCount == 3) // Before CLR 4.7.1
            {
                stackFrameHelperCtor = stackFrameHelperType.GetConstructor(new Type[] { typeof(Boolean), typeof(Thread) });
            }

            if (stackFrameHelperCtor == null)
            {
                return false;
            }

            if (after_4_7_1)
            {
                // in CLR 4.7.1 and later, StackFrameHelper has to have a thread context arg to initialize
                // pass null
                SetGetStackFrameHelperIL_After471(stackFrameHelperType, getStackFramesInternal, stackFrameHelperCtor);
            }
            else
            {
                SetGetStackFrameHelperIL_Before471(stackFrameHelperType, getStackFramesInternal, stackFrameHelperCtor);
            }

            _rgMethodHandle = stackFrameHelperType.GetField("rgMethodHandle", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_rgMethodHandle == null)
            {
                return false;
            }

            _rgiILOffset = stackFrameHelperType.GetField("rgiILOffset", BindingFlags.NonPublic | BindingFlags.Instance);
            if (_rgiILOffset == null)
            {
                return false;
            }

            // This runs the emitted method once before _initialized is set, so broken IL or field
            // types throw here, inside Init.
            GetHashCodeForCurrentStackFrame_Internal();

            _initialized = true;

            Logging.LogVerbose("StackTraceKeyCreator initialized successfully");

            return true;
        }

        private static void SetGetStackFrameHelperIL_Before471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            // The dynamic method is attached to StackTrace with visibility checks skipped, which
            // lets it call non-public members of the runtime.
            var dynamicMethod = new DynamicMethod("GetStackTraceFast", typeof(object), new Type[] { }, typeof(StackTrace), true);

            // CIL For Ldloc local Stack Behavior: PUSHREF
            // loads ref to a var onto the stack

            var ilGen = dynamicMethod.GetILGenerator();

            ilGen.DeclareLocal(stackFrameHelperType);           // local top of stack

            // This pushes the constructor arguments (false, null), matching the (bool, Thread)
            // signature chosen in Init.
            ilGen.Emit(OpCodes.Ldc_I4_0);                       // load int32 zero onto stack
            ilGen.Emit(OpCodes.Ldnull);                         // load null onto stack
            ilGen.Emit(OpCodes.Newobj, stackFrameHelperCtor);   // create obj with (false, null)
            ilGen.Emit(OpCodes.Stloc_0);                        // move obj to loc_0
            
            ilGen.Emit(OpCodes.Ldloc_0);                        // start new stack with local 0

            // call GetStackFramesInternal(loc_0, 0, null)

            ilGen.Emit(OpCodes.Ldc_I4_0);                       // load int32 zero onto stack
            ilGen.Emit(OpCodes.Ldnull);                         // load null onto stack

            ilGen.Emit(OpCodes.Call, getStackFramesInternal);    // call GetStackFramesInternal(...)
            ilGen.Emit(OpCodes.Ldloc_0);                         // push filled-in object onto top of stack

            ilGen.Emit(OpCodes.Ret);                             // return top of stack

            _getStackFrameHelper = (DGetStackFrameHelper)dynamicMethod.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        private static void SetGetStackFrameHelperIL_After471(Type stackFrameHelperType, MethodInfo getStackFramesInternal, ConstructorInfo stackFrameHelperCtor)
        {
            var dynamicMethod = new DynamicMethod("GetStackTraceFast", typeof(object), new Type[] { }, typeof(StackTrace), true);

            // CIL For Ldloc local Stack Behavior: PUSHREF
            // loads ref to a var onto the stack

            var ilGen = dynamicMethod.GetILGenerator();

            ilGen.DeclareLocal(stackFrameHelperType);           // local top of stack

            ilGen.Emit(OpCodes.Ldnull);                         // load null onto stack
            // The single null argument matches the Thread-first constructor chosen in Init.
            ilGen.Emit(OpCodes.Newobj, stackFrameHelperCtor);   // create obj with (null)
            ilGen.Emit(OpCodes.Stloc_0);                        // move obj to loc_0

            ilGen.Emit(OpCodes.Ldloc_0);                        // start new stack with local 0

            // call GetStackFramesInternal(loc_0, 0, 0, null)

            ilGen.Emit(OpCodes.Ldc_I4_0);                       // load int32 zero onto stack
            ilGen.Emit(OpCodes.Ldc_I4_0);                       // load int32 zero onto stack
            ilGen.Emit(OpCodes.Ldnull);                         // load null onto stack

            ilGen.Emit(OpCodes.Call, getStackFramesInternal);    // call GetStackFramesInternal(...)
            ilGen.Emit(OpCodes.Ldloc_0);                         // push filled-in object onto top of stack

            ilGen.Emit(OpCodes.Ret);                             // return top of stack

            _getStackFrameHelper = (DGetStackFrameHelper)dynamicMethod.CreateDelegate(typeof(DGetStackFrameHelper));
        }

        private static IntPtr[] GetMethodHandlesClr4(object stackFrameHelper)
        {
            return (IntPtr[])_rgMethodHandle.GetValue(stackFrameHelper);
        }

        /// <summary>
        /// CLR 2 stores RuntimeMethodHandle values in this field, while CLR 4 stores IntPtr, so the
        /// cast must match _clr2.
        /// </summary>
        private static RuntimeMethodHandle[] GetMethodHandlesClr2(object stackFrameHelper)
        {
            return (RuntimeMethodHandle[])_rgMethodHandle.GetValue(stackFrameHelper);
        }

        private static int[] GetILOffsets(object stackFrameHelper)
        {
            return (int[])_rgiILOffset.GetValue(stackFrameHelper);
        }

        public static long GetHashCodeForCurrentStackTrace()
        {
            if (!_initialized)
            {
                // Before Init succeeds, every stack gets the same key of 0.
                return 0;
            }

            return GetHashCodeForCurrentStackFrame_Internal();
        }

        /// <summary>
        /// NoInlining keeps this method as its own frame, so the set of captured frames stays the
        /// same from one call to the next.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long GetHashCodeForCurrentStackFrame_Internal()
        {

            var stackFrameHelper = _getStackFrameHelper.Invoke();

            var ilOffsets = GetILOffsets(stackFrameHelper);

            // For example, with one handle h and one offset o the key is ((2*17)+h)*23+o.
            // Arithmetic is unchecked long, so it wraps around instead of throwing.
            long hashCode = 0;

            if (_clr2)
            {
                var methodHandles = GetMethodHandlesClr2(stackFrameHelper);
                hashCode = methodHandles.Length + ilOffsets.Length;
                for (var i = 0; i < methodHandles.Length; i++)
                {
                    // On a 32-bit process, a handle is read as 32 bits because ToInt64 is not used
                    // there.
                    if (RuntimeUtil.Is64BitProcess())
                    {
                        hashCode = hashCode * 17 + methodHandles[i].Value.ToInt64();
                    }
                    else
                    {
                        hashCode = hashCode * 17 + methodHandles[i].Value.ToInt32();
                    }
                }
            }
            else
            {
                var methodHandles = GetMethodHandlesClr4(stackFrameHelper);
                hashCode = methodHandles.Length + ilOffsets.Length;
                for (var i = 0; i < methodHandles.Length; i++)
                {
                    if (RuntimeUtil.Is64BitProcess())
                    {
                        hashCode = hashCode * 17 + methodHandles[i].ToInt64();
                    }
                    else
                    {
                        hashCode = hashCode * 17 + methodHandles[i].ToInt32();
                    }
                }
            }

            // Offsets are mixed in after all handles, so the same methods called from different
            // lines give different keys.
            for (var i = 0; i < ilOffsets.Length; i++)
            {
                hashCode = hashCode * 23 + ilOffsets[i];
            }

            return hashCode;
        }
        
    }
}
