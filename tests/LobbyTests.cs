/*
 * Drives lobby requests over a logged-in socket. It checks both the reply text and the database
 * rows the requests read or change. The requests covered are user info, wallet, name approval, the
 * public room list, profile updates, member lookup, flat creation, search and deletion, and
 * favourite rooms.
 */
using System.Data;
using Xunit;

namespace Ion.Tests
{
    public class LobbyTests : ServerTest
    {
        [Fact]
        public void UserInfoWalletNameCheckAndFlatInfo()
        {
            string name = NewUser();
            using (Client client = LoggedIn(name))
            {
                client.Send("INFORETRIEVE " + name + " pw");
                // The figure field repeats the stored value, which itself begins with figure=.
                Assert.StartsWith("USEROBJECT\rname=" + name + "\remail=\rfigure=figure=hd-1\r", client.Next());
                client.Send("GETCREDITS");
                // GETCREDITS answers with three packets: the balance of 100 that NewUser gave,
                // then the two messenger packets.
                Assert.Equal(new[] { "WALLETBALANCE\r100", "MESSENGERSMSACCOUNT\rnoaccount", "MESSENGERREADY \r" }, client.Sync());
                client.Send("APPROVENAME x");
                // The name x is refused with BADNAME.
                Assert.Equal("BADNAME", client.Next());
                client.Send("GETFLATINFO");
                Assert.Equal("SETFLATINFO\r/1/", client.Next());
            }
        }

        [Fact]
        public void InitUnitListenerListsThePublicRooms()
        {
            using (Client client = LoggedIn(NewUser()))
            {
                client.Send("INITUNITLISTENER");
                // The public room list is a single reply, with entries joined by a tab and ended
                // by a carriage return.
                Assert.Equal("ALLUNITS\rLobby,0,50,127.0.0.1/127.0.0.1,91,Lobby\tlobby_a,0,50,lobby_a\r", client.Next());
            }
        }

        [Fact]
        public void UpdateChangesTheUsersRow()
        {
            string name = NewUser();
            using (Client client = LoggedIn(name))
            {
                // UPDATE carries key=value pairs split by carriage returns. Sync makes sure the
                // packet was handled before the row is read.
                client.Send("UPDATE name=" + name + "\rpassword=pw2\remail=a@b.c\rfigure=hd-9\rdirectMail=1\rbirthday=02.02.1990\rphonenumber=555\rcustomData=motto\rhad_read_agreement=1\rsex=Female\rcountry=FI");
                client.Sync();
            }
            DataRow row = Sql("SELECT * FROM users WHERE name = @p0", name).Rows[0];
            // had_read_agreement comes back as the number 1; the other checked columns hold the
            // strings that were sent.
            Assert.Equal(new object[] { "pw2", "a@b.c", "hd-9", "02.02.1990", "555", "motto", 1, "Female", "FI" },
                new[] { row["password"], row["email"], row["figure"], row["birthday"], row["phonenumber"], row["customData"], row["had_read_agreement"], row["sex"], row["country"] });
        }

        [Fact]
        public void UinfoMatchGivesMemberInfo()
        {
            string name = NewUser();
            using (Client client = LoggedIn(NewUser()))
            {
                NewRoom(name);
                client.Send("UINFO_MATCH /" + name);
                // The reply carries the name and the hi and hd-1 values that NewUser stored.
                Assert.Equal("MEMBERINFO MESSENGER\r" + name + "\rhi\r\r0\rhd-1Male", client.Next());
            }
        }

        [Fact]
        public void CreatedFlatIsFoundThenDeleted()
        {
            string name = NewUser();
            using (Client client = LoggedIn(name))
            {
                client.Send("CREATEFLAT /first floor/den of " + name + "/model_a/closed");
                client.Sync();
                // The new flat's id is read from the database, because the CREATEFLAT reply is
                // discarded by Sync.
                int room = (int)Sql("SELECT id FROM rooms WHERE owner = @p0", name).Rows[0][0];
                // listed is the flat's line as the searches return it: id, name, owner, closed
                // state and floor.
                string listed = "\r" + room + "/den of " + name + "/" + name + "/closed//floor1/";
                client.Send("SEARCHFLATFORUSER /" + name);
                // Searching by owner and by name must give the same reply, with the same address,
                // port and a count of 0 after the listed part.
                Assert.Equal("BUSY_FLAT_RESULTS 1" + listed + "203.0.113.10/203.0.113.10/37120/0/null/", client.Next());
                client.Send("SEARCHFLAT /den of " + name);
                Assert.Equal("BUSY_FLAT_RESULTS 1" + listed + "203.0.113.10/203.0.113.10/37120/0/null/", client.Next());
                // With inroom set to 1000, SEARCHBUSYFLATS lists this flat first, with a different
                // address and port and the count 1000.
                Sql("UPDATE rooms SET inroom = 1000 WHERE id = @p0", room);
                client.Send("SEARCHBUSYFLATS");
                Assert.StartsWith("BUSY_FLAT_RESULTS 1" + listed + "127.0.0.1/127.0.0.1/91/1000/null/\r", client.Next());
                using (Client other = LoggedIn(NewUser()))
                {
                    // Another user's DELETEFLAT leaves the room in place, as the single row
                    // checked below shows.
                    other.Send("DELETEFLAT /" + room);
                    other.Sync();
                }
                Assert.Single(Sql("SELECT id FROM rooms WHERE id = @p0", room).Rows);
                client.Send("DELETEFLAT /" + room);
                client.Sync();
                client.Send("SEARCHFLATFORUSER /" + name);
                // After the owner deletes the flat, the search gives only the header and no flat
                // lines.
                Assert.Equal("BUSY_FLAT_RESULTS 1", client.Next());
            }
        }

        [Fact]
        public void FavouriteRoomsAreAddedListedAndDeleted()
        {
            string name = NewUser(), other = NewUser();
            int room = NewRoom(NewUser());
            // Another user's favourite of the same room must survive this user's add and delete.
            Sql("INSERT INTO favrooms VALUES (NULL, @p0, @p1)", other, room);
            using (Client client = LoggedIn(name))
            {
                client.Send("ADD_FAVORITE_ROOM " + room);
                client.Sync();
                client.Send("GET_FAVORITE_ROOMS " + name);
                Assert.StartsWith("BUSY_FLAT_RESULTS 1\r" + room + "/flat of ", client.Next());
                client.Send("DEL_FAVORITE_ROOM " + room);
                client.Sync();
                client.Send("GET_FAVORITE_ROOMS " + name);
                Assert.Equal("BUSY_FLAT_RESULTS 1", client.Next());
            }
            Assert.Single(Sql("SELECT id FROM favrooms WHERE user = @p0", other).Rows);
        }
    }
}
