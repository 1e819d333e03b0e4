/*
 * Creates the history store: a history schema holding one history table. Each row has a generated
 * uuid id, an insertion timestamp defaulting to the current UTC time, and the audit event as
 * jsonb. Down drops only the table, leaving the schema and extension in place.
 */
using System;
using Audit.EntityFramework;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace dalrimex.History.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "history");

            // The extension supplies uuid_generate_v4, which the id column's default below calls.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:uuid-ossp", ",,");

            migrationBuilder.CreateTable(
                name: "history",
                schema: "history",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid", nullable: false, defaultValueSql: "uuid_generate_v4()"),
                    inserted_date = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now() at time zone 'utc'"),
                    data = table.Column<AuditEventEntityFramework>(type: "jsonb", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_history", x => x.id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "history",
                schema: "history");
        }
    }
}
