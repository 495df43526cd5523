using FreeSql;
using System;

namespace TelRecord
{
    /// <summary>
    /// The database of the PubConfig and WebLog tables
    /// </summary>
    public static class SqlContext
    {
        /// <summary>
        /// Built once: SQLite, the connection string from TELRECORD_DB, else TelRecord.db in the
        /// working directory. The tables are created from the entity classes.
        /// </summary>
        public static IFreeSql Fsql = new FreeSqlBuilder()
            .UseConnectionString(DataType.Sqlite, string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TELRECORD_DB")) ? "Data Source=TelRecord.db" : Environment.GetEnvironmentVariable("TELRECORD_DB"))
            .UseAutoSyncStructure(true)
            .Build();
    }
}
