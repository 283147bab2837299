/*
 * Offers CreateFinding overloads that report a finding by rule id alone or add property XML, a
 * method signature with its return value, arguments and receiver, and an extra object t, plus a
 * helper that applies property XML to an existing finding. Every method passes its arguments in
 * the same order to the matching FindingUtilityCommon method and keeps no state of its own.
 */
namespace EvraRel
{
    using System.Runtime.CompilerServices;
    using LanlaTra.Model.Trace;
    using LanlaTra.Sensors;
    
    public static class FindingUtility
    {
        /// <summary>
        /// As with every member here, NoInlining stops the JIT from merging this wrapper into its
        /// caller, so it keeps a frame of its own.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId)
        {
            FindingUtilityCommon.CreateFinding(ruleId);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId, string propXml)
        {
            FindingUtilityCommon.CreateFinding(ruleId, propXml);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId, string sig, object returnObject, object[] paramArray, object thisObject)
        {
            FindingUtilityCommon.CreateFinding(ruleId, sig, returnObject, paramArray, thisObject);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId, string propXml, string sig, object returnObject, object[] paramArray, object thisObject)
        {
            FindingUtilityCommon.CreateFinding(ruleId, propXml, sig, returnObject, paramArray, thisObject);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId, string sig, object returnObject, object[] paramArray, object thisObject, object t)
        {
            FindingUtilityCommon.CreateFinding(ruleId, sig, returnObject, paramArray, thisObject, t);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreateFinding(string ruleId, string propXml, string sig, object returnObject, object[] paramArray, object thisObject, object t)
        {
            FindingUtilityCommon.CreateFinding(ruleId, propXml, sig, returnObject, paramArray, thisObject, t);
        }

        /// <summary>
        /// Works on a FindingSensors the caller already holds; empty or malformed XML is handled by
        /// the common method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ParseXmlAndAddPropertiesToFinding(FindingSensors finding, string propXml)
        {
            FindingUtilityCommon.ParseXmlAndAddPropertiesToFinding(finding, propXml);
        }
    }
}
