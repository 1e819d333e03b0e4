/*
 * Maps History onto the History table in the schema named by Constants.Postgres.DefaultSchema. The
 * key and insertion time get database-generated defaults, and a jsonb column holds the audit
 * payload. The Table and Columns constants give these names, and ServiceCollectionExtensions reads
 * the resulting table, schema and Data column back from the model to point Audit.NET at the same
 * table.
 */
using dalrimex.History.Domain.Histories;
using dalrimex.History.Persistence.Configuration;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace dalrimex.History.Persistence.DbContexts.Configuration
{

    internal class HistoryConfiguration : IEntityTypeConfiguration<Domain.Histories.History>
    {
        public void Configure(EntityTypeBuilder<Domain.Histories.History> builder)
        {
            _ = builder.ToTable(Table.Name, Table.Schema);
            _ = builder.HasKey(t => t.Id);

            _ = builder.Property(t => t.Id).IsRequired()
                .HasColumnName(Columns.Id)
                .HasDefaultValueSql(Constants.Postgres.DefaultGuidValueSql);

            _ = builder.Property(t => t.InsertedDate).IsRequired()
                .HasColumnName(Columns.InsertedDate)
                .HasDefaultValueSql(Constants.Postgres.DefaultDateTimeValueSql);

            // Data is required, so a History row cannot be saved through this model without an
            // audit payload.
            _ = builder.Property(t => t.Data).IsRequired()
                .HasColumnName(Columns.Data)
                .HasColumnType(Constants.Postgres.JsonBType);
        }

        internal struct Table
        {
            public const string Schema = Constants.Postgres.DefaultSchema;
            public const string Name = "History";
        }

        internal struct Columns
        {
            public const string Id = "Id";
            public const string InsertedDate = "InsertedDate";
            public const string Data = "Data";
        }
    }
}
