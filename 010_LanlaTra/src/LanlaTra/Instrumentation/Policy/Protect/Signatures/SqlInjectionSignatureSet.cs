/*
 * Yields a fixed list of hook rules for methods that accept SQL text, with no constructor
 * dependencies and no runtime checks, so each enumeration produces the same ten rules in the same
 * order. Two entries cover command text: the DbCommand.CommandText setter and the Npgsql command
 * constructor. The remaining eight cover Entity Framework Core raw-SQL helpers under one shared
 * category name, EntityFrameworkUnsafeMethodEnter.
 */
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
	public class SqlInjectionSignatureSet : IProtectSignatureSet
	{
		public IEnumerable<ProtectRule> GetSignatures()
		{
			// The property is written in its accessor form, set_CommandText with a void return,
			// because the signature text names the accessor method rather than the property.
			yield return new ProtectHookMethodRule("sql-injection", "void System.Data.Common.DbCommand.set_CommandText(System.String)");

			// In this entry the SQL text arrives as a constructor argument, a path that the setter
			// entry above does not name.
			yield return new ProtectHookMethodRule("sql-injection", "void Npgsql.NpgsqlCommand..ctor(System.String,Npgsql.NpgsqlConnection)");

			/* Entity Framework */
			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,System.FormattableString)");

			// Generic methods keep their type parameter as M, both after the method name and
			// inside the parameter types. The two FromSql overloads differ only after the first
			// argument: FormattableString in one, RawSqlString plus System.Object[] in the other.
			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSql<M>(System.Linq.IQueryable<M>,Microsoft.EntityFrameworkCore.RawSqlString,System.Object[])");

			// FromSqlRaw and FromSqlInterpolated are matched with a DbSet<M> first parameter, not
			// IQueryable<M>, so an overload taking IQueryable<M> would need its own entry.
			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlRaw<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.String,System.Object[])");

			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Linq.IQueryable<M> Microsoft.EntityFrameworkCore.RelationalQueryableExtensions.FromSqlInterpolated<M>(Microsoft.EntityFrameworkCore.DbSet<M>,System.FormattableString)");

			// The Execute entries name the IEnumerable<System.Object> overloads. An overload
			// taking params System.Object[] has a different signature text and is not matched by
			// these.
			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRaw(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>)");

			// Each async entry carries its Task<System.Int32> return type and trailing
			// CancellationToken in the text, separate from its sync counterpart.
			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlRawAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,System.String,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)");

			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Int32 Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommand(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>)");

			yield return new ProtectHookMethodRule("EntityFrameworkUnsafeMethodEnter",
			                                       "System.Threading.Tasks.Task<System.Int32> Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.ExecuteSqlCommandAsync(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade,Microsoft.EntityFrameworkCore.RawSqlString,System.Collections.Generic.IEnumerable<System.Object>,System.Threading.CancellationToken)");
		}
	}
}
