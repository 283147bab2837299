/*
 * Supplies the fixed set of method hooks tied to running SQL: the CommandText setter on DbCommand
 * and the Entity Framework Core extension methods that run raw or interpolated SQL. GetSignatures
 * is an iterator, so the rules are built lazily and each enumeration creates fresh rule objects.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class SqlInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Signatures spell out the return type, the full declaring type with the method name,
            // and the parameter types in parentheses; a property setter appears under its set_
            // accessor name. This is the only entry keyed sql-injection.
            yield return new ProtectHookMethodRule("sql-injection", "void System.Data.Common.DbCommand.set_CommandText(System.String)", optional: false);
            // The remaining eight entries share one key and differ only in the signature, so each
            // overload needs its own line. M stands for the generic entity type parameter. FromSql
            // appears twice because its FormattableString and RawSqlString overloads are separate
            // methods.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,System.FormattableString)", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,Microsoft.EntityFrameworkCore.RawSqlString,System.Object[])", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlRaw<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.String,System.Object[])", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlInterpolated<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.FormattableString)", optional: false);
            // The ExecuteSql entries name the overloads taking IEnumerable<object>; the Async
            // variants add a CancellationToken, and each sync method and its async twin are
            // matched separately.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>)", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRawAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommand(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>)", optional: false);
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommandAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)", optional: false);
        }
    }
}
