/*
 * Reads a key=value settings file, builds the logger, database manager, packet handler and TCP
 * listener into static fields, then starts listening. Main keeps the process alive only when
 * listening starts. Other code reaches these shared objects through the static getters, which give
 * null until Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ion.Core;
using Ion.Net;
using Ion.Storage;

namespace Ion
{
    static class IonEnvironment
    {
        private static Logging log;
        private static DatabaseManager database;
        private static TcpListener tcpListener;
        public static MobilesPackets packetClass;

        /// <summary>
        /// Starts the server from the settings file named as the first argument, else settings.ini
        /// beside the build, and keeps it running until the process is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            // When startListening gives false, Main returns at once instead of sleeping.
            if (Initialize(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "settings.ini")))
                Thread.Sleep(Timeout.Infinite);
        }

        public static bool Initialize(string settingsFile)
        {
            // One key=value a line; a line with no '=' is skipped.
            Dictionary<string, string> settings = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(settingsFile))
            {
                // A count of 2 keeps any later '=' in the value, so "db.password=a=b" gives "a=b".
                // A repeated key overwrites the earlier one.
                string[] pair = line.Split('=', 2);
                if (pair.Length == 2)
                    settings[pair[0]] = pair[1];
            }

            // A missing key throws KeyNotFoundException, and a malformed number or level name
            // makes Parse throw.
            log = new Logging(Enum.Parse<LogType>(settings["log.level"]));
            database = new DatabaseManager(
                new DatabaseServer(settings["db.host"], UInt32.Parse(settings["db.port"]), settings["db.user"], settings["db.password"]),
                new Database(settings["db.name"], UInt32.Parse(settings["db.pool.min"]), UInt32.Parse(settings["db.pool.max"])));
            packetClass = new MobilesPackets();
            tcpListener = new TcpListener();

            return tcpListener.startListening(int.Parse(settings["game.port"]), int.Parse(settings["game.maxconnections"]));
        }

        public static Logging getLog() { return log; }

        public static DatabaseManager getDatabase() { return database; }

        public static TcpListener getTcpListener() { return tcpListener; }
    }
}
