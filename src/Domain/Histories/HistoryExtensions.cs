/*
 * Filters the entries of a stored audit event by table name, and optionally by one primary-key
 * column value. The id match compares string forms, so an int id 42 matches a stored long 42
 * because both render as "42".
 */
using Audit.EntityFramework;

namespace dalrimex.History.Domain.Histories
{
    public static class HistoryExtensions
    {
        public static IEnumerable<EventEntry> GetEntriesByTableName(this History history, string tableName)
        {
            return history.Data.EntityFrameworkEvent.Entries.Where(x => x.Table == tableName);
        }

        public static IEnumerable<EventEntry> GetEntriesByTableNameAndId<T>(this History history, string tableName, string idColumnName, T id)
        {
            return history.Data.EntityFrameworkEvent.Entries.Where(x =>
                x.Table == tableName &&
                x.PrimaryKey.ContainsKey(idColumnName) &&
                x.PrimaryKey[idColumnName].ToString() == id!.ToString());
        }
    }
}
