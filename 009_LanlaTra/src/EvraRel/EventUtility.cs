/*
 * Exposes three public static entry points for trace lookup and event recording, each handing its
 * arguments unchanged to the same-named method on EventUtilityCommon and returning its result, so
 * the class holds no state and needs no call order.
 */
namespace EvraRel
{
    using System.Runtime.CompilerServices;
    using System.Diagnostics.CodeAnalysis;
    using LanlaTra.Sensors;
    
    public static class EventUtility
    {
        /// <summary>
        /// NoInlining keeps each wrapper as its own frame on the call stack instead of letting the
        /// JIT fold it into the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SuppressMessage("Microsoft.Design", "CA1007:UseGenericsWhereAppropriate", Justification = "Using a generic parameter here would make instr more complicated than necessary")]
        public static bool TryGetTrace(object o, out object trace)
        {
            return EventUtilityCommon.TryGetTrace(o, out trace);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddSourceEvent(string sig, object returnObject, object[] parameters, object thisObject, string[] tags)
        {
            EventUtilityCommon.AddSourceEvent(sig, returnObject, parameters, thisObject, tags);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddControlEvent(
            string sig, object returnObject, object[] parameters, object thisObject, object t, string tag)
        {
            EventUtilityCommon.AddControlEvent(sig, returnObject, parameters, thisObject, t, tag);
        }
    }
}
