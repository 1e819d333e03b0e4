/*
 * Stored audit record: a key, an insertion time and the Entity Framework audit event payload.
 */
using Audit.EntityFramework;

namespace dalrimex.History.Domain.Histories
{
    public class History
    {
        public Guid Id { get; set; }
        public DateTime InsertedDate { get; set; }
        public AuditEventEntityFramework Data { get; set; } = null!;
    }
}
