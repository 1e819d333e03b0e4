/*
 * Read-only variant of HistoryDbContext with its own options type, which lets it use a separate
 * connection string. Queries run without change tracking, and every SaveChanges overload throws
 * InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;

namespace dalrimex.History.Persistence.DbContexts
{
    public class ReadHistoryDbContext : HistoryDbContext
    {
        private const string ReadOnlyContextMessage = "This context is read-only.";

        public ReadHistoryDbContext(DbContextOptions<ReadHistoryDbContext> options) : base(options)
        {
            // Nothing read through this context is ever saved, so loaded entities are kept out of
            // the change tracker.
            ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;
        }

        public override int SaveChanges()
        {
            throw new InvalidOperationException(ReadOnlyContextMessage);
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            throw new InvalidOperationException(ReadOnlyContextMessage);
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = new())
        {
            throw new InvalidOperationException(ReadOnlyContextMessage);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = new())
        {
            throw new InvalidOperationException(ReadOnlyContextMessage);
        }
    }
}
