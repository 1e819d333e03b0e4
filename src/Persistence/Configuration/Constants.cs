/*
 * Holds configuration connection string names and Postgres defaults for the history schema.
 */
namespace dalrimex.History.Persistence.Configuration;

public static class Constants
{
    public const string ConnectionStringsName = "Database";
    public const string ReadConnectionStringsName = "ReadDatabase";

    internal static class Postgres
    {    
        public const string DefaultSchema = "history";
        /// <summary>
        /// Needs the uuid-ossp extension in the database.
        /// </summary>
        public const string DefaultGuidValueSql = "uuid_generate_v4()";
        public const string DefaultDateTimeValueSql = "now() at time zone 'utc'";
        public const string JsonBType = "jsonb";
    }    
}
