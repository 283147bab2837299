/*
 * Supplies the protect hooks for SQL injection: one on the ADO.NET command text setter and several
 * on Entity Framework Core raw-SQL entry points. Each yield creates a ProtectHookMethodRule from a
 * rule name and a full method signature string. The signature text must therefore spell out the
 * return type, the generic parameter M and every parameter type of the framework method.
 */
using System.Collections.Generic;
using DalteNo.Model;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class SqlInjectionSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// An iterator: each enumeration runs the body again and creates new rule objects, so
        /// enumerating twice gives distinct instances.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            //This is needed because we patch the set_CommandText method of the DbCommand object in order to see the query string before execution.
            yield return new ProtectHookMethodRule("sql-injection", "void System.Data.Common.DbCommand.set_CommandText(System.String)", sourceCanBeWrapped: true, inherit: true);            
            
            // All Entity Framework entries share one rule name and differ only by signature.
            // FromSql is listed for both its FormattableString and its RawSqlString-with-arguments
            // overloads.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,System.FormattableString)");
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,Microsoft.EntityFrameworkCore.RawSqlString,System.Object[])");
            // FromSqlRaw and FromSqlInterpolated are declared here on DbSet<M> rather than
            // IQueryable<M>, and the signatures must keep that receiver type.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlRaw<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.String,System.Object[])");
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlInterpolated<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.FormattableString)");
            // ExecuteSqlRaw and its async form take the arguments as IEnumerable<object>. The
            // async form also carries a CancellationToken, which must stay in the signature.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>)");
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRawAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)");
            // The ExecuteSqlCommand variants take RawSqlString rather than String as the query
            // argument.
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommand(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>)");
            yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter", "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommandAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)");
        }
    }
}
