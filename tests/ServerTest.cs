using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ion.Storage;
using Xunit;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ion.Tests
{
    /// <summary>
    /// Starts the server in this process once, as Main does, on a test port and the ion_test
    /// database, which is laid anew from ion.sql.
    /// </summary>
    public abstract class ServerTest
    {
        public const int Port = 37121;
        private static int users;

        static ServerTest()
        {
            // The server's socket callbacks share this process's thread pool with the blocking test
            // clients; a starved pool reads late.
            ThreadPool.SetMinThreads(50, 50);
            Assert.True(IonEnvironment.Initialize(Settings(Port, 100)));
            Sql("DROP DATABASE ion_test; CREATE DATABASE ion_test; USE ion_test; " + File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ion.sql")));
        }

        protected ServerTest()
        {
            // The clients of the test before are gone before this one begins.
            NoClientsLeft();
        }

        /// <summary>
        /// Waits up to five seconds for the listener to hold no client; true once it holds none.
        /// </summary>
        public static bool NoClientsLeft()
        {
            for (int i = 0; i < 100 && IonEnvironment.getTcpListener().clientCount > 0; i++)
                Thread.Sleep(50);
            return IonEnvironment.getTcpListener().clientCount == 0;
        }

        /// <summary>
        /// The shipped settings with the game port, the connection cap and the test database
        /// after them; a later key wins.
        /// </summary>
        public static string Settings(int port, int maxConnections)
        {
            string path = Path.Combine(Path.GetTempPath(), "ion-test-" + port + ".ini");
            File.WriteAllLines(path, File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "settings.ini"))
                .Concat(new[] { "game.port=" + port, "game.maxconnections=" + maxConnections, "db.name=ion_test", "log.level=Error" }));
            return path;
        }

        /// <summary>
        /// Runs sql with the values bound as @p0, @p1 and so on; gives the rows it reads.
        /// </summary>
        public static DataTable Sql(string sql, params object[] values)
        {
            using (DatabaseClient db = IonEnvironment.getDatabase().GetClient())
            {
                for (int i = 0; i < values.Length; i++)
                    db.AddParamWithValue("@p" + i, values[i]);
                return db.ReadDataTable(sql);
            }
        }

        /// <summary>
        /// Adds a user with a name of its own and the password pw.
        /// </summary>
        public static string NewUser(int rank = 0, int credits = 100)
        {
            string name = "user" + Interlocked.Increment(ref users);
            Sql("INSERT INTO users (name, password, credits, figure, customData, rank) VALUES (@p0, 'pw', @p1, 'figure=hd-1', 'hi', @p2)", name, credits, rank);
            return name;
        }

        /// <summary>
        /// Adds a flat of model_a owned by owner, and gives its id.
        /// </summary>
        public static int NewRoom(string owner, string pass = "")
        {
            Sql("INSERT INTO rooms VALUES (NULL, @p0, @p1, @p2, 'floor1', 0, 'model_a', 'open', @p3, 201, 301)", "flat of " + owner, "desc of " + owner, owner, pass);
            return (int)Sql("SELECT MAX(id) FROM rooms").Rows[0][0];
        }

        /// <summary>
        /// A client that has had HELLO and sent LOGIN, with the lobby when lobby is true.
        /// </summary>
        public static Client LoggedIn(string name, bool lobby = false)
        {
            Client client = new Client();
            client.Expect("HELLO");
            client.Send("LOGIN " + name + " pw" + (lobby ? " 0" : ""));
            client.Sync();
            return client;
        }
    }

    /// <summary>
    /// A socket client: sends length-framed packets and reads the server's "# TEXT\r##" replies.
    /// </summary>
    public sealed class Client : IDisposable
    {
        private readonly Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
        private string buffer = "";

        public Client(int port = ServerTest.Port)
        {
            socket.Connect("127.0.0.1", port);
        }

        /// <summary>
        /// Each packet waits a little, so that the packets sent before it, on any client, have been
        /// handled.
        /// </summary>
        public void Send(string text)
        {
            SendRaw(text.Length.ToString("D4") + text);
        }

        /// <summary>
        /// Sends text as it is, with no length before it.
        /// </summary>
        public void SendRaw(string text)
        {
            Thread.Sleep(100);
            socket.Send(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// The next reply, or null once the server has closed the connection.
        /// </summary>
        public string Next()
        {
            while (!buffer.Contains("\r##"))
            {
                byte[] data = new byte[4096];
                int count;
                try
                {
                    count = socket.Receive(data);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    return null;
                }
                if (count == 0)
                    return null;
                buffer += Encoding.UTF8.GetString(data, 0, count);
            }
            int end = buffer.IndexOf("\r##");
            string reply = buffer.Substring(2, end - 2);
            buffer = buffer.Substring(end + 3);
            return reply;
        }

        /// <summary>
        /// Reads replies until one starts with prefix, and gives it.
        /// </summary>
        public string Expect(string prefix)
        {
            for (string reply = Next(); reply != null; reply = Next())
                if (reply.StartsWith(prefix))
                    return reply;
            throw new XunitException("closed before " + prefix);
        }

        /// <summary>
        /// Sends STATUSOK and gives the replies that came before its OK.
        /// </summary>
        public List<string> Sync()
        {
            Send("STATUSOK");
            List<string> before = new List<string>();
            for (string reply = Next(); reply != "OK"; reply = Next())
                before.Add(reply ?? throw new XunitException("closed before OK"));
            return before;
        }

        /// <summary>
        /// Closes with a reset instead of an orderly close.
        /// </summary>
        public void Reset()
        {
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
