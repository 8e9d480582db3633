/*
 * Builds one connection string from a server and a database description, with the pool sizes from
 * the database. Each GetClient call then opens a new connection, so pooling is left to
 * MySqlConnector within those limits.
 */
using MySqlConnector;

namespace Ion.Storage
{
    /// <summary>
    /// Hands out clients on pooled MySqlConnector connections to one database.
    /// </summary>
    class DatabaseManager
    {
        private string connectionString;

        public DatabaseManager(DatabaseServer server, Database database)
        {
            connectionString = new MySqlConnectionStringBuilder
            {
                Server = server.Hostname,
                Port = server.Port,
                UserID = server.Username,
                Password = server.Password,
                Database = database.DatabaseName,
                MinimumPoolSize = database.PoolMinSize,
                MaximumPoolSize = database.PoolMaxSize
            }.ConnectionString;
        }

        public DatabaseClient GetClient()
        {
            MySqlConnection connection = new MySqlConnection(connectionString);
            // If Open fails with a MySqlException, the connection is disposed and a
            // DatabaseException carrying the driver's message is thrown. The caller therefore
            // never gets a client on an unopened connection.
            try
            {
                connection.Open();
            }
            catch (MySqlException ex)
            {
                connection.Dispose();
                throw new DatabaseException("Could not reach the database: " + ex.Message);
            }
            return new DatabaseClient(connection);
        }
    }
}
