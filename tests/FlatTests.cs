/*
 * Exercises flat entry and presence. TRYFLAT admits the owner, a rank-one user, anyone into an
 * unlocked flat and anyone with the right password. GOTOFLAT sends the room's description,
 * properties, heightmap, objects and status in a fixed order. MOVE, LOOKTO, DANCE and GOAWAY
 * produce status lines, and the rooms and users inroom columns follow who got in and left.
 */
using System.Collections.Generic;
using Xunit;

namespace Ion.Tests
{
    public class FlatTests : ServerTest
    {
        [Fact]
        public void TryFlatLetsInOwnerSpecialRightsAndRightPasswordOnly()
        {
            string owner = NewUser();
            int open = NewRoom(owner);
            int locked = NewRoom(owner, "sesame");
            // Each entry is "user /room/password". It is split at the space into the name to log
            // in and the TRYFLAT argument. The first two entries try the locked flat with a wrong
            // password.
            string[] tries = { owner + " /" + locked + "/x", NewUser(1) + " /" + locked + "/x", NewUser() + " /" + open + "/", NewUser() + " /" + locked + "/sesame" };
            foreach (string knock in tries)
                using (Client client = LoggedIn(knock.Split(' ')[0]))
                {
                    client.Send("TRYFLAT " + knock.Split(' ')[1]);
                    Assert.Equal(new[] { "FLAT_LETIN" }, client.Sync());
                }
            string refused = NewUser();
            // Both a wrong and an empty password get the connection closed, so Next returns null
            // instead of a reply.
            foreach (string knock in new[] { "/wrong", "" })
                using (Client client = LoggedIn(refused))
                {
                    client.Send("TRYFLAT /" + locked + knock);
                    Assert.Null(client.Next());
                }
            // Only the three let in were counted.
            Assert.Equal(3, Sql("SELECT inroom FROM rooms WHERE id = @p0", locked).Rows[0][0]);
            // The refused user's own inroom stays 0 after both attempts.
            Assert.Equal(0, Sql("SELECT inroom FROM users WHERE name = @p0", refused).Rows[0][0]);
        }

        [Fact]
        public void GotoFlatShowsTheRoomAskedFor()
        {
            string owner = NewUser(), guest = NewUser();
            NewRoom(guest);
            int room = NewRoom(owner);
            // This item row must come back right after the world objects line, its reply ending
            // with the fields stored here.
            Sql("INSERT INTO roomitems VALUES (NULL, @p0, 'chair_wood', 4, 6, '1 1', 2, '0,0,0', 'Chair', 'A wooden chair')", room);
            using (Client client = LoggedIn(owner))
            using (Client other = LoggedIn(guest))
            {
                client.Send("TRYFLAT /" + room + "/");
                client.Expect("FLAT_LETIN");
                client.Send("GOTOFLAT /" + room);
                // For the owner the replies come in this exact order: wallpaper 201 and floor 301
                // as set by NewRoom, then YOUAREOWNER.
                Assert.Equal("ROOM_READY\rdesc of " + owner, client.Next());
                Assert.Equal("FLATPROPERTY\rwallpaper/201\r", client.Next());
                Assert.Equal("FLATPROPERTY\rfloor/301\r", client.Next());
                Assert.Equal("YOUAREOWNER", client.Next());
                Assert.StartsWith("HEIGHTMAP\r0000000000\r", client.Next());
                Assert.Equal("OBJECTS WORLD 0 model_a", client.Next());
                Assert.EndsWith(",chair_wood 4 6 1 1 2 0.0 0,0,0 /Chair/A wooden chair/", client.Next());
                Assert.StartsWith("ITEMS", client.Next());
                // Expect skips the replies up to the first STATUS, which for the owner carries
                // flatctrl useradmin.
                Assert.Equal("STATUS \r" + owner + " 0,0,99,2,2/flatctrl useradmin/mod 0/", client.Expect("STATUS"));

                other.Send("TRYFLAT /" + room + "/");
                other.Expect("FLAT_LETIN");
                other.Send("GOTOFLAT /" + room);
                // The guest's replies are gathered into one list. Only the first is checked by
                // position; the rest are checked for what they contain, including the owner
                // already present in USERS.
                List<string> replies = other.Sync();
                Assert.Equal("ROOM_READY\rdesc of " + owner, replies[0]);
                Assert.DoesNotContain("YOUAREOWNER", replies);
                Assert.Contains("USERS\r " + owner + " hd-1 3 5 0 hi", replies);
            }
        }
    
        [Fact]
        public void WalkLookAndDanceSendStatus()
        {
            string name = NewUser();
            using (Client client = LoggedIn(name, true))
            {
                client.Send("MOVE 13 26");
                // A one-tile MOVE gives two status lines: one at the start with mv to the target,
                // then one at the target.
                Assert.Equal("STATUS \r" + name + " 12,27,0,1,1/mv 13,26,0/", client.Next());
                Assert.Equal("STATUS \r" + name + " 13,26,0,1,1/", client.Next());
                client.Send("LOOKTO 12 26");
                // LOOKTO changes only the last two values, here to 6,6. These replies have no
                // space after STATUS, unlike the MOVE ones.
                Assert.Equal("STATUS\r" + name + " 13,26,0,6,6/", client.Next());
                client.Send("DANCE");
                // DANCE sets those values to 2,2 and adds dance/; STOP DANCE removes only the
                // dance part.
                Assert.Equal("STATUS\r" + name + " 13,26,0,2,2/dance/", client.Next());
                client.Send("STOP DANCE");
                Assert.Equal("STATUS\r" + name + " 13,26,0,2,2/", client.Next());
            }
        }

        [Fact]
        public void GoAwayLowersTheCountsAndDisconnects()
        {
            string name = NewUser();
            int room = NewRoom(name);
            using (Client client = LoggedIn(name))
            {
                client.Send("TRYFLAT /" + room + "/");
                client.Expect("FLAT_LETIN");
                // Entering the flat raises its inroom to 1.
                Assert.Equal(1, Sql("SELECT inroom FROM rooms WHERE id = @p0", room).Rows[0][0]);
                client.Send("GOAWAY");
                // GOAWAY sends one last status, then the server closes the socket, which Next
                // reports as null.
                Assert.Equal("STATUS \r" + name + " 0,0,99,2,2/mod 0/", client.Next());
                Assert.Null(client.Next());
            }
            // Once the client is gone, both the room's and the user's inroom are back to 0.
            Assert.Equal(0, Sql("SELECT inroom FROM rooms WHERE id = @p0", room).Rows[0][0]);
            Assert.Equal(0, Sql("SELECT inroom FROM users WHERE name = @p0", name).Rows[0][0]);
        }
    }
}
