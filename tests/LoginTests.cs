/*
 * Tests the handshake and login. HELLO comes on connect, and the key is sent only for a known
 * client version. LOGIN with 0 gives the lobby, and a wrong password is refused. Closed or reset
 * clients are removed, packets are framed by their length, and some packets are ignored.
 */
using System.Linq;
using Ion.Users;
using Xunit;

namespace Ion.Tests
{
    public class LoginTests : ServerTest
    {
        [Fact]
        public void ConnectGivesHelloAndKnownVersionsGetTheKey()
        {
            using (Client client = new Client())
            {
                Assert.Equal("HELLO\r", client.Next());
                // client001 gets no reply; client002 gets ENCRYPTION_OFF and the key.
                client.Send("VERSIONCHECK client001");
                Assert.Empty(client.Sync());
                client.Send("VERSIONCHECK client002");
                Assert.Equal(new[] { "ENCRYPTION_OFF", "SECRET_KEY\r1337" }, client.Sync());
            }
        }

        [Fact]
        public void LoginWithZeroGivesTheLobby()
        {
            string name = NewUser();
            using (Client client = new Client())
            {
                client.Expect("HELLO");
                client.Send("LOGIN " + name + " pw 0");
                // The trailing 0 on LOGIN brings the lobby world, heightmap, user list and the
                // user's status at 12,27.
                Assert.StartsWith("OBJECTS WORLD 0 lobby_a", client.Next());
                Assert.StartsWith("HEIGHTMAP\r0", client.Next());
                Assert.Equal("USERS\r " + name + " hd-1 3 5 0 hi", client.Next());
                Assert.Equal("STATUS \r" + name + " 12,27,1,0,0/mod 0/", client.Next());
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            string name = NewUser();
            using (Client client = new Client())
            {
                client.Expect("HELLO");
                client.Send("LOGIN " + name + " nope 0");
                // Only the error comes back before OK.
                Assert.Equal(new[] { "ERROR: login incorrect" }, client.Sync());
            }
        }

        [Fact]
        public void ClosedOrResetClientIsRemovedWithItsUser()
        {
            string closing = NewUser(), resetting = NewUser();
            // One client closes in order and one with a reset. Afterwards the listener must be
            // empty and the user list must hold neither name.
            LoggedIn(closing, true).Dispose();
            LoggedIn(resetting, true).Reset();
            Assert.True(NoClientsLeft());
            Assert.DoesNotContain(Handler.clientObjects, user => user.name == closing || user.name == resetting);
        }
    
        [Fact]
        public void AcceptedUnknownAndBrokenPackets()
        {
            using (Client client = new Client())
            {
                client.Expect("HELLO");
                // Each of these, including the unknown BOGUS, is taken with no reply.
                foreach (string packet in new[] { "KEYENCRYPTED x", "CLIENTIP 10.0.0.1", "UNIQUEMACHINEID x", "GETADFORME x", "BOGUS" })
                {
                    client.Send(packet);
                    Assert.Empty(client.Sync());
                }
                // Packets are cut by their length, whatever each read brings.
                client.SendRaw("0008STATUSOK0008STATUSOK");
                Assert.Equal(new[] { "OK", "OK" }, new[] { client.Next(), client.Next() });
                // A packet split over two sends is joined before it is handled.
                client.SendRaw("0008STAT");
                client.SendRaw("USOK");
                Assert.Equal("OK", client.Next());
                // Non-numeric MOVE coordinates get the connection closed, so Next returns null.
                client.Send("MOVE a b");
                Assert.Null(client.Next());
            }
        }
    }
}
