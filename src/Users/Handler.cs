/*
 * Answers the text commands of a chat-room client. Each static method takes pieces of a parsed
 * packet and the connection, opens its own DatabaseClient, reads or writes the users, rooms,
 * items, favourites and buddy tables, and replies through sendData with carriage-return separated
 * lines. Per-connection state lives on client.userObject (room id, owner and rights flags, tile
 * position, facing, cached heightmap, inventory page offset, dance flag), and logged-in accounts
 * are also kept in the shared clientObjects list. login must run first because almost every other
 * method reads client.userObject. login or gotoflat must fill roomcache before move, tryflat moves
 * the occupancy counts before gotoflat sends a room's contents, and getstrip "new" must come
 * before "next".
 */
using System;
using System.Timers;
using System.Data;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using Ion.Storage;
using System.Text.RegularExpressions;

namespace Ion.Users
{
    /// <summary>
    /// Holds no instance state: every member is static, so the list below and the userObject fields
    /// on each connection are the only state shared between calls.
    /// </summary>
    static class Handler
    {
        /// <summary>
        /// Logged-in user objects, one per account unless login finds a match. login adds to it
        /// while holding a lock on the list itself; its scan before adding reads the list without
        /// that lock.
        /// </summary>
        public static List<UserObject> clientObjects = new List<UserObject>();
        public static int botCount = 0;
        /// <summary>
        /// Loads the users row whose name and password both match and builds a UserObject from ten
        /// of its columns plus the connection. Each cast needs a non-null column, because casting
        /// DBNull.Value to int or String throws InvalidCastException. login only calls this after
        /// its own query has found an id for the same pair.
        /// </summary>
        public static UserObject newObject(string name, string pass, Net.TcpClient tClient)
        {
            // The using block disposes the database client when the method leaves, including the
            // return from inside it.
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                //Query
                databaseClient.AddParamWithValue("@name", name);
                // Parameters must be bound before the query that names them; both placeholders
                // appear in the WHERE clause below.
                databaseClient.AddParamWithValue("@pass", pass);

                DataRow dataRow = databaseClient.ReadDataRow("SELECT id,name,password,credits,email,figure,customData,sex,rank,badge_type FROM users WHERE name = @name AND password = @pass");

                // The argument order must follow the UserObject constructor, not the column order
                // of the SELECT, so a new column means changing both places.
                return new UserObject((int)dataRow["id"], (String)dataRow["name"], (String)dataRow["password"], (int)dataRow["credits"], (String)dataRow["email"], (String)dataRow["figure"], (String)dataRow["customData"], (String)dataRow["sex"], (int)dataRow["rank"], (String)dataRow["badge_type"], tClient);
            }
        }

        /// <summary>
        /// First message of a session: the single word HELLO ending in a carriage return.
        /// </summary>
        public static void hello(Net.TcpClient client)
        {
            client.sendData("HELLO" + '\r');
        }

        /// <summary>
        /// Replies only to the two exact version strings "client002" and "client003"; any other
        /// value gets no reply.
        /// </summary>
        public static void versioncheck(string packet, Net.TcpClient client)
        {
            if ((packet == "client002") || (packet == "client003"))
            {
                client.sendData("ENCRYPTION_OFF");
                // Sent straight after ENCRYPTION_OFF: a fixed key line built from the literal
                // characters shown.
                client.sendData("SECRET_KEY" + '\r' + '1' + '3' + '3' + '7');
            }
        }

        /// <summary>
        /// Handles a space-separated packet: word 1 is the name, word 2 the password, and an
        /// optional word 3 picks the lobby. For "LOGIN alice pw 0", name is "alice", pass is "pw",
        /// and word 3 "0" sends the lobby. The splits at the top run before the try, so a packet
        /// with fewer than three words throws IndexOutOfRangeException out of login.
        /// </summary>
        public static void login(string packet, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String name = packet.Split(' ')[1];
                String pass = packet.Split(' ')[2];

                //Query
                databaseClient.AddParamWithValue("@user", name);
                databaseClient.AddParamWithValue("@pass", pass);

                // Only NullReferenceException is caught. When ReadString yields null for a wrong
                // name or password, the if below is skipped and no reply is sent. A
                // NullReferenceException anywhere inside, such as a null heightmap at Replace, is
                // reported as "ERROR: login incorrect".
                try
                {

                    // This query only tests that the pair exists. newObject repeats the lookup
                    // with the same name and password to load the full row.
                    String resultUser = databaseClient.ReadString("SELECT id FROM users WHERE name = @user AND password = @pass");
                    if (resultUser != null)
                    {
                        // Built before the scan so its uid can be compared with the stored
                        // objects.
                        UserObject newUser = newObject(name, pass, client);

                        // Set only when a stored object is reused; when it stays false the fresh
                        // object is attached and added to the shared list.
                        Boolean clientExists = false;
                        foreach (UserObject user in clientObjects)
                        {
                            // A stored object is reused only when the uid matches and the fresh
                            // object's tcpClient is this same connection.
                            if (user.uid == newUser.uid && newUser.tcpClient == client)
                            {
                                // The stored object replaces the fresh one on this connection and
                                // is pointed back at it; the fresh object is then dropped.
                                client.userObject = user;
                                client.userObject.tcpClient = client;
                                clientExists = true;
                                break;
                            }
                        }
                        if (!clientExists)
                        {
                            client.userObject = newUser;
                            // Adds under a lock on the list, so two concurrent logins cannot both
                            // mutate it at once.
                            lock (clientObjects) clientObjects.Add(newUser);
                        }






                        // Catches the missing fourth word. For "LOGIN alice pw", Split gives three
                        // items, index 3 throws, and the catch swallows it: the user is logged in
                        // but gets no lobby data.
                        try
                        {
                            // Only the value "0" loads the lobby; any other fourth word ends login
                            // without further replies.
                            if (packet.Split(' ')[3] == "0")
                            {
                                // Set to 1 only on this lobby path.
                                client.userObject.server = 1;
                                // Fixed object list for the lobby_a model. Each carriage-return
                                // line is a token, a furniture name and four numbers. The first
                                // two numbers repeat the x and y inside the token, for example
                                // "f90 flower1 9 0 7 0" sits at 9,0 and "t726 table1 7 26 2 2" at
                                // 7,26.
                                client.sendData("OBJECTS WORLD 0 lobby_a" + '\r' +
                                    "f90 flower1 9 0 7 0" + '\r' +
                                    "S110 chairf2b 11 0 7 4" + '\r' +
                                    "s120 chairf2 12 0 7 4" + '\r' +
                                    "t130 table1 13 0 7 2" + '\r' +
                                    "S140 chairf2b 14 0 7 4" + '\r' +
                                    "s150 chairf2 15 0 7 4" + '\r' +
                                    "w160 watermatic 16 0 7 4" + '\r' +
                                    "T92 telkka 9 2 7 2" + '\r' +
                                    "f93 flower1 9 3 7 0" + '\r' +
                                    "Z113 chairf2d 11 3 7 0" + '\r' +
                                    "s123 chairf2 12 3 7 0" + '\r' +
                                    "t133 table1 13 3 7 2" + '\r' +
                                    "Z143 chairf2d 14 3 7 0" + '\r' +
                                    "s153 chairf2 15 3 7 0" + '\r' +
                                    "f124 flower1 12 4 3 0" + '\r' +
                                    "f164 flower1 16 4 3 0" + '\r' +
                                    "S07 chairf2b 0 7 3 4" + '\r' +
                                    "s17 chairf2 1 7 3 4" + '\r' +
                                    "Z010 chairf2d 0 10 3 0" + '\r' +
                                    "s110 chairf2 1 10 3 0" + '\r' +
                                    "r2112 roommatic 21 12 1 4" + '\r' +
                                    "r2212 roommatic 22 12 1 4" + '\r' +
                                    "r2312 roommatic 23 12 1 4" + '\r' +
                                    "r2412 roommatic 24 12 1 4" + '\r' +
                                    "S014 chairf2b 0 14 3 4" + '\r' +
                                    "s114 chairf2 1 14 3 4" + '\r' +
                                    "w1314 watermatic 13 14 1 2" + '\r' +
                                    "w1215 watermatic 12 15 1 4" + '\r' +
                                    "c1916 chairf1 19 16 1 4" + '\r' +
                                    "C2116 table2c 21 16 1 2" + '\r' +
                                    "c2316 chairf1 23 16 1 4" + '\r' +
                                    "Z017 chairf2d 0 17 3 0" + '\r' +
                                    "s117 chairf2 1 17 3 0" + '\r' +
                                    "D2117 table2b 21 17 1 2" + '\r' +
                                    "c1918 chairf1 19 18 1 0" + '\r' +
                                    "d2118 table2 21 18 1 2" + '\r' +
                                    "c2318 chairf1 23 18 1 0" + '\r' +
                                    "S721 chairf2b 7 21 2 2" + '\r' +
                                    "z722 chairf2c 7 22 2 2" + '\r' +
                                    "z723 chairf2c 7 23 2 2" + '\r' +
                                    "z724 chairf2c 7 24 2 2" + '\r' +
                                    "s725 chairf2 7 25 2 2" + '\r' +
                                    "t726 table1 7 26 2 2" + '\r' +
                                    "e1026 flower2 10 26 1 2" + '\r');

                                // The heightmap is stored with spaces between rows. roomcache
                                // keeps that form because move indexes it with Split('
                                // ')[y].Substring(x, 1), while the copy sent to the client has
                                // every space turned into a carriage return.
                                String resultMap = databaseClient.ReadString("SELECT heightmap FROM heightmap WHERE model = 'lobby_a'");
                                client.userObject.roomcache = resultMap;
                                client.sendData("HEIGHTMAP" + '\r' + resultMap.Replace(" ", "\r"));
                                // Uses newUser, the object built above by newObject, for the USERS
                                // line and the start tile below.
                                client.sendData("USERS" + '\r' + " " + newUser.toPublicRoom());
                                // Start tile 12,27, the same numbers written into the STATUS line
                                // that follows.
                                newUser.userx = 12;
                                newUser.usery = 27;
                                client.sendData("STATUS " + '\r' + newUser.name + " 12,27,1,0,0/mod 0/");
                            }
                        }
                        catch (IndexOutOfRangeException)
                        { }
                    }
                }
                catch (NullReferenceException)
                {
                    client.sendData("ERROR: login incorrect");
                }
            }
        }

        /// <summary>
        /// Re-checks the name and password, then sends USEROBJECT with one key=value line per
        /// field. Every value comes from client.userObject as cached at login, not from the
        /// database, so changes saved by update are not shown until the object is rebuilt. A wrong
        /// pair sends nothing, and any exception is logged and the connection dropped.
        /// </summary>
        public static void inforetrieve(string name, string pass, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {

                // Both the query and the reply sit inside the try, so a null client.userObject
                // also ends in the log line and Disconnect.
                try
                {
                    //Query
                    databaseClient.AddParamWithValue("@name", name);
                    databaseClient.AddParamWithValue("@pass", pass);

                    String resultUser = databaseClient.ReadString("SELECT id FROM users WHERE name = @name AND password = @pass");
                    if (resultUser != null)
                    {
                        // The customData key carries the mission field and badge_type the badge
                        // field. Each pair ends with a carriage return, for example
                        // "name=alice\remail=...\r".
                        client.sendData("USEROBJECT" + '\r' + "name=" + name + '\r' + "email=" + client.userObject.email + '\r' + "figure=" + client.userObject.figure + '\r' + "birthday=" + client.userObject.birthday + '\r' + "phonenumber=" + client.userObject.phonenumber + '\r' + "customData=" + client.userObject.mission + '\r' + "had_read_agreement=" + client.userObject.had_read_agreement + '\r' + "sex=" + client.userObject.sex + '\r' + "country=" + client.userObject.country + '\r' + "has_special_rights=" + client.userObject.has_special_rights + '\r' + "badge_type=" + client.userObject.badge + '\r');
                    }
                }
                catch (Exception ex)
                {
                    IonEnvironment.getLog().WriteError("Handler->inforetrieve : " + ex.Message);
                    client.Disconnect();
                }
            }
        }

        /// <summary>
        /// Lists every row of pubs as one carriage-return terminated line:
        /// name,now_in,max_in,host/host,port,name, then a tab, then
        /// mapname,now_in,max_in,heightmap. Host and port are the fixed strings below, not read
        /// from the row. When ReadDataTable returns null, the reply is "ALLUNITS\r" with an empty
        /// body.
        /// </summary>
        public static void initunitlistener(Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String IP = "127.0.0.1";
                String PORT = "91";
                String output = "";

                //----
                DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM pubs");
                if (dataTable != null)
                {

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // For a pub "Lobby" with now_in 3 and max_in 50, the line starts
                        // "Lobby,3,50,", then host/host, the port and "Lobby", a tab, and the map
                        // part.
                        output = output + (String)dataRow["name"] + "," + (int)dataRow["now_in"] + "," + (int)dataRow["max_in"] + "," + IP + "/" + IP + "," + PORT + "," + (String)dataRow["name"] + '\t' + (String)dataRow["mapname"] + "," + (int)dataRow["now_in"] + "," + (int)dataRow["max_in"] + "," + (String)dataRow["heightmap"] + '\r';
                    }
                }
                client.sendData("ALLUNITS" + '\r' + output);
            }
        }

        /// <summary>
        /// Lists every room ordered by occupancy, fullest first, each row starting with a carriage
        /// return. The slash-separated field order is
        /// id/name/owner/door/pass/floor/host/host/port/inroom/null/desc, shared with the three
        /// room searches below, which use a different fixed host and port. An empty or null table
        /// sends only the header.
        /// </summary>
        public static void searchbusyflats(Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String IP = "127.0.0.1";
                String PORT = "91";
                String output = "";

                DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM rooms ORDER BY inroom DESC");
                if (dataTable != null)
                {

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // The word "null" is literal text in the eleventh field, not a database
                        // value. Room 7 "Cafe" owned by bob with 4 inside becomes "\r7/Cafe/bob/"
                        // then door, pass and floor, host twice, port, "/4/null/" and the
                        // description.
                        output = output + '\r' + (int)dataRow["id"] + '/' + (String)dataRow["name"] + '/' + (String)dataRow["owner"] + '/' + (String)dataRow["door"] + '/' + (String)dataRow["pass"] + '/' + (String)dataRow["floor"] + '/' + IP + '/' + IP + '/' + PORT + '/' + (int)dataRow["inroom"] + '/' + "null/" + (String)dataRow["desc"];
                    }
                }
                client.sendData("BUSY_FLAT_RESULTS 1" + output);
            }
        }

        /// <summary>
        /// Sends the cached credit balance (which purchase lowers), then a fixed "noaccount"
        /// messenger line and MESSENGERREADY, in that order.
        /// </summary>
        public static void getcredits(Net.TcpClient client)
        {
            client.sendData("WALLETBALANCE" + '\r' + client.userObject.credits);
            client.sendData("MESSENGERSMSACCOUNT" + '\r' + "noaccount");
            client.sendData("MESSENGERREADY " + '\r');
        }

        /// <summary>
        /// Takes no name argument and always answers BADNAME.
        /// </summary>
        public static void approvename(Net.TcpClient client)
        {
            client.sendData("BADNAME");
        }

        public static void update(String packet, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                string[] packetvars = packet.Split('\r');
                //Name
                String name = System.Text.RegularExpressions.Regex.Split(packetvars[0], "=")[1];
                String pass = System.Text.RegularExpressions.Regex.Split(packetvars[1], "=")[1];
                String email = System.Text.RegularExpressions.Regex.Split(packetvars[2], "=")[1];
                String figure = packetvars[3].PadRight(packetvars[3].Length - 7).Replace("figure=", "");

                String birthday = System.Text.RegularExpressions.Regex.Split(packetvars[5], "=")[1];
                String phonenumber = System.Text.RegularExpressions.Regex.Split(packetvars[6], "=")[1];
                String mission = System.Text.RegularExpressions.Regex.Split(packetvars[7], "=")[1];
                String agree = System.Text.RegularExpressions.Regex.Split(packetvars[8], "=")[1];
                String sex = System.Text.RegularExpressions.Regex.Split(packetvars[9], "=")[1];
                String country = System.Text.RegularExpressions.Regex.Split(packetvars[10], "=")[1];


                //---
                databaseClient.AddParamWithValue("@pass", pass);
                databaseClient.AddParamWithValue("@email", email);
                databaseClient.AddParamWithValue("@figure", figure);
                databaseClient.AddParamWithValue("@birthday", birthday);
                databaseClient.AddParamWithValue("@phone", phonenumber);
                databaseClient.AddParamWithValue("@mission", mission);
                databaseClient.AddParamWithValue("@agree", agree);
                databaseClient.AddParamWithValue("@sex", sex);
                databaseClient.AddParamWithValue("@country", country);

                //-----
                databaseClient.ExecuteQuery("UPDATE users SET password = @pass, email = @email, figure = @figure, birthday = @birthday, phonenumber = @phone, had_read_agreement = @agree, country = @country, sex = @sex, customData = @mission WHERE id = " + client.userObject.uid + " LIMIT 1");
            }
        }

        #region Searchs
        /// <summary>
        /// Same reply format as searchbusyflats, limited to rooms whose owner column exactly equals
        /// user. The occupancy field is always the literal "0" here.
        /// </summary>
        public static void searchflatforuser(String user, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String output = "";
                databaseClient.AddParamWithValue("@user", user);

                DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM rooms WHERE owner = @user");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        output = output + '\r' + (int)dataRow["id"] + '/' + (String)dataRow["name"] + '/' + (String)dataRow["owner"] + '/' + (String)dataRow["door"] + '/' + (String)dataRow["pass"] + '/' + (String)dataRow["floor"] + '/' + "203.0.113.10" + '/' + "203.0.113.10" + '/' + "37120" + '/' + "0" + '/' + "null/" + (String)dataRow["desc"];
                    }
                }
                client.sendData("BUSY_FLAT_RESULTS 1" + output);
            }
        }

        /// <summary>
        /// Sends one MEMBERINFO line per users row with that exact name. The figure has "figure="
        /// removed and the sex value is appended to it with no separator. NOSUCHUSER is sent only
        /// when ReadDataTable returns null; an empty table sends no reply.
        /// </summary>
        public static void uinfo_match(String user, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", user);

                DataTable dataTable = databaseClient.ReadDataTable("SELECT customData,figure,sex FROM users WHERE name = @user");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        client.sendData("MEMBERINFO MESSENGER" + '\r' + user + '\r' + (String)dataRow["customData"] + '\r' + '\r' + "0" + '\r' + dataRow["figure"].ToString().Replace("figure=", "") + (String)dataRow["sex"]);
                    }
                }
                else
                {
                    client.sendData("NOSUCHUSER MESSENGER" + '\r' + user);
                }
            }
        }

        #endregion

        #region RoomLobby
        /// <summary>
        /// Fixed reply; nothing from the room or the user is read.
        /// </summary>
        public static void getflatinfo(Net.TcpClient client)
        {
            client.sendData("SETFLATINFO" + '\r' + "/1/");
        }
        #endregion

        #region Room Client
        /// <summary>
        /// No reply is sent either way, and favrooms and roomitems rows for the room are not
        /// touched here.
        /// </summary>
        public static void deleteflat(String flat, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                //Query
                databaseClient.AddParamWithValue("@flat", flat);
                databaseClient.AddParamWithValue("@user", client.userObject.name);

                //----- only the owner's own room
                databaseClient.ExecuteQuery("DELETE FROM rooms WHERE id = @flat AND owner = @user");
            }
        }
        /// <summary>
        /// Looks up the user's favourite room ids, then runs one rooms query per id and appends any
        /// row found in the shared result format. Ids whose room no longer exists add nothing, and
        /// no favourites gives just the header.
        /// </summary>
        public static void get_favorite_rooms(String user, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String output = "";
                databaseClient.AddParamWithValue("@user", user);

                DataTable fv1 = databaseClient.ReadDataTable("SELECT roomid FROM favrooms WHERE user = @user");
                if (fv1 != null)
                {
                    foreach (DataRow fvr in fv1.Rows)
                    {
                        // The id comes from an int cast, so the quoted value is always a decimal
                        // number.
                        DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM rooms WHERE id = '" + (int)fvr["roomid"] + "' LIMIT 1");
                        if (dataTable != null)
                        {
                            foreach (DataRow dataRow in dataTable.Rows)
                            {
                                output = output + '\r' + (int)dataRow["id"] + '/' + (String)dataRow["name"] + '/' + (String)dataRow["owner"] + '/' + (String)dataRow["door"] + '/' + (String)dataRow["pass"] + '/' + (String)dataRow["floor"] + '/' + "203.0.113.10" + '/' + "203.0.113.10" + '/' + "37120" + '/' + (int)dataRow["inroom"] + '/' + "null/" + (String)dataRow["desc"];
                            }
                        }
                    }
                }
                client.sendData("BUSY_FLAT_RESULTS 1" + output);
            }
        }

        /// <summary>
        /// Inserts NULL for the first column and the user name and room id after it. No check stops
        /// the same room being added twice.
        /// </summary>
        public static void add_favorite_rooms(String flat, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@flat", flat);
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.ExecuteQuery("INSERT INTO favrooms VALUES (NULL, @user, @flat)");
            }
        }

        /// <summary>
        /// LIMIT 1 removes at most one matching row, so a room added twice needs two calls to
        /// disappear.
        /// </summary>
        public static void del_favorite_rooms(String flat, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@flat", flat);
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.ExecuteQuery("DELETE FROM favrooms WHERE roomid = @flat AND user = @user LIMIT 1");
            }
        }

        /// <summary>
        /// Passes the client's text straight in as a LIKE pattern on owner or name. With no
        /// wildcard it only matches whole values, so a part-name search needs the client to send
        /// something like "%cafe%".
        /// </summary>
        public static void searchflat(String search, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                String output = "";
                databaseClient.AddParamWithValue("@search", search);

                DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM rooms WHERE owner LIKE @search OR name LIKE @search");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        output = output + '\r' + (int)dataRow["id"] + '/' + (String)dataRow["name"] + '/' + (String)dataRow["owner"] + '/' + (String)dataRow["door"] + '/' + (String)dataRow["pass"] + '/' + (String)dataRow["floor"] + '/' + "203.0.113.10" + '/' + "203.0.113.10" + '/' + "37120" + '/' + (int)dataRow["inroom"] + '/' + "null/" + (String)dataRow["desc"];
                    }
                }
                client.sendData("BUSY_FLAT_RESULTS 1" + output);
            }
        }

        /// <summary>
        /// Packet fields are split on '/': field 1 is the target room id and field 2 the password.
        /// The room's owner and users with has_special_rights 1 get in without a password; anyone
        /// else needs field 2 equal to the room's pass. A refused or missing room disconnects the
        /// client. Int32.Parse runs before the try, so a non-number id throws FormatException out
        /// of the method.
        /// </summary>
        public static void tryflat(String packet, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                int gotoroom = Int32.Parse(packet.Split('/')[1]);

                //Query
                databaseClient.AddParamWithValue("@gotoroom", gotoroom);
                // Bound now, before inroom is changed below, so the decrement query still targets
                // the room being left.
                databaseClient.AddParamWithValue("@inroom", client.userObject.inroom);
                databaseClient.AddParamWithValue("@userid", client.userObject.uid);

                try
                {
                    // Stays false when no row matches the id, which counts as a refusal.
                    Boolean allowed = false;

                    DataTable dataTable = databaseClient.ReadDataTable("SELECT * FROM rooms WHERE id = @gotoroom");
                    if (dataTable != null)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // Both comparisons are by string value and case-sensitive.
                            if ((String)dataRow["owner"] != client.userObject.name && client.userObject.has_special_rights != 1)
                            {
                                // Field 2 is only read on this branch, so owners and privileged
                                // users may send a packet with no password part.
                                if ((String)dataRow["pass"] == packet.Split('/')[2])
                                {
                                    allowed = true;
                                }
                            }
                            else
                            {
                                allowed = true;
                            }
                        }
                    }
                    if (allowed == false)
                    {
                        client.Disconnect();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A knock that fails (no password field, say) is refused like a wrong one.
                    IonEnvironment.getLog().WriteError("Handler->tryflat : " + ex.Message);
                    client.Disconnect();
                    return;
                }

                // Zero means not in any room, and then there is no count to lower. Leaving a room
                // also clears the owner flag, which gotoflat sets again if this user owns the new
                // room.
                if (client.userObject.inroom != 0)
                {
                    databaseClient.ExecuteQuery("UPDATE rooms SET inroom = inroom - 1 WHERE id = @inroom");
                    client.userObject.owner = 0;
                }

                // The user row, the new room count and the cached inroom are all updated before
                // FLAT_LETIN, so gotoflat sees the user as inside. For a user in room 5 entering
                // room 7, room 5 loses one, room 7 gains one and inroom becomes 7.
                databaseClient.ExecuteQuery("UPDATE users SET inroom = @gotoroom WHERE id = @userid");
                databaseClient.ExecuteQuery("UPDATE rooms SET inroom = inroom + 1 WHERE id = @gotoroom");

                client.userObject.inroom = gotoroom;
                client.sendData("FLAT_LETIN");
            }
        }

        /// <summary>
        /// Sends a room's contents in a fixed order: ROOM_READY, wallpaper and floor, owner and
        /// controller flags, heightmap, model, active objects, a fixed ITEMS line, the other
        /// occupants, and finally this user's own entry to the room. A null table returns with no
        /// reply; LIMIT 1 means the loop body runs at most once.
        /// </summary>
        public static void gotoflat(String gotoroom, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@gotoroom", gotoroom);
                databaseClient.AddParamWithValue("@user", client.userObject.name);

                DataTable dt = null;
                //Query
                dt = databaseClient.ReadDataTable("SELECT * FROM rooms WHERE id = @gotoroom LIMIT 1");

                if (dt == null)
                    return;

                foreach (DataRow dataRow in dt.Rows)
                {
                    client.sendData("ROOM_READY" + '\r' + (String)dataRow["desc"]);
                    client.sendData("FLATPROPERTY" + '\r' + "wallpaper/" + (int)dataRow["space_w"] + '\r');
                    client.sendData("FLATPROPERTY" + '\r' + "floor/" + (int)dataRow["space_f"] + '\r');

                    // Sets the owner flag only on a match and never clears it here; tryflat and
                    // goaway reset it when leaving a room.
                    if ((String)dataRow["owner"] == client.userObject.name)
                    {
                        client.userObject.owner = 1;
                        client.sendData("YOUAREOWNER");
                    }

                    //Check Rights
                    DataTable rightsTable = databaseClient.ReadDataTable("SELECT * FROM rights WHERE user = @user LIMIT 1");

                    // Reset first so a flag from the previous room does not carry over when no row
                    // is found.
                    client.userObject.rights = 0;
                    if (rightsTable != null)
                    {
                        foreach (DataRow rightsRow in rightsTable.Rows)
                        {
                            client.userObject.rights = 1;
                            client.sendData("YOUARECONTROLLER");
                        }
                    }

                    // Bound inside the loop because the model is only known from the room row.
                    databaseClient.AddParamWithValue("@model", (String)dataRow["model"]);
                    String resultMap = databaseClient.ReadString("SELECT heightmap FROM heightmap WHERE model = @model");
                    // A null heightmap throws NullReferenceException at Replace below, which this
                    // method does not catch.
                    client.userObject.roomcache = resultMap;
                    client.sendData("HEIGHTMAP" + '\r' + resultMap.Replace(" ", "\r"));
                    client.sendData("OBJECTS WORLD 0 " + (String)dataRow["model"]);

                    String list = "";

                    DataTable itemsTable = databaseClient.ReadDataTable("SELECT * FROM roomitems WHERE roomid = @gotoroom");
                    if (itemsTable != null)
                    {
                        foreach (DataRow itemRow in itemsTable.Rows)
                        {
                            // Each id is left-padded with 11 zeros plus one more per digit. Id 7
                            // has one digit and gets 12 zeros ("0000000000007"); id 42 gets 13
                            // zeros, giving 15 characters in all.
                            int itemId = (int)itemRow["id"];
                            String num = "00000000000";

                            for (int ii = 0; ii < itemId.ToString().Length; ii++)
                            {
                                num += "0";
                            }

                            // Format per item: padded id, comma, textname, then x, y, size,
                            // rotate, a literal 0.0 and rgb, space-separated, then
                            // /itemname/itemdesc/.
                            list = list + '\r' + num + (int)itemRow["id"] + "," + (String)itemRow["textname"] + " " + (int)itemRow["x"] + " " + (int)itemRow["y"] + " " + (String)itemRow["size"] + " " + (int)itemRow["rotate"] + " 0.0 " + (String)itemRow["rgb"] + " /" + (String)itemRow["itemname"] + "/" + (String)itemRow["itemdesc"] + "/";
                        }
                    }
                    client.sendData("ACTIVE_OBJECTS " + list);
                    // The same fixed ITEMS line is sent for every room.
                    client.sendData("ITEMS " + '\r' + "6663" + '\t' + "poster" + '\t' + " " + '\t' + "frontwall 6.9999,6.3500/21");

                    // Occupants are users whose stored inroom is this room, minus the user by
                    // name; each is drawn at tile 3,5 whatever their real position.
                    DataTable usersTable = databaseClient.ReadDataTable("SELECT name,figure,customData FROM users WHERE inroom = @gotoroom AND name != @user");
                    // Returning here also skips announcing this user and setting the start tile
                    // below.
                    if (usersTable == null)
                        return;

                    foreach (DataRow row in usersTable.Rows)
                    {
                        client.sendData("USERS" + '\r' + " " + (String)row["name"] + " " + row["figure"].ToString().Replace("figure=", "") + " 3 5 0 " + (String)row["customData"]);
                    }

                    // Owners and users with rights get "flatctrl useradmin/" in their STATUS
                    // lines. The order is a STATUS at 0,0,99 through sendToAll, then USERS and a
                    // STATUS at 3,5 through sendToRoom.
                    if (client.userObject.owner == 1 || client.userObject.rights == 1)
                    {
                        client.userObject.sendToAll("STATUS " + '\r' + client.userObject.name + " 0,0,99,2,2/flatctrl useradmin/mod 0/");
                        client.userObject.sendToRoom("USERS" + '\r' + " " + client.userObject.name + " " + client.userObject.figure.Replace("figure=", "") + " 3 5 0 " + client.userObject.mission);
                        client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " 3,5,0,2,2/flatctrl useradmin/mod 0/");
                    }
                    else
                    {
                        client.userObject.sendToAll("STATUS " + '\r' + client.userObject.name + " 0,0,99,2,2/mod 0/");
                        client.userObject.sendToRoom("USERS" + '\r' + " " + client.userObject.name + " " + client.userObject.figure.Replace("figure=", "") + " 3 5 0 " + client.userObject.mission);
                        client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " 3,5,0,2,2/mod 0/");
                    }

                    // Matches the 3,5 tile announced above, so move starts walking from there.
                    client.userObject.userx = 3;
                    client.userObject.usery = 5;

                }
            }
        }
        #endregion

        #region Room Interfaces


        /// <summary>
        /// Fixed acknowledgement; nothing is read or changed.
        /// </summary>
        public static void statusok(Net.TcpClient client)
        {
            client.sendData("OK");
        }

        /// <summary>
        /// Walks the user one tile at a time toward ToX,ToY, or jumps there when teleport is 1.
        /// Each step reads a one-character height for the current tile (dist) and the next tile
        /// (dist2) from roomcache row y at column x. It then broadcasts a STATUS with "mv" to the
        /// next tile, sleeps 500 ms on the calling thread and updates the position, so a five-step
        /// walk blocks for about 2.5 s. Only NullReferenceException is caught, for example a null
        /// roomcache; a target outside the heightmap throws from Split indexing or Substring and
        /// leaves the method.
        /// </summary>
        public static void move(int ToX, int ToY, Net.TcpClient client)
        {
            try
            {

                String useradmin = "";
                // Owners and users with rights get the useradmin text on every STATUS line of the
                // walk.
                if ((client.userObject.owner == 1) || (client.userObject.rights == 1))
                    useradmin = "flatctrl useradmin/";
                String dist;
                String dist2;



                // Teleport sends the old tile with the target tile's height and facing 0,0, then
                // the target tile twice with facing 2,2, all without sleeping. userz is not
                // updated on this path.
                if (client.userObject.teleport == 1)
                {
                    dist = client.userObject.roomcache.Split(' ')[ToY].Substring(ToX, 1);
                    dist2 = client.userObject.roomcache.Split(' ')[ToY].Substring(ToX, 1);

                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",0,0 /" + useradmin);
                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + ToX + "," + ToY + "," + dist2 + ",2,2/" + useradmin);
                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + ToX + "," + ToY + "," + dist2 + ",2,2/" + useradmin);

                    client.userObject.userx = ToX;
                    client.userObject.usery = ToY;
                }
                else
                {
                    // Diagonal steps run first, then straight x steps, then straight y steps, so
                    // one pass of the body always ends on the target. From 3,5 to 5,6, one
                    // diagonal step reaches 4,6, one x step reaches 5,6, and the loop exits.
                    while (((client.userObject.userx != ToX) || (client.userObject.usery != ToY)))
                    {
                        // Moonwalk takes the same path as a normal walk but shows the opposite
                        // facing on each step: codes 0 and 4, 2 and 6, 1 and 7, and 3 and 5 swap.
                        // userrx and userry still store the normal walking facing.
                        if (client.userObject.moonwalk == 1)
                        {
                            // Up-left diagonal: shows facing 1 while storing 7, the code a normal
                            // walk uses for this direction.
                            while ((client.userObject.userx > ToX && client.userObject.usery > ToY))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);

                                // The same STATUS line with "dance/" added after the useradmin
                                // text when the dance flag is set.
                                if (client.userObject.dance == 1)
	                            	client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",1,1/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
	                            else
	                            	client.userObject.sendToRoom("STATUS "  + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",1,1/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                // The wait happens before the position is updated, so the
                                // broadcast shows the step 500 ms ahead of the stored state.
                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 7;
                                client.userObject.userry = 7;
                            }

                            // x down, y up: shows facing 3 and stores 5.
                            while ((client.userObject.userx > ToX && client.userObject.usery < ToY))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);

                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",3,3/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",3,3/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 5;
                                client.userObject.userry = 5;
                            }

                            // x up, y down: shows facing 7 and stores 1.
                            while ((client.userObject.userx < ToX && client.userObject.usery > ToY))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",7,7/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",7,7/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 1;
                                client.userObject.userry = 1;
                            }
                            // Both up: shows facing 5 and stores 3.
                            while ((client.userObject.userx < ToX && client.userObject.usery < ToY))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",5,5/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",5,5/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 3;
                                client.userObject.userry = 3;
                            }

                            // Straight x steps keep y and read both heights from the same row;
                            // shows facing 2 and stores 6.
                            while ((client.userObject.userx > ToX))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",2,2/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",2,2/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 6;
                                client.userObject.userry = 6;
                            }

                            // x up: shows facing 6 and stores 2.
                            while ((client.userObject.userx < ToX))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",6,6/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",6,6/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin);


                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 2;
                                client.userObject.userry = 2;
                            }

                            // Straight y steps keep x; y down shows facing 4 and stores 0.
                            while ((client.userObject.usery > ToY))
                            {
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(client.userObject.userx, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",4,4/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",4,4/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin);


                                Thread.Sleep(500);
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 0;
                                client.userObject.userry = 0;
                            }

                            // y up: shows facing 0 and stores 4.
                            while ((client.userObject.usery < ToY))
                            {
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(client.userObject.userx, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",0,0/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",0,0/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 4;
                                client.userObject.userry = 4;
                            }
                            // Converts the stored facing with the same swap used on each step, so
                            // the resting STATUS keeps the moonwalk look; a stored 7 becomes 1.
                            int moonwalkrx = 0;
                            int moonwalkry = 0;
                            if (client.userObject.userrx == 0)
                            {
                                moonwalkrx = 4;
                            }
                            if (client.userObject.userrx == 1)
                            {
                                moonwalkrx = 7;
                            }
                            if (client.userObject.userrx == 2)
                            {
                                moonwalkrx = 6;
                            }
                            if (client.userObject.userrx == 3)
                            {
                                moonwalkrx = 5;
                            }
                            if (client.userObject.userrx == 5)
                            {
                                moonwalkrx = 3;
                            }
                            if (client.userObject.userrx == 6)
                            {
                                moonwalkrx = 2;
                            }
                            if (client.userObject.userrx == 7)
                            {
                                moonwalkrx = 1;
                            }
                            if (client.userObject.userrx == 4)
                            {
                                moonwalkrx = 0;
                            }
                            if (client.userObject.userry == 0)
                            {
                                moonwalkry = 4;
                            }
                            if (client.userObject.userry == 1)
                            {
                                moonwalkry = 7;
                            }
                            if (client.userObject.userry == 2)
                            {
                                moonwalkry = 6;
                            }
                            if (client.userObject.userry == 3)
                            {
                                moonwalkry = 5;
                            }
                            if (client.userObject.userry == 5)
                            {
                                moonwalkry = 3;
                            }
                            if (client.userObject.userry == 6)
                            {
                                moonwalkry = 2;
                            }
                            if (client.userObject.userry == 7)
                            {
                                moonwalkry = 1;
                            }
                            if (client.userObject.userry == 4)
                            {
                                moonwalkry = 0;
                            }
                            // Resting STATUS: position, last height and converted facing, with no
                            // "mv" part.
                            if (client.userObject.dance == 1)
                                client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + "," + moonwalkrx + "," + moonwalkry + "/" + useradmin + "dance/");
                            else
                                client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + "," + moonwalkrx + "," + moonwalkry + "/" + useradmin);

                        }
                        else
                        {
                            // Normal walk directions: x and y both down give facing 7, x down and
                            // y up 5, x up and y down 1, both up 3, x down alone 6, x up alone 2,
                            // y down alone 0, y up alone 4. The stored facing equals the one
                            // shown.
                            while ((client.userObject.userx > ToX && client.userObject.usery > ToY))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);

                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",7,7/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",7,7/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 7;
                                client.userObject.userry = 7;
                            }

                            // x down, y up: facing 5.
                            while ((client.userObject.userx > ToX && client.userObject.usery < ToY))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);

                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",5,5/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",5,5/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);
         

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 5;
                                client.userObject.userry = 5;
                            }

                            // x up, y down: facing 1.
                            while ((client.userObject.userx < ToX && client.userObject.usery > ToY))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",1,1/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",1,1/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);
                                

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 1;
                                client.userObject.userry = 1;
                            }
                            // Both up: facing 3.
                            while ((client.userObject.userx < ToX && client.userObject.usery < ToY))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",3,3/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",3,3/mv " + ToX2 + "," + ToY2 + "," + dist2 + "/" + useradmin);
                        

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 3;
                                client.userObject.userry = 3;
                            }

                            // Straight x steps read both heights from row usery; x down gives
                            // facing 6.
                            while ((client.userObject.userx > ToX))
                            {
                                int ToX2 = client.userObject.userx - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",6,6/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",6,6/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 6;
                                client.userObject.userry = 6;
                            }

                            // x up: facing 2.
                            while ((client.userObject.userx < ToX))
                            {
                                int ToX2 = client.userObject.userx + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(ToX2, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",2,2/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",2,2/mv " + ToX2 + "," + client.userObject.usery + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.userx = ToX2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 2;
                                client.userObject.userry = 2;
                            }

                            // y down: facing 0.
                            while ((client.userObject.usery > ToY))
                            {
                                int ToY2 = client.userObject.usery - 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(client.userObject.userx, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",0,0/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",0,0/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin);


                                Thread.Sleep(500);
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 0;
                                client.userObject.userry = 0;
                            }

                            // y up: facing 4.
                            while ((client.userObject.usery < ToY))
                            {
                                int ToY2 = client.userObject.usery + 1;
                                dist = client.userObject.roomcache.Split(' ')[client.userObject.usery].Substring(client.userObject.userx, 1);
                                dist2 = client.userObject.roomcache.Split(' ')[ToY2].Substring(client.userObject.userx, 1);
                                if (client.userObject.dance == 1)
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",4,4/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin + "dance/");
                                else
                                    client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + dist + ",4,4/mv " + client.userObject.userx + "," + ToY2 + "," + dist2 + "/" + useradmin);

                                Thread.Sleep(500);
                                client.userObject.usery = ToY2;
                                client.userObject.userz = dist2;
                                client.userObject.userrx = 4;
                                client.userObject.userry = 4;
                            }
                            // Resting STATUS with the last stored facing. When the user is already
                            // on the target the outer loop never runs and nothing is sent.
                            if (client.userObject.dance == 1)
                                client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + "," + client.userObject.userrx + "," + client.userObject.userry + "/" + useradmin + "dance/");
                            else
                                client.userObject.sendToRoom("STATUS " + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + "," + client.userObject.userrx + "," + client.userObject.userry + "/" + useradmin);


                        }
                    }
                }
            }
            catch (NullReferenceException)
            { }
        }

        /// <summary>
        /// Turns the user toward a tile without moving, using the same facing codes as a normal
        /// walk. Diagonals are tested before straight directions, and a target equal to the current
        /// tile matches no branch and sends nothing. Only the owner flag adds useradmin here; the
        /// rights flag is not checked.
        /// </summary>
        public static void lookto(int ToX, int ToY, Net.TcpClient client)
        {
            string useradmin = "";
            if (client.userObject.owner == 1)
            {
                useradmin = "flatctrl useradmin/";
            }
            if (client.userObject.userx > ToX && client.userObject.usery > ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",7,7/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",7,7/" + useradmin);

                client.userObject.userrx = 7;
                client.userObject.userry = 7;
            }
            else if (client.userObject.userx > ToX && client.userObject.usery < ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",5,5/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",5,5/" + useradmin);

                client.userObject.userrx = 5;
                client.userObject.userry = 5;
            }
            else if (client.userObject.userx < ToX && client.userObject.usery > ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",1,1/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",1,1/" + useradmin);

                client.userObject.userrx = 1;
                client.userObject.userry = 1;
            }
            else if (client.userObject.userx < ToX && client.userObject.usery < ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",3,3/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",3,3/" + useradmin);

                client.userObject.userrx = 3;
                client.userObject.userry = 3;
            }
            else if (client.userObject.userx > ToX)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",6,6/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",6,6/" + useradmin);

                client.userObject.userrx = 6;
                client.userObject.userry = 6;

            }
            else if (client.userObject.userx < ToX)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",2,2/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",2,2/" + useradmin);

                client.userObject.userrx = 2;
                client.userObject.userry = 2;
            }
            else if (client.userObject.usery > ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",0,0/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",0,0/" + useradmin);

                client.userObject.userrx = 0;
                client.userObject.userry = 0;

            }
            else if (client.userObject.usery < ToY)
            {
                if (client.userObject.dance == 1)
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",4,4/" + useradmin + "dance/");
                else
                    client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + "," + client.userObject.userz + ",4,4/" + useradmin);

                client.userObject.userrx = 4;
                client.userObject.userry = 4;

            }
        }
        #endregion

        public static void goaway(Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                client.sendData("STATUS " + '\r' + client.userObject.name + " 0,0,99,2,2/mod 0/");
                client.userObject.userx = 0;
                client.userObject.usery = 0;
                client.userObject.dance = 0;

                //Query
                if (client.userObject.inroom != 0)
                {
                    databaseClient.AddParamWithValue("@inroom", client.userObject.inroom);
                    databaseClient.ExecuteQuery("UPDATE users SET inroom = 0 WHERE id = " + client.userObject.uid);
                    databaseClient.ExecuteQuery("UPDATE rooms SET inroom = inroom - 1 WHERE id = @inroom");
                    client.userObject.inroom = 0;
                    client.userObject.owner = 0;
                }

                client.Disconnect();
            }
        }

        /// <summary>
        /// Broadcasts the dance status with height fixed at 0 and facing 2,2, then sets the flag
        /// that makes move and lookto append "dance/".
        /// </summary>
        public static void dance(Net.TcpClient client)
        {
            client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + ",0,2,2/dance/");
            client.userObject.dance = 1;
        }

        /// <summary>
        /// Only the type "DANCE" is handled; any other value does nothing.
        /// </summary>
        public static void stop(string type, Net.TcpClient client)
        {
            if (type == "DANCE")
            {
                client.userObject.sendToRoom("STATUS" + '\r' + client.userObject.name + " " + client.userObject.userx + "," + client.userObject.usery + ",0,2,2/");
                client.userObject.dance = 0;
            }
        }

        /// <summary>
        /// For a catalogue row found by shortname, sends ORDERINFO with "longname/price/" on one
        /// line and the price alone on the next. No row sends nothing.
        /// </summary>
        public static void getorderinfo(String shortname, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@shortname", shortname);
                DataTable dataTable = databaseClient.ReadDataTable("SELECT longname,price FROM catalogue WHERE shortname = @shortname LIMIT 1");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        client.sendData("ORDERINFO" + '\r' + (String)dataRow["longname"] + "/" + (int)dataRow["price"] + "/" + '\r' + (int)dataRow["price"]);
                    }
                }
            }
        }

        /// <summary>
        /// Pages through the user's items eleven at a time using MySQL's LIMIT offset,count. "new"
        /// sends rows 0 to 10 and sets handcache to 11; each "next" sends eleven rows from
        /// handcache and adds 11, so the second page is rows 11 to 21 and handcache becomes 22. Any
        /// other info value sends nothing.
        /// </summary>
        public static void getstrip(string info, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);

                //new
                if (info == "new")
                {
                    String output = "";
                    DataTable dataTable = databaseClient.ReadDataTable("SELECT id,textname,itemname,itemdesc FROM useritems WHERE user = @user LIMIT 0,11");
                    if (dataTable != null)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {

                            // One line per item:
                            // BLSI;id;0;S;id;textname;itemname;itemdesc;1;1;0,0,0/ followed by a
                            // carriage return.
                            output = output + "BLSI;" + (int)dataRow["id"] + ";0;S;" + (int)dataRow["id"] + ";" + (String)dataRow["textname"] + ";" + (String)dataRow["itemname"] + ";" + (String)dataRow["itemdesc"] + ";1;1;0,0,0/" + '\r';
                        }
                    }
                    client.userObject.handcache = 11;
                    client.sendData("STRIPINFO" + '\r' + output);
                }

                //next
                if (info == "next")
                {
                    String output = "";
                    // Computed before the query but stored after it, so the query uses the old
                    // offset.
                    int newvalue = client.userObject.handcache + 11;

                    // The offset is an int from userObject, so the LIMIT text is always a number;
                    // past the last item the page is empty and STRIPINFO carries no lines.
                    DataTable dataTable = databaseClient.ReadDataTable("SELECT id,textname,itemname,itemdesc FROM useritems WHERE user = @user LIMIT " + client.userObject.handcache + ",11");
                    if (dataTable != null)
                    {
                        foreach (DataRow dataRow in dataTable.Rows)
                        {

                            output = output + "BLSI;" + (int)dataRow["id"] + ";0;S;" + (int)dataRow["id"] + ";" + (String)dataRow["textname"] + ";" + (String)dataRow["itemname"] + ";" + (String)dataRow["itemdesc"] + ";1;1;0,0,0/" + '\r';
                        }
                    }
                    client.userObject.handcache = newvalue;
                    client.sendData("STRIPINFO" + '\r' + output);
                }
            }
        }

        /// <summary>
        /// Looks up the catalogue row by its long name and copies its fields into a new useritems
        /// row for this user. The price is read from that row and subtracted from both the stored
        /// and cached credits. A name with no catalogue row does nothing and sends nothing.
        /// </summary>
        public static void purchase(string longname, string credits, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@furnilongname", longname);

                //Get furni info
                DataRow row = databaseClient.ReadDataRow("SELECT * FROM catalogue WHERE longname = @furnilongname LIMIT 1");
                if (row != null)
                {
                    // Writes the bought item's long name to the console.
                    Console.WriteLine((String)row["longname"]);
                    //Query
                    databaseClient.AddParamWithValue("@user", client.userObject.name);
                    databaseClient.AddParamWithValue("@longname", (String)row["longname"]);
                    databaseClient.AddParamWithValue("@itemname", (String)row["itemname"]);
                    databaseClient.AddParamWithValue("@itemdesc", (String)row["itemdesc"]);
                    databaseClient.AddParamWithValue("@rgb", (String)row["rgb"]);
                    databaseClient.AddParamWithValue("@size", (String)row["size"]);
                    databaseClient.AddParamWithValue("@shortname", (String)row["shortname"]);
                    databaseClient.AddParamWithValue("@credits", ((int)row["price"]).ToString());

                    // The values are in the table's column order, with NULL first.
                    databaseClient.ExecuteQuery("INSERT INTO useritems VALUES (NULL, @user, @longname, @itemname, @itemdesc, @rgb, @size, @shortname)");
                    databaseClient.ExecuteQuery("UPDATE users SET credits = credits - @credits WHERE id = " + client.userObject.uid);

                    // Keeps the cached balance, which getcredits reports, in step with the
                    // database update above.
                    client.userObject.credits = client.userObject.credits - (int)row["price"];
                    client.sendData("SYSTEMBROADCAST" + '\r' + "Buying successful !");
                }
            }
        }

        /// <summary>
        /// Inserts a room owned by the current user with the given name, model and door. The
        /// remaining columns get the fixed literals shown, and no reply is sent.
        /// </summary>
        public static void createflat(string name, string model, string door, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.AddParamWithValue("@name", name);
                databaseClient.AddParamWithValue("@model", model);
                databaseClient.AddParamWithValue("@door", door);

                databaseClient.ExecuteQuery("INSERT INTO rooms VALUES (NULL, @name, '', @user, 'floor1', '0', @model, @door, '', '100', '100')");
            }
        }

        /// <summary>
        /// Stores a pending request from this user to touser with accept 0; no reply and no check
        /// for an existing request.
        /// </summary>
        public static void messenger_requestbuddy(String touser, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.AddParamWithValue("@touser", touser);

                databaseClient.ExecuteQuery("INSERT INTO buddy VALUES (NULL, @user, @touser, 0)");
            }
        }

        /// <summary>
        /// Marks the pending request from fromuser to this user as accepted, then sends the full
        /// buddy list. fromuser is a LIKE pattern, so wildcards in it can accept several requests
        /// at once. In SQL AND binds tighter than OR, so the list query returns accepted rows where
        /// this user is either side.
        /// </summary>
        public static void messenger_acceptbuddy(String fromuser, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.AddParamWithValue("@fromuser", fromuser);

                databaseClient.ExecuteQuery("UPDATE buddy SET accept = 1 WHERE from_user LIKE @fromuser AND to_user = @user AND accept = 0");
                String output = "";
                DataTable dataTable = databaseClient.ReadDataTable("SELECT from_user,to_user FROM buddy WHERE to_user = @user AND accept = 1 OR from_user = @user AND accept = 1");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        String tobuddy = "";
                        // Each row names the other party: from_user unless that is this user,
                        // otherwise to_user. The comparison is by string value.
                        if ((String)dataRow["from_user"] != client.userObject.name)
                        {
                            tobuddy = (String)dataRow["from_user"];
                        }
                        else
                        {
                            tobuddy = (String)dataRow["to_user"];
                        }

                        // Each buddy adds a carriage return, "1 ", the name, " UNKNOW" and another
                        // carriage return; no buddies sends just BUDDYLIST.
                        output = output + '\r' + "1 " + tobuddy + " UNKNOW" + '\r';
                    }
                }
                client.sendData("BUDDYLIST" + output);
            }
        }

        /// <summary>
        /// Deletes only pending requests, so an accepted buddy row is left in place.
        /// </summary>
        public static void messenger_declinebuddy(String fromuser, Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                databaseClient.AddParamWithValue("@fromuser", fromuser);

                databaseClient.ExecuteQuery("DELETE FROM buddy WHERE from_user LIKE @fromuser AND to_user = @user AND accept = 0");
            }
        }

        /// <summary>
        /// Sends the same BUDDYLIST as messenger_acceptbuddy without changing any request. Here the
        /// user's name is matched with LIKE on both sides, so a name with SQL wildcard characters
        /// can match other users' rows.
        /// </summary>
        public static void messengerinit(Net.TcpClient client)
        {
            using (DatabaseClient databaseClient = IonEnvironment.getDatabase().GetClient())
            {
                databaseClient.AddParamWithValue("@user", client.userObject.name);
                String output = "";
                DataTable dataTable = databaseClient.ReadDataTable("SELECT from_user,to_user FROM buddy WHERE to_user LIKE @user AND accept = 1 OR from_user LIKE @user AND accept = 1");
                if (dataTable != null)
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        String tobuddy = "";

                        if ((String)dataRow["from_user"] != client.userObject.name)
                        {
                            tobuddy = (String)dataRow["from_user"];
                        }
                        else
                        {
                            tobuddy = (String)dataRow["to_user"];
                        }

                        output = output + '\r' + "1 " + tobuddy + " UNKNOW" + '\r';
                    }
                }
                client.sendData("BUDDYLIST" + output);
            }
        }
    }
}
