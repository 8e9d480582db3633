using System;
using System.Data;
using MySqlConnector;

namespace Ion.Storage
{
    /// <summary>
    /// One open connection and one command; parameters added stay for every query of this client.
    /// </summary>
    class DatabaseClient : IDisposable
    {
        private MySqlConnection connection;
        private MySqlCommand command;

        public DatabaseClient(MySqlConnection _connection)
        {
            connection = _connection;
            command = connection.CreateCommand();
        }

        public void AddParamWithValue(string name, object value)
        {
            command.Parameters.AddWithValue(name, value);
        }

        public void ExecuteQuery(string sql)
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// An empty table where there is no row, never null.
        /// </summary>
        public DataTable ReadDataTable(string sql)
        {
            command.CommandText = sql;
            DataTable table = new DataTable();
            using (MySqlDataReader reader = command.ExecuteReader())
                table.Load(reader);
            return table;
        }

        public DataRow ReadDataRow(string sql)
        {
            DataTable table = ReadDataTable(sql);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        /// <summary>
        /// The first column of the first row as text; with no row, ToString on the null scalar
        /// throws a NullReferenceException.
        /// </summary>
        public string ReadString(string sql)
        {
            command.CommandText = sql;
            return command.ExecuteScalar().ToString();
        }

        public void Dispose()
        {
            command.Dispose();
            connection.Dispose();
        }
    }
}
