// Stand-in for the Audit.NET.PostgreSql package, which no registry here serves: only the members that
// src/ calls. UsePostgreSql sets a data provider that writes each audit event's JSON into one column of
// a PostgreSQL table.
using Audit.Core;
using Audit.Core.ConfigurationApi;
using Npgsql;
using NpgsqlTypes;

namespace Audit.PostgreSql.Configuration;

public enum DataType
{
    JSON
}

public class PostgreSqlProviderConfigurator
{
    internal string? ConnectionStringValue;
    internal string? SchemaValue;
    internal string? TableNameValue;
    internal string? DataColumnValue;

    public PostgreSqlProviderConfigurator ConnectionString(string? connectionString)
    {
        ConnectionStringValue = connectionString;
        return this;
    }

    public PostgreSqlProviderConfigurator Schema(string? schema)
    {
        SchemaValue = schema;
        return this;
    }

    public PostgreSqlProviderConfigurator TableName(string tableName)
    {
        TableNameValue = tableName;
        return this;
    }

    /// <summary>
    /// This stub ignores the data type argument and always binds the event as json, whereas
    /// Audit.NET uses the data type to decide how the column value is written.
    /// </summary>
    public PostgreSqlProviderConfigurator DataColumn(string? columnName, DataType dataType)
    {
        DataColumnValue = columnName;
        return this;
    }
}

public class PostgreSqlDataProvider(PostgreSqlProviderConfigurator config) : AuditDataProvider
{
    public override object? InsertEvent(AuditEvent auditEvent)
    {
        using var connection = new NpgsqlConnection(config.ConnectionStringValue);
        connection.Open();
        using var command = new NpgsqlCommand(
            $"INSERT INTO \"{config.SchemaValue}\".\"{config.TableNameValue}\" (\"{config.DataColumnValue}\") VALUES (@data)", connection);
        command.Parameters.AddWithValue("data", NpgsqlDbType.Json, auditEvent.ToJson());
        command.ExecuteNonQuery();
        return null;
    }
}

public static class PostgreSqlConfiguratorExtensions
{
    public static ICreationPolicyConfigurator UsePostgreSql(this IConfigurator configurator, Action<PostgreSqlProviderConfigurator> config)
    {
        var providerConfig = new PostgreSqlProviderConfigurator();
        config(providerConfig);
        return configurator.UseCustomProvider(new PostgreSqlDataProvider(providerConfig));
    }
}
