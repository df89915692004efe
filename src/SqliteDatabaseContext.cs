/*
 * Wraps an Entity Framework Core context so callers can apply pending migrations, blocking or
 * awaited, and open a serializable transaction; the generic subclass lets a derived context accept
 * options typed to itself.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Evvovik.Data.Entity
{
    public class SqliteDatabaseContext<T> : SqliteDatabaseContext where T : SqliteDatabaseContext<T>
    {
        /// <summary>
        /// Options typed as DbContextOptions&lt;T&gt; are what MigrationExecutor builds when it
        /// constructs a context by reflection.
        /// </summary>
        public SqliteDatabaseContext(DbContextOptions<T> options) : base(options)
        {
        }

        public SqliteDatabaseContext(DbContextOptions options) : base(options)
        {
        }
    }

    public class SqliteDatabaseContext : DbContext
    {
        public SqliteDatabaseContext(DbContextOptions options) : base(options)
        {
        }

        public void ApplyMigrations()
        {
            this.Database.Migrate();
        }

        public async Task ApplyMigrationsAsync(CancellationToken cancellationToken = default)
        {
            await this.Database.MigrateAsync(cancellationToken);
        }

        public IDbContextTransaction BeginTransaction()
        {
            // The caller owns the returned transaction and must commit or dispose it.
            return this.Database.BeginTransaction(IsolationLevel.Serializable);
        }
    }
}
