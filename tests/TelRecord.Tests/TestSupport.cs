using Microsoft.Data.Sqlite;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace TelRecord.Tests
{
    /// <summary>
    /// Gives each test run a fresh database file, set before SqlContext is first touched.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string DatabaseFile = Path.Combine(Path.GetTempPath(), $"telrecord-tests-{Guid.NewGuid():N}.db");

        [ModuleInitializer]
        internal static void UseFreshDatabase()
        {
            Environment.SetEnvironmentVariable("TELRECORD_DB", "Data Source=" + DatabaseFile);
        }

        /// <summary>
        /// Adds a PubConfig row the way a host's database holds it.
        /// </summary>
        public static void AddConfig(string name, string value, string defaultValue = "")
        {
            SqlContext.Fsql.Insert(new PubConfig { ConfigName = name, ConfigValue = value, DefaultValue = defaultValue }).ExecuteAffrows();
        }

        /// <summary>
        /// Changes a PubConfig row behind the library's back.
        /// </summary>
        public static void UpdateConfig(string name, string value)
        {
            Query("UPDATE PubConfig SET ConfigValue = $p0 WHERE ConfigName = $p1", value, name);
        }

        /// <summary>
        /// The text of the newest WebLog row.
        /// </summary>
        public static string LastLogRemarks()
        {
            return (string)Query("SELECT Remarks FROM WebLog ORDER BY Id DESC LIMIT 1");
        }

        /// <summary>
        /// Runs SQL on the test database, the values as $p0, $p1, ..., and returns the first cell.
        /// </summary>
        private static object Query(string sql, params string[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + DatabaseFile))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue($"$p{i}", values[i]);
                }
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// The tests that share the static cache or the database.
    /// </summary>
    [CollectionDefinition("shared state")]
    public class SharedStateCollection
    {
    }
}
