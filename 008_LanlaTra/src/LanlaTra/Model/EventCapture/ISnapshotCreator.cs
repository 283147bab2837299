using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LanlaTra.Instrumentation;
using DalteNo.Policy;

namespace LanlaTra.Model.EventCapture
{
    /// <summary>
    /// Creates event snapshots out of object parameters and the return value of method calls
    /// </summary>
    /// <remarks>
    /// The ISnapshotCreator interface is meant to be shared by both Telrario.NET.AssessPerformance.Sensors.Core and Telrario.NET.AssessPerformance.Sensors.Owin.
    /// No dependencies should be added to this interface.
    /// </remarks>
    public interface ISnapshotCreator : IDisposable
    {
        /// <summary>
        /// Using the captured <paramref name="context"/>, creates a <see cref="MethodSnapshot"/> for the indicated method, and adds additional values to the snapshot, including the stack trace.
        /// </summary>
        /// <param name="sigInfo">The signature of the method to create a snapshot of.</param>
        /// <param name="shouldIncludeStackFrames">Indicates whether the stack trace should be captured</param>
        MethodSnapshot CaptureMethodCall(
            ref DataflowContext context,
            MethodSignatureInfo sigInfo,
            bool shouldIncludeStackFrames = true,
            bool forceFullEventDetail = false);

        /// <summary>
        /// Creates a <see cref="MethodSnapshot"/> for the indicated method, and adds additional values to the snapshot, including the stack trace.
        /// </summary>
        /// <remarks>
        /// This method should not be used when the stack trace has already been captured previous to creating the MethodSnapshot.  In that case, use the other overload.
        /// </remarks>
        /// <param name="sigInfo">The signature of the method to create a snapshot of.</param>
        /// <param name="shouldIncludeStackFrames">Indicates whether the stack trace should be captured</param>
        MethodSnapshot CaptureMethodCall(
            object thisObj,
            object[] paramArray,
            object rtnObject,
            MethodSignatureInfo sigInfo,
            long timeUtcTicks,
            IReadOnlyList<string> stackTrace,
            bool shouldIncludeStackFrames = true,
            bool forceFullEventDetail = false);

        /// <summary>
        /// Builds one SensorClrObject per entry of paramArray, taking each value's type name from
        /// the matching entry in paramTypes.
        /// </summary>
        SensorClrObject[] CreateArgs(object[] paramArray, string[] paramTypes, bool forceFullEventDetail= false);

        /// <summary>
        /// Following NotNullIfNotNull, a non-null o always gives a non-null result, while a null o
        /// may give null.
        /// </summary>
        [return: NotNullIfNotNull("o")]
        SensorClrObject? CreateObject(object o, string typeName, bool forceFullEventDetail = false);
    }
}
