/*
 * Checks the catalogue, the hand strip and the messenger. Order info and purchase take credits and
 * add a user item. The strip pages eleven items at a time. Buddy requests can be accepted or
 * declined.
 */
using System.Linq;
using Xunit;

namespace Ion.Tests
{
    public class ShopTests : ServerTest
    {
        [Fact]
        public void OrderInfoAndPurchase()
        {
            string name = NewUser();
            using (Client client = LoggedIn(name))
            {
                client.Send("GETORDERINFO x chair1");
                // chair1 is looked up by its code, and the reply shows a cost of 3.
                Assert.Equal("ORDERINFO\rchair_wood/3/\r3", client.Next());
                client.Send("PURCHASE /no such thing/3");
                // An unknown item gets no reply and is not charged; the final balance reflects
                // only the chair.
                Assert.Empty(client.Sync());
                client.Send("PURCHASE /chair_wood/3");
                Assert.Equal("SYSTEMBROADCAST\rBuying successful !", client.Next());
                client.Send("GETCREDITS");
                // 100 minus the chair's 3 leaves 97, both in the wallet reply and in the users
                // row.
                Assert.Equal("WALLETBALANCE\r97", client.Next());
            }
            Assert.Equal(97, Sql("SELECT credits FROM users WHERE name = @p0", name).Rows[0][0]);
            Assert.Equal("chair_wood", Sql("SELECT textname FROM useritems WHERE user = @p0", name).Rows[0][0]);
        }

        [Fact]
        public void StripShowsTheHandElevenItemsAPage()
        {
            string name = NewUser();
            // Thirteen items: the first page holds eleven, the next page the other two.
            for (int i = 0; i < 13; i++)
                Sql("INSERT INTO useritems VALUES (NULL, @p0, 'chair_wood', 'Chair', 'A wooden chair', '0,0,0', '1 1', 'chair1')", name);
            using (Client client = LoggedIn(name))
            {
                client.Send("GETSTRIP new");
                string page = client.Next();
                Assert.StartsWith("STRIPINFO\rBLSI;", page);
                Assert.EndsWith(";chair_wood;Chair;A wooden chair;1;1;0,0,0/\r", page);
                // Splitting on BLSI; yields one more piece than there are items.
                Assert.Equal(11, page.Split("BLSI;").Length - 1);
                client.Send("GETSTRIP next");
                Assert.Equal(2, client.Next().Split("BLSI;").Length - 1);
            }
        }

        [Fact]
        public void MessengerRequestAcceptDeclineAndInit()
        {
            string asker = NewUser(), friend = NewUser(), stranger = NewUser();
            using (Client a = LoggedIn(asker))
            using (Client f = LoggedIn(friend))
            using (Client s = LoggedIn(stranger))
            {
                a.Send("MESSENGER_REQUESTBUDDY " + friend);
                s.Send("MESSENGER_REQUESTBUDDY " + friend);
                // Syncing both askers makes sure both requests are stored before the friend
                // answers.
                a.Sync();
                s.Sync();
                f.Send("MESSENGER_ACCEPTBUDDY " + asker);
                // Accepting replies with the friend's list holding the asker, and MESSENGERINIT
                // then lists the friend for the asker.
                Assert.Equal("BUDDYLIST\r1 " + asker + " UNKNOW\r", f.Next());
                f.Send("MESSENGER_DECLINEBUDDY " + stranger);
                f.Sync();
                a.Send("MESSENGERINIT");
                Assert.Equal("BUDDYLIST\r1 " + friend + " UNKNOW\r", a.Next());
            }
            // The declined request leaves no buddy row from the stranger.
            Assert.Empty(Sql("SELECT * FROM buddy WHERE from_user = @p0", stranger).Rows.Cast<object>());
        }
    }
}
