/*
 * Cleans chat text, logs it, and sends it to a room or to one user, while users of rank 2 and
 * above can use colon commands instead. chatFilter removes "#" and carriage returns, applies every
 * word/filter row from the database, and stores a chatlogs row typed 1 for chat, 2 for shout and 3
 * for whisper. chat and shout then ask parseCommands whether the text is broadcast to the room.
 * whisper skips commands and sends to the user named by the first word.
 */
using System;
using System.Data;
using Ion.Net;
using Ion.Core;
using Ion.Users;
using Ion.Storage;
using System.Timers;

namespace Ion.Users
{
    static class ChatHandler
    {
        /// <summary>
        /// Replacements run in row order, each one on the result of the one before. When the table
        /// read returns null, the message comes back stripped but is not logged.
        /// </summary>
        public static string chatFilter(string msg, int type, TcpClient client)
        {
            msg = msg.Replace("#", "").Replace("\r", "");

            using (DatabaseClient dbClient = IonEnvironment.getDatabase().GetClient())
            {
                DataTable wordfilter = dbClient.ReadDataTable("SELECT word,filter FROM wordfilter");

                if (wordfilter == null)
                    return msg;

                foreach (DataRow dr in wordfilter.Rows)
                {
                    msg = msg.Replace((string)dr["word"], (string)dr["filter"]);
                }

                dbClient.AddParamWithValue("@userid", client.userObject.uid);
                dbClient.AddParamWithValue("@msg", msg);
                dbClient.AddParamWithValue("@inroom", client.userObject.inroom);
                // type is joined into the SQL text; the callers here pass 1, 2 or 3.
                dbClient.ExecuteQuery("INSERT INTO chatlogs(userid,message,roomid,type) VALUES (@userid, @msg, @inroom, " + type + ")");
            }
            return msg;
        }

        public static void chat(string msg, TcpClient client)
        {
            // Filtering and logging happen before command parsing, so a command such as ":sit" is
            // logged too.
            msg = chatFilter(msg, 1, client);
            if (parseCommands(msg, client) == true)
                client.userObject.sendToRoom("CHAT" + '\r' + client.userObject.name + " " + msg);
        }

        public static void shout(string msg, TcpClient client)
        {
            msg = chatFilter(msg, 2, client);
            if (parseCommands(msg, client) == true)
                client.userObject.sendToRoom("SHOUT" + '\r' + client.userObject.name + " " + msg);
        }
        public static void whisper(string msg, TcpClient client)
        {
            msg = chatFilter(msg, 3, client);
            // The first word is the target name and the rest is the message: "bob hello there"
            // sends "hello there" to bob. Text with no space makes Substring throw.
            client.userObject.sendToUser("WHISPER" + '\r' + client.userObject.name + " " + msg.Substring(msg.Split(' ')[0].Length + 1), msg.Split(' ')[0]);
        }

        /// <summary>
        /// Returns false when the text was taken as a command, so it is not broadcast. This covers
        /// any colon text from rank 2 or above, even an unknown word. Lower ranks always get true.
        /// </summary>
        private static bool parseCommands(string msg, TcpClient client)
        {

            if (client.userObject.rank >= 2)
            {
                if (msg.StartsWith(":", StringComparison.Ordinal))
                {
                    switch (msg.Substring(1).Split(' ')[0])
                    {
                        case "teleport":
                            // Teleport and moonwalk exclude each other: turning either on clears
                            // the other.
                            if (client.userObject.teleport == 1)
                            {
                                client.userObject.teleport = 0;
                            }
                            else
                            {
                                client.userObject.moonwalk = 0;
                                client.userObject.teleport = 1;
                            }
                            break;

                        case "action":
                            // ":action wave" sends a STATUS line ending "/wave/"; only the second
                            // word is used, and a bare ":action" sends nothing.
                            if (msg.Split(' ').Length > 1)
                                client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + ",0,2,2/" + msg.Split(' ')[1] + "/");
                            break;

                        case "moonwalk":
                            if (client.userObject.moonwalk != 1)
                            {
                                client.userObject.teleport = 0;
                                client.userObject.moonwalk = 1;
                            }
                            else
                            {
                                client.userObject.moonwalk = 0;
                            }
                            break;

                        case "sit":
                            // sit and lay send the user's current position with a fixed "sit 1" or
                            // "lay 1" status.
                            client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + ",0,2,2/" + "sit 1" + "/");
                            break;

                        case "lay":
                            client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + ",0,2,2/" + "lay 1" + "/");
                            break;
                    }

                    return false;
                }
            }

            return true;
        }

    }
}
