/*
 * Holds one user's account fields, room position and state, and the TCP client used to reach them.
 * The send methods walk the shared Handler.clientObjects collection to deliver text by room and
 * server, to everyone, or to one name, and remove() takes the user out of it.
 */
namespace Ion.Users
{
    // << client class >>
    class UserObject
    {

        public int uid;
        public string name;
        public string pass;
        public string email = "@";
        public string figure;
        public string birthday = "01.01.1990";
        public string phonenumber = "";
        public string mission = "";
        public string sex = "Male";
        public string country = "";
        public int rank = 0;
        public string badge = "0";
        public int credits = 0;
        public int had_read_agreement = 1;
        public int has_special_rights = 0;

        public int server = 0;
        public int owner = 0;

        public int rights = 0;
        public int dance = 0;
        public int moonwalk = 0;
        public int teleport = 0;

        public int userx;
        public int usery;
        public string userz;
        public int userrx;
        public int userry;

        public int inroom;
        public int handcache;
        public string roomcache;

        public Ion.Net.TcpClient tcpClient = null;

        // << constructor >>
        public UserObject(int _uid, string _name, string _pass,
            int _credits, string _email, string _figure, string _mission,
            string _sex, int _rank, string _badge, Ion.Net.TcpClient _tcpClient)
        {
            uid = _uid;
            name = _name;
            pass = _pass;
            credits = _credits;
            email = _email;
            figure = _figure;
            mission = _mission;
            sex = _sex;
            rank = _rank;
            // Any positive rank marks the user as having special rights, while rank 0 or below
            // keeps the default of 0.
            if (_rank > 0)
                has_special_rights = 1;
            badge = _badge;
            tcpClient = _tcpClient;
        }

        // << destructor (disconnect) >>
        public void remove()
        {
            // The shared list is locked before removal so other code that locks on it does not see
            // it change mid-update, and the client reference is cleared afterward.
            lock (Handler.clientObjects) Handler.clientObjects.Remove(this);
            tcpClient = null;
        }

        public override string ToString()
        {
            return "0";
        }

        public string ToPrivate()
        {
            return "1";
        }

        // << returns my info in a string format for a public room >>
        public string toPublicRoom()
        {
            // Strips the figure= prefix and inserts fixed values, so name alice, figure figure=abc
            // and mission hi yield alice abc 3 5 0 hi.
            return (name + " " + figure.Replace("figure=", "") + " " + "3 5 0 " + mission);
        }

        // << sends data to everyone in the same room on the same server with me >>
        public void sendToRoom(string data)
        {
            foreach (UserObject userRoot in Handler.clientObjects)
            {
                // Both room and server must match, so equal room numbers on different servers stay
                // apart, and the sender itself also receives the data.
                if (userRoot.inroom == inroom && userRoot.server == server)
                {
                    userRoot.tcpClient.sendData(data);
                }
            }
        }

        // << sends data to everyone on hotel >>
        public void sendToAll(string data)
        {
            foreach (UserObject userRoot in Handler.clientObjects)
            {
                userRoot.tcpClient.sendData(data);
            }
        }

        // << sends data to certain user by name >>
        public void sendToUser(string data, string uname)
        {
            foreach (UserObject userRoot in Handler.clientObjects)
			{
				// Both sides are lowercased, so the match ignores case, and every user with that
				// name is sent the data.
				if (userRoot.name.ToLower() == uname.ToLower())
				{
					userRoot.tcpClient.sendData(data);
				}
            }
        }
    }
}
