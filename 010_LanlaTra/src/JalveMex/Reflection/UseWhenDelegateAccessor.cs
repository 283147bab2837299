/*
 * Wraps the closure object that UseWhenExtensions captures and reads its branchBuilder and
 * predicate fields by reflection, returning each in a fresh MiddlewareComponentsAccessor or
 * MiddlewareDelegateAccessor.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    public class UseWhenDelegateAccessor : IUseWhenDelegateAccessor, IObjectAccessor
    {
        private readonly Func<IMiddlewareComponentsAccessor> _getBranchBuilderDelegate;
        private readonly Func<IMiddlewareDelegateAccessor> _getPredicateDelegate;

        public bool IsFullyBound => _getBranchBuilderDelegate != null && _getPredicateDelegate != null;

        public object Instance { get; set; }

        public IMiddlewareComponentsAccessor BranchBuilder => _getBranchBuilderDelegate?.Invoke();

        public IMiddlewareDelegateAccessor Predicate => _getPredicateDelegate?.Invoke();

        public UseWhenDelegateAccessor(object instance)
        {
            Instance = instance;

            // The instance must not be null, since its runtime type is read first. A null FullName
            // becomes empty, so the prefix test fails. Any type without the matched prefix leaves
            // both delegates null and IsFullyBound false.
            if ((Instance.GetType().FullName ?? string.Empty).StartsWith("Microsoft.AspNetCore.Builder.UseWhenExtensions+<>c__DisplayClass"))
            {
                // The prefix test takes the place of the usual type-name check, so binding skips
                // it.
                _getBranchBuilderDelegate = Reflect.OnInstanceSkipTypeCheck(Instance)
                    .ForField("branchBuilder", BindingFlags.Instance | BindingFlags.Public)
                    .BuildGetValueDelegate<MiddlewareComponentsAccessor>(o => new MiddlewareComponentsAccessor(o));

                _getPredicateDelegate = Reflect.OnInstanceSkipTypeCheck(Instance)
                    .ForField("predicate", BindingFlags.Instance | BindingFlags.Public)
                    .BuildGetValueDelegate<MiddlewareDelegateAccessor>(o => new MiddlewareDelegateAccessor(o));
            }
        }
    }
}
