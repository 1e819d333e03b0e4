using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace dalrimex.EntityFrameworkCore.Extensions
{
    public static class EntityFrameworkCoreExtensions
    {
        /// <summary>
        /// Renames every table, column, key, foreign key and index of the model to lower snake_case.
        /// </summary>
        public static ModelBuilder ApplyPostgresNamingConventions(this ModelBuilder modelBuilder)
        {
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                entity.SetTableName(ToSnakeCase(entity.GetTableName()));
                foreach (var property in entity.GetProperties())
                    property.SetColumnName(ToSnakeCase(property.GetColumnName()));
                foreach (var key in entity.GetKeys())
                    key.SetName(ToSnakeCase(key.GetName()));
                foreach (var foreignKey in entity.GetForeignKeys())
                    foreignKey.SetConstraintName(ToSnakeCase(foreignKey.GetConstraintName()));
                foreach (var index in entity.GetIndexes())
                    index.SetDatabaseName(ToSnakeCase(index.GetDatabaseName()));
            }

            return modelBuilder;
        }

        /// <summary>
        /// Opens the context's connection if it is closed and reloads Npgsql's types on it.
        /// </summary>
        public static async Task ReloadPostgresTypes(this DbContext context)
        {
            await context.Database.OpenConnectionAsync();
            await ((NpgsqlConnection)context.Database.GetDbConnection()).ReloadTypesAsync();
        }

        private static string? ToSnakeCase(string? name)
            => name == null ? null : Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToLowerInvariant();
    }
}
