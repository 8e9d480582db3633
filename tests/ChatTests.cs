/*
 * Checks chat relaying over live sockets. A whisper reaches only its target. Room chat and shouts
 * pass through the word filter, go to others in the same room and are logged. Colon commands from
 * a rank-two user become status updates.
 */
using System.Data;
using System.Linq;
using Xunit;

namespace Ion.Tests
{
    public class ChatTests : ServerTest
    {
        [Fact]
        public void WhisperReachesTheNamedUserOnly()
        {
            string sender = NewUser(), receiver = NewUser();
            using (Client client = LoggedIn(sender))
            using (Client named = LoggedIn(receiver))
            using (Client bystander = LoggedIn(NewUser()))
            {
                client.Send("WHISPER " + receiver + " psst, listen");
                Assert.Equal("WHISPER\r" + sender + " psst, listen", named.Next());
                // Syncing the bystander and the sender proves nothing else was queued for either
                // of them before their OK.
                Assert.Empty(bystander.Sync());
                Assert.Empty(client.Sync());
            }
        }
    
        [Fact]
        public void ChatAndShoutAreFilteredLoggedAndSentToTheRoom()
        {
            // The filter row maps darn to bleep, so "oh darn" must reach the other lobby user as
            // "oh bleep".
            Sql("INSERT INTO wordfilter VALUES ('darn', 'bleep')");
            string name = NewUser();
            using (Client client = LoggedIn(name, true))
            using (Client other = LoggedIn(NewUser(), true))
            {
                client.Send("CHAT oh darn");
                Assert.Equal("CHAT\r" + name + " oh bleep", other.Next());
                client.Send("SHOUT hey");
                Assert.Equal("SHOUT\r" + name + " hey", other.Next());
            }
            string host = NewUser(), elsewhere = NewUser();
            using (Client client = LoggedIn(host))
            using (Client other = LoggedIn(elsewhere))
            {
                // Each user enters a different flat, so a chat in one flat is echoed to the
                // speaker but never reaches the other client.
                client.Send("TRYFLAT /" + NewRoom(host) + "/");
                client.Expect("FLAT_LETIN");
                other.Send("TRYFLAT /" + NewRoom(elsewhere) + "/");
                other.Expect("FLAT_LETIN");
                client.Send("CHAT in my flat");
                Assert.Equal("CHAT\r" + host + " in my flat", client.Next());
                Assert.Empty(other.Sync());
            }
            DataTable logs = Sql("SELECT message, type FROM chatlogs WHERE userid = (SELECT id FROM users WHERE name = @p0)", name);
            // The log must hold exactly this user's lobby chat and shout, in order: type 1 for
            // CHAT and type 2 for SHOUT.
            Assert.Equal(new[] { "oh bleep/1", "hey/2" }, logs.Rows.Cast<DataRow>().Select(row => row[0] + "/" + row[1]));
        }

        [Fact]
        public void CommandsOfRankTwoChangeStatusAndWalkOthersAreChat()
        {
            string name = NewUser(2), plain = NewUser(1);
            using (Client client = LoggedIn(name, true))
            {
                // Each command's reply is this status line followed by its action text, for
                // example sit 1/ for :sit.
                string at = "STATUS\r" + name + " 12,27,0,2,2/";
                client.Send("CHAT :sit");
                Assert.Equal(at + "sit 1/", client.Next());
                client.Send("SHOUT :lay");
                Assert.Equal(at + "lay 1/", client.Next());
                client.Send("CHAT :action wave");
                Assert.Equal(at + "wave/", client.Next());
                client.Send("CHAT :teleport");
                // :teleport gives no reply of its own. After it, the MOVE's replies show no mv
                // step between 12,27 and 14,27.
                Assert.Empty(client.Sync());
                client.Send("MOVE 14 27");
                Assert.Equal(new[] { "STATUS \r" + name + " 12,27,0,0,0 /", "STATUS \r" + name + " 14,27,0,2,2/", "STATUS \r" + name + " 14,27,0,2,2/" }, client.Sync());
                // After :moonwalk, the reply to the move to 13 27 still carries the 2,2 values it
                // had at 14,27.
                client.Send("CHAT :moonwalk");
                client.Send("MOVE 13 27");
                Assert.Equal("STATUS \r" + name + " 14,27,0,2,2/mv 13,27,0/", client.Next());
            }
            using (Client client = LoggedIn(plain, true))
            {
                // For a rank-one user, colon text is not a command and comes back as ordinary
                // chat.
                client.Send("CHAT :sit");
                Assert.Equal("CHAT\r" + plain + " :sit", client.Next());
            }
        }
    }
}
