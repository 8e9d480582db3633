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
                Assert.Empty(bystander.Sync());
                Assert.Empty(client.Sync());
            }
        }
    }
}
