/*
 * Plain holders for database connection settings: one holds a database name with minimum and
 * maximum pool sizes, the other a server's host, port and login credentials. DatabaseException is
 * an Exception that carries only a message.
 */
using System;

namespace Ion.Storage
{
    class Database
    {
        public string DatabaseName;
        /// <summary>
        /// The constructor stores both sizes exactly as given, with no check between them.
        /// </summary>
        public UInt32 PoolMinSize;
        public UInt32 PoolMaxSize;

        public
        Database(string _DatabaseName, UInt32 _PoolMinSize, UInt32 _PoolMaxSize)
        {
            DatabaseName = _DatabaseName;
            PoolMinSize = _PoolMinSize;
            PoolMaxSize = _PoolMaxSize;
        }
    }

    class DatabaseServer
    {
        public string Hostname;
        public UInt32 Port;
        public string Username;
        public string Password;

        public
        DatabaseServer(string _Hostname, UInt32 _Port, string _Username, string _Password)
        {
            Hostname = _Hostname;
            Port = _Port;
            Username = _Username;
            Password = _Password;
        }
    }

    public class DatabaseException : Exception
    {
        public DatabaseException(string sMessage)
            : base(sMessage)
        {
        }
    }
}
