/*
 * EF Core context that owns the History table and its migrations, and is the base of the read-only
 * context.
 */
using EntityFramework.Exceptions.PostgreSQL;
using dalrimex.Domain.Repository.EntityFramework;
using dalrimex.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.History.Persistence.DbContexts
{
    public class HistoryDbContext : DbContextBase
    {
        public HistoryDbContext(DbContextOptions<HistoryDbContext> options) : base(options)
        {
        }

        /// <summary>
        /// This overload takes non-generic options so ReadHistoryDbContext can pass its own options
        /// type through.
        /// </summary>
        protected HistoryDbContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Domain.Histories.History> Histories => Set<Domain.Histories.History>();

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Turns database errors into typed exceptions through EntityFramework.Exceptions.
            optionsBuilder.UseExceptionProcessor();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasPostgresExtension("uuid-ossp");
            // Applies only the configurations in the namespace of Configuration._Namespace, so
            // IEntityTypeConfiguration classes elsewhere in the assembly are ignored.
            modelBuilder.ApplyConfigurationsFromAssembly(typeof(Configuration._Namespace).Assembly, x => x.Namespace == typeof(Configuration._Namespace).Namespace);
            modelBuilder.ApplyPostgresNamingConventions();
        }
    }
}
