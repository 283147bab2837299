/*
 * Turns a DataPointer into a delegate that picks the target object out of a DataflowContext: the
 * this object, the return value or a parameter by index. A null pointer, or any other pointer
 * type, yields a delegate that returns null.
 */
using LanlaTra.Product.Assess.Dataflow;

namespace LanlaTra.Instrumentation.Actions {
    public static class RuleActionMapUtil {

        /// <summary>
        /// These two selectors capture nothing, so they are built once and shared.
        /// </summary>
        private static readonly SelectTargetDelegate SelectThis = (ref DataflowContext context) => context.ThisObject;

        private static readonly SelectTargetDelegate SelectReturn = (ref DataflowContext context) => context.ReturnObject;

        public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer) {

            // without a pointer there is no target
            if (targetPointer == null) {

                return (ref DataflowContext context) => null;
            }

            if (targetPointer.Type == DataPointerType.ThisObject) {

                return SelectThis;
            }

            if (targetPointer.Type == DataPointerType.Return) {

                return SelectReturn;
            }

            if (targetPointer.Type == DataPointerType.Parameter) {

                // This lambda captures targetPointer, so each call builds a new delegate.
                return (ref DataflowContext context) => {

                    // With a two-element ParamArray, index 2 returns null instead of throwing.
                    if (targetPointer.ParameterIndex < context.ParamArray.Length) {

                        return context.ParamArray[targetPointer.ParameterIndex];
                    }

                    return null;
                };
            }

            return (ref DataflowContext context) => null;
        }
    }
}
