// Stand-in for the FreeSql ORM, which is not served here: the SQLite side of it. A table is
// named after its class and its columns after the class's public properties.
using FreeSql.DataAnnotations;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FreeSql
{
    internal class SqliteFreeSql : IFreeSql
    {
        private readonly string connectionString;
        private readonly bool autoSyncStructure;
        private readonly HashSet<Type> synced = new HashSet<Type>();

        public SqliteFreeSql(string connectionString, bool autoSyncStructure)
        {
            this.connectionString = connectionString;
            this.autoSyncStructure = autoSyncStructure;
        }

        public ISelect<T1> Select<T1>() where T1 : class
        {
            return new SqliteSelect<T1>(this);
        }

        public IInsert<T1> Insert<T1>(T1 source) where T1 : class
        {
            return new SqliteInsert<T1>(this, source);
        }

        /// <summary>
        /// Opens a connection, creating the table of T first when auto-sync is on.
        /// </summary>
        internal SqliteConnection Open(Type type)
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            lock (synced)
            {
                if (autoSyncStructure && synced.Add(type))
                {
                    var columns = Columns(type).Select(p => $"\"{p.Name}\" {ColumnType(p)}");
                    using (var command = connection.CreateCommand())
                    {
                        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a
                        // property added to the class later gets no column in this stub. FreeSql's
                        // structure sync, by contrast, adds missing columns to an existing table.
                        command.CommandText = $"CREATE TABLE IF NOT EXISTS \"{type.Name}\" ({string.Join(", ", columns)})";
                        command.ExecuteNonQuery();
                    }
                }
            }
            return connection;
        }

        internal static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite).ToArray();
        }

        internal static bool IsIdentity(PropertyInfo property)
        {
            return property.GetCustomAttribute<ColumnAttribute>()?.IsIdentity == true;
        }

        private static string ColumnType(PropertyInfo property)
        {
            if (IsIdentity(property))
            {
                return "INTEGER PRIMARY KEY AUTOINCREMENT";
            }
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            string sqlType = type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? "REAL"
                : type.IsPrimitive || type.IsEnum ? "INTEGER"
                : "TEXT";
            return property.GetCustomAttribute<ColumnAttribute>()?.IsPrimary == true ? sqlType + " PRIMARY KEY" : sqlType;
        }
    }

    internal class SqliteSelect<T1> : ISelect<T1> where T1 : class
    {
        private readonly SqliteFreeSql orm;
        private readonly List<KeyValuePair<string, object>> conditions = new List<KeyValuePair<string, object>>();

        public SqliteSelect(SqliteFreeSql orm)
        {
            this.orm = orm;
        }

        public ISelect<T1> Where(Expression<Func<T1, bool>> exp)
        {
            // The one form served: a property of the row compared with == to a value.
            var body = exp.Body as BinaryExpression;
            var member = body?.Left as MemberExpression;
            if (body == null || body.NodeType != ExpressionType.Equal || member == null || member.Expression != exp.Parameters[0])
            {
                throw new NotSupportedException($"The FreeSql stand-in serves only a property == a value, not {exp.Body}");
            }
            var value = Expression.Lambda(body.Right).Compile().DynamicInvoke();
            conditions.Add(new KeyValuePair<string, object>(member.Member.Name, value));
            return this;
        }

        public T1 First()
        {
            using (var connection = orm.Open(typeof(T1)))
            using (var command = connection.CreateCommand())
            {
                var where = conditions.Select((c, i) => $"\"{c.Key}\" = $p{i}").ToList();
                for (int i = 0; i < conditions.Count; i++)
                {
                    command.Parameters.AddWithValue($"$p{i}", conditions[i].Value ?? DBNull.Value);
                }
                command.CommandText = $"SELECT * FROM \"{typeof(T1).Name}\"" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " LIMIT 1";
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    var row = Activator.CreateInstance<T1>();
                    foreach (var property in SqliteFreeSql.Columns(typeof(T1)))
                    {
                        var value = reader[property.Name];
                        if (value == DBNull.Value)
                        {
                            continue;
                        }
                        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        property.SetValue(row, type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                    }
                    return row;
                }
            }
        }
    }

    internal class SqliteInsert<T1> : IInsert<T1> where T1 : class
    {
        private readonly SqliteFreeSql orm;
        private readonly T1 source;

        public SqliteInsert(SqliteFreeSql orm, T1 source)
        {
            this.orm = orm;
            this.source = source;
        }

        public int ExecuteAffrows()
        {
            var columns = SqliteFreeSql.Columns(typeof(T1)).Where(p => !SqliteFreeSql.IsIdentity(p)).ToList();
            using (var connection = orm.Open(typeof(T1)))
            using (var command = connection.CreateCommand())
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    command.Parameters.AddWithValue($"$p{i}", columns[i].GetValue(source) ?? DBNull.Value);
                }
                command.CommandText = $"INSERT INTO \"{typeof(T1).Name}\" ({string.Join(", ", columns.Select(p => $"\"{p.Name}\""))}) VALUES ({string.Join(", ", columns.Select((p, i) => $"$p{i}"))})";
                return command.ExecuteNonQuery();
            }
        }
    }
}
