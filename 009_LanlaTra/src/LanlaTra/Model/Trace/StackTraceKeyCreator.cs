/*
 * Builds a numeric key for the current call stack by reaching into the runtime's internal
 * stack-walking code through reflection. Init finds the non-public StackFrameHelper type and the
 * GetStackFramesInternal method, then picks the helper constructor that matches that method's
 * parameter count. It then emits a small dynamic method that creates a helper, has
 * GetStackFramesInternal fill it and returns it. The helper's private method-handle and IL-offset
 * arrays are read through cached FieldInfo objects and folded into a long. Until Init has
 * succeeded, GetHashCodeForCurrentStackTrace returns 0.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace LanlaTra.Model.Trace
{
    public class StackTraceKeyCreator : IStackTraceKeyCreator
    {
        /// <summary>
        /// Set by one of the two Generate methods during Init; each call returns a new
        /// StackFrameHelper already filled by GetStackFramesInternal.
        /// </summary>
        private StackTraceKeyCreator.StackTraceCreatorDelegate _stackTraceCreator;
        /// <summary>
        /// Cached handles to the helper's private method-handle array and IL-offset array; both are
        /// read on every hash computation.
        /// </summary>
        private FieldInfo _rgMethodBaseField;
        private FieldInfo _rgiOffsetField;
        private bool _initialized;
        private readonly ILanlaTraRuntime sensorsRuntime;
        private readonly IRuntimeUtil runtimeUtil;

        public StackTraceKeyCreator(ILanlaTraRuntime sensorsRuntime, IRuntimeUtil runtimeUtil)
        {
            this.sensorsRuntime = sensorsRuntime;
            this.runtimeUtil = runtimeUtil;
        }

        /// <summary>
        /// Returns false, leaving the instance uninitialized, as soon as any internal type, method,
        /// constructor or field it needs cannot be found. _initialized is set only after every
        /// lookup and one trial hash have succeeded.
        /// </summary>
        public bool Init()
        {
            Type type = typeof(object).Assembly.GetType("System.Diagnostics.StackFrameHelper");
            Type stackTraceType;

            // Both the helper type and the StackTrace type must resolve; the StackTrace type is
            // loaded by assembly-qualified name.
            if ((type == null) || !((stackTraceType = Type.GetType("System.Diagnostics.StackTrace, mscorlib")) != null))
            {
                return false;
            }

            // The non-public static method is looked up by name only, so its parameter count
            // decides which constructor and which IL sequence are used below.
            MethodInfo method = stackTraceType.GetMethod("GetStackFramesInternal", BindingFlags.Static | BindingFlags.NonPublic);
            if (method == null)
            {
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            int parameterCount = ((parameters != null) ? parameters.Length : 0);

            ConstructorInfo stackFrameHelperConstructor = null;
            bool isFourParameterVersion = false;

            // Four parameters: the helper is built from a single Thread argument, and how that
            // constructor is found depends on the runtime flavour.
            if (parameterCount == 4)
            {
                // GetConstructors returns only public constructors; exactly one must exist, and
                // its first parameter must be a Thread, compared by full type name.
                if (runtimeUtil.NetCore)
                {
                    // Verify that there is only one ctor and it takes the thread

                    ConstructorInfo[] constructors = type.GetConstructors();
                    if (constructors.Length != 1)
                    {
                        return false;
                    }

                    ParameterInfo[] constructorParameters = constructors[0].GetParameters();
                    if ((constructorParameters.Length < 1) || (constructorParameters[0].ParameterType.FullName != typeof(Thread).FullName))
                    {
                        return false;
                    }

                    stackFrameHelperConstructor = constructors[0];
                }
                else
                {
                    // ctor for StackFrameHelper(Thread)

                    stackFrameHelperConstructor = type.GetConstructor(new Type[] { typeof(Thread) });
                }

                isFourParameterVersion = true;
            }

            // Three parameters: the helper takes a bool followed by a Thread. Any other count
            // leaves the constructor null, and Init fails below.
            if ((parameterCount == 3))
            {
                // ctor for StackFrameHelper(bool, Thread)

                stackFrameHelperConstructor = type.GetConstructor(new Type[] { typeof(bool), typeof(Thread) });
            }

            if (stackFrameHelperConstructor == null)
            {
                return false;
            }

            // The flag records only the four-parameter case; the three-parameter case takes the
            // else branch.
            if (isFourParameterVersion)
            {
                this.GenerateDynamicDelegateForOldDotNetGetStackTraces(type, method, stackFrameHelperConstructor);
            }
            else
            {
                this.GenerateDynamicDelegateForGetStackTrace(type, method, stackFrameHelperConstructor);
            }

            // The helper's private arrays hold one method handle and one IL offset per captured
            // frame; the hash is built from these.
            this._rgMethodBaseField = type.GetField("rgMethodHandle", BindingFlags.Instance | BindingFlags.NonPublic);
            if (this._rgMethodBaseField == null)
            {
                return false;
            }

            this._rgiOffsetField = type.GetField("rgiILOffset", BindingFlags.Instance | BindingFlags.NonPublic);
            if (this._rgiOffsetField == null)
            {
                return false;
            }

            // A trial computation runs the delegate and both field reads before the instance is
            // marked ready; an exception here leaves Init with _initialized still false.
            ComputeStackTraceHashCode();
            this._initialized = true;
            Logging.LogVerbose(() => "StackTraceKeyCreator initialized successfully");

            return true;
        }

        private void GenerateDynamicDelegateForGetStackTrace(Type strackFrameHelperType, MethodInfo getStackTraceMethod, ConstructorInfo stackFrameHelperConstructor)
        {
            // GetStackFramesInternal with 3 parameters: build a StackFrameHelper(bool, Thread),
            // call GetStackFramesInternal with it and return the filled helper

            DynamicMethod dynamicMethod = new DynamicMethod("GetStackTraceFast", typeof(object), new Type[0], typeof(StackTrace), true);
            // The dynamic method is owned by StackTrace and skips visibility checks, which lets
            // its IL build the non-public helper and call the non-public method.
            ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
            iLGenerator.DeclareLocal(strackFrameHelperType);
            // newobj receives false, then null for the Thread argument; the new helper is kept in
            // local 0.
            iLGenerator.Emit(OpCodes.Ldc_I4_0);
            iLGenerator.Emit(OpCodes.Ldnull);
            iLGenerator.Emit(OpCodes.Newobj, stackFrameHelperConstructor);
            iLGenerator.Emit(OpCodes.Stloc_0);
            // GetStackFramesInternal receives the stored helper, the integer 0 and null;
            // afterwards the helper in local 0 is returned as object.
            iLGenerator.Emit(OpCodes.Ldloc_0);
            iLGenerator.Emit(OpCodes.Ldc_I4_0);
            iLGenerator.Emit(OpCodes.Ldnull);
            iLGenerator.Emit(OpCodes.Call, getStackTraceMethod);
            iLGenerator.Emit(OpCodes.Ldloc_0);
            iLGenerator.Emit(OpCodes.Ret);

            this._stackTraceCreator = (StackTraceKeyCreator.StackTraceCreatorDelegate)dynamicMethod.CreateDelegate(typeof(StackTraceKeyCreator.StackTraceCreatorDelegate));
        }

        private void GenerateDynamicDelegateForOldDotNetGetStackTraces(Type strackFrameHelperType, MethodInfo getStackTraceMethod, ConstructorInfo stackFrameHelperConstructor)
        {
            // GetStackFramesInternal with 4 parameters: build a StackFrameHelper(Thread),
            // call GetStackFramesInternal with it and return the filled helper

            DynamicMethod dynamicMethod = new DynamicMethod("GetStackTraceFast", typeof(object), new Type[0], typeof(StackTrace), true);
            ILGenerator iLGenerator = dynamicMethod.GetILGenerator();
            iLGenerator.DeclareLocal(strackFrameHelperType);
            // Only a null Thread is pushed before newobj here; the call then receives the helper,
            // two zeros and a null.
            iLGenerator.Emit(OpCodes.Ldnull);
            iLGenerator.Emit(OpCodes.Newobj, stackFrameHelperConstructor);
            iLGenerator.Emit(OpCodes.Stloc_0);
            iLGenerator.Emit(OpCodes.Ldloc_0);
            iLGenerator.Emit(OpCodes.Ldc_I4_0);
            iLGenerator.Emit(OpCodes.Ldc_I4_0);
            iLGenerator.Emit(OpCodes.Ldnull);
            iLGenerator.Emit(OpCodes.Call, getStackTraceMethod);
            iLGenerator.Emit(OpCodes.Ldloc_0);
            iLGenerator.Emit(OpCodes.Ret);

            this._stackTraceCreator = (StackTraceKeyCreator.StackTraceCreatorDelegate)dynamicMethod.CreateDelegate(typeof(StackTraceKeyCreator.StackTraceCreatorDelegate));
        }

        private IntPtr[] GetRgMethodBase(object stackTraceObject)
        {
            // The field is read as IntPtr[]; the cast throws if the runtime stores the handles in
            // another array type.
            return (IntPtr[])_rgMethodBaseField.GetValue(stackTraceObject);
        }

        private RuntimeMethodHandle[] GetMethodBaseHandles(object stackTraceObject)
        {
            return (RuntimeMethodHandle[])_rgMethodBaseField.GetValue(stackTraceObject);
        }

        private int[] GetRgiOffset(object stackTraceObject)
        {
            return (int[])_rgiOffsetField.GetValue(stackTraceObject);
        }

        /// <summary>
        /// Returns 0 when Init has not succeeded; otherwise each call walks the stack again.
        /// </summary>
        public long GetHashCodeForCurrentStackTrace()
        {
            if (!_initialized)
            {
                return 0;
            }

            return ComputeStackTraceHashCode();
        }

        private long ComputeStackTraceHashCode()
        {
            // A fresh helper is built on each call, so the key reflects the stack at this moment.
            object stackTrace = _stackTraceCreator();

            int[] rgiOffset = GetRgiOffset(stackTrace);

            long hashCode = 0;

            IntPtr[] rgMethodBase = GetRgMethodBase(stackTrace);

            // The seed is the sum of both array lengths, so stacks of different depth start from
            // different values before any element is mixed in.
            hashCode = rgMethodBase.Length + rgiOffset.Length;

            // Handles are folded first with multiplier 17, then offsets with 23. Example: handles
            // 5 and 7 with offsets 3 and 9 give seed 4, then 4*17+5=73, 73*17+7=1248,
            // 1248*23+3=28707 and 28707*23+9=660270.
            for (int i = 0; i < rgMethodBase.Length; i++)
            {
                // in 64bit we have to use a ToInt64 instead of ToInt32
                if (runtimeUtil.X64BitProcess)
                {
                    hashCode = hashCode * 17 + rgMethodBase[i].ToInt64();
                }
                else
                {
                    hashCode = hashCode * 17 + rgMethodBase[i].ToInt32();
                }
            }

            for (int i = 0; i < rgiOffset.Length; i++)
            {
                hashCode = hashCode * 23 + rgiOffset[i];
            }

            return hashCode;
        }

        /// <summary>
        /// Parameterless signature of the emitted method; its object result is the filled
        /// StackFrameHelper.
        /// </summary>
        private delegate object StackTraceCreatorDelegate();
    }
}
