using System.Reflection;

namespace DalteNo.Wrappers
{
    /// <summary>
    /// Wraps one MethodInfo (written from its caller: FunctionIndexAccessor.ReadAllMethods).
    /// </summary>
    public class MethodInfoWrap : IMethodInfoWrap
    {
        private readonly MethodInfo _methodInfo;

        public MethodInfoWrap(MethodInfo methodInfo)
        {
            _methodInfo = methodInfo;
        }

        public string Name => _methodInfo.Name;

        public ITypeWrap DeclaringType => _methodInfo.DeclaringType == null ? null : new TypeWrap(_methodInfo.DeclaringType);
    }
}
