// Stand-in for the FreeSql ORM, which is not served here. It holds only the members that
// TelRecord calls, under FreeSql's names, and hands the work on to Microsoft.Data.Sqlite.
using System;
using System.Linq.Expressions;

/// <summary>
/// The ORM's entry point: queries and inserts over one database.
/// </summary>
public interface IFreeSql
{
    /// <summary>
    /// Starts a query of the table named after T1.
    /// </summary>
    FreeSql.ISelect<T1> Select<T1>() where T1 : class;

    /// <summary>
    /// Prepares the insert of one row into the table named after T1.
    /// </summary>
    FreeSql.IInsert<T1> Insert<T1>(T1 source) where T1 : class;
}

namespace FreeSql
{
    /// <summary>
    /// The database kinds; this stand-in serves SQLite alone.
    /// </summary>
    public enum DataType
    {
        Sqlite
    }

    /// <summary>
    /// A query being built.
    /// </summary>
    public interface ISelect<T1>
    {
        /// <summary>
        /// Adds a condition: a property compared with == to a value.
        /// </summary>
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);

        /// <summary>
        /// The first row that matches, or null.
        /// </summary>
        T1 First();
    }

    /// <summary>
    /// An insert being built.
    /// </summary>
    public interface IInsert<T1>
    {
        /// <summary>
        /// Writes the row and returns the number of rows written.
        /// </summary>
        int ExecuteAffrows();
    }

    /// <summary>
    /// Builds an IFreeSql from a connection string.
    /// </summary>
    public class FreeSqlBuilder
    {
        private string connectionString;
        private bool autoSyncStructure;

        /// <summary>
        /// Sets the database kind and its connection string.
        /// </summary>
        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            this.connectionString = connectionString;
            return this;
        }

        /// <summary>
        /// With true, a missing table is created from its class on first use.
        /// </summary>
        public FreeSqlBuilder UseAutoSyncStructure(bool value)
        {
            autoSyncStructure = value;
            return this;
        }

        /// <summary>
        /// Builds the IFreeSql.
        /// </summary>
        public IFreeSql Build()
        {
            return new SqliteFreeSql(connectionString, autoSyncStructure);
        }
    }
}

namespace FreeSql.DataAnnotations
{
    /// <summary>
    /// Marks a property's column as the identity or primary key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public bool IsIdentity { get; set; }
        public bool IsPrimary { get; set; }
    }
}
