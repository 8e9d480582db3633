using Xunit;

namespace Ion.Tests
{
    public class LobbyTests : ServerTest
    {
        [Fact]
        public void UinfoMatchGivesMemberInfo()
        {
            string name = NewUser();
            using (Client client = LoggedIn(NewUser()))
            {
                NewRoom(name);
                client.Send("UINFO_MATCH /" + name);
                Assert.Equal("MEMBERINFO MESSENGER\r" + name + "\rhi\r\r0\rhd-1Male", client.Next());
            }
        }
    }
}
