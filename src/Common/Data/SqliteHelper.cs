/*
 * Keeps one SQLite connection per helper and runs every command on it, so a statement such as
 * BEGIN in one ExecuteNonQuery call carries over to the calls that follow. Each query method asks
 * CreateCommand for a command, which opens the connection if none is open. ExecuteDataList maps
 * rows onto plain objects, and the scalar methods turn NULL and empty results into default values.
 * Close or Dispose releases the connection, and a later call opens a fresh one on the same
 * connection string.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;

namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// One SQLite database file. The connection opens on first use, so the file may be created
    /// or replaced after the helper is built.
    /// </summary>
    public class SqliteHelper : IDisposable
    {
        private readonly string connectionString;
        private readonly SQLiteConnectionFlags flags;
        private SQLiteConnection connection;

        public SqliteHelper(string path)
            : this(path, SQLiteDateFormats.Default, DateTimeKind.Unspecified, SQLiteJournalModeEnum.Default, SQLiteConnectionFlags.Default)
        {
        }

        public SqliteHelper(string path, SQLiteDateFormats dateFormat, DateTimeKind dateKind, SQLiteJournalModeEnum journalMode, SQLiteConnectionFlags flags)
        {
            // Pooling is off, so disposing the connection in Close releases the database file
            // rather than keeping it in a pool.
            connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = path,
                DateTimeFormat = dateFormat,
                DateTimeKind = dateKind,
                JournalMode = journalMode,
                Pooling = false,
            }.ConnectionString;
            this.flags = flags;
        }

        private SQLiteCommand CreateCommand(string sql, SQLiteParameter[] parameters)
        {
            // The connection is opened here or reopened after Close, so a command may be created
            // right after Close.
            if (connection == null)
            {
                connection = new SQLiteConnection(connectionString, true) { Flags = flags };
                connection.Open();
            }
            var command = new SQLiteCommand(sql, connection);
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }
            return command;
        }

        public int ExecuteNonQuery(string sql, params SQLiteParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One T a row; each column is set into T's public field of the same name.
        /// </summary>
        public List<T> ExecuteDataList<T>(string sql) where T : new()
        {
            var list = new List<T>();
            using (var command = CreateCommand(sql, null))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // GetField with only a name finds a public field whose name matches the
                        // column exactly, case included; a column with no such field is skipped.
                        FieldInfo field = typeof(T).GetField(reader.GetName(i));
                        // A NULL column leaves the field at the value new T() gave it.
                        if (field != null && !reader.IsDBNull(i))
                        {
                            // Converts the SQLite value to the field's type, for example an Int64
                            // column into an int or long field; a value that cannot convert
                            // throws.
                            field.SetValue(item, Convert.ChangeType(reader.GetValue(i), field.FieldType));
                        }
                    }
                    list.Add(item);
                }
            }
            return list;
        }

        private object ExecuteScalar(string sql)
        {
            using (var command = CreateCommand(sql, null))
            {
                object value = command.ExecuteScalar();
                // Mapping DBNull to null lets a NULL result and a query with no rows come out the
                // same: "" from ExecuteStringScalar and 0 from ExecuteIntScalar.
                return value == DBNull.Value ? null : value;
            }
        }

        public string ExecuteStringScalar(string sql)
        {
            return Convert.ToString(ExecuteScalar(sql));
        }

        public int ExecuteIntScalar(string sql)
        {
            return Convert.ToInt32(ExecuteScalar(sql));
        }

        /// <summary>
        /// Calling this more than once does no harm, because the field is cleared after the first
        /// dispose.
        /// </summary>
        public void Close()
        {
            if (connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
