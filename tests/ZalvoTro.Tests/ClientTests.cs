using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ZalvoTro.Tests
{
    // ApiClient、ImSocket 和 Smoke 对着 IM 服务替身跑
    public class ClientTests
    {
        [Fact]
        public async Task SmokePassesAndSavesTheSessionButFailsOnAWrongPassword()
        {
            // Smoke is not given this path; the test relies on Smoke writing its report there,
            // line by line, ending in RESULT=PASS or RESULT=FAIL.
            string report = Path.Combine(Path.GetTempPath(), "zalvotro-smoke.txt");
            string session = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvoTro", "session.json");
            // Deleting the session first means any userID found in it later can only come from
            // this Smoke run's login.
            File.Delete(session);

            await Smoke.RunAsync(StandIn.Alice, StandIn.Password);
            string[] lines = File.ReadAllLines(report);
            Assert.Equal("RESULT=PASS", lines.Last());
            Assert.Contains(lines, l => l.StartsWith("push received=PC自测"));
            string seqLine = lines.Single(l => l.StartsWith("self conv maxseq="));
            // Splitting "self conv maxseq=5 ..." on '=' and ' ' gives self, conv, maxseq, 5, so
            // index 3 is the max seq, and it must be positive.
            Assert.True(long.Parse(seqLine.Split('=', ' ')[3]) > 0, seqLine);
            Assert.Contains("\"userID\":\"u1001\"", File.ReadAllText(session));

            // The failing run rewrites the same report, so its last line now reflects the wrong
            // password and not the earlier pass.
            await Smoke.RunAsync(StandIn.Alice, "wrong");
            Assert.Equal("RESULT=FAIL", File.ReadAllLines(report).Last());
        }

        [Fact]
        public async Task LoginIsRefusedWithTheServersCodeAndSelfInfoFollowsAGoodOne()
        {
            ApiClient api = new ApiClient();
            ApiException ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(StandIn.Bob, "wrong"));
            Assert.NotEqual(0, ex.Code);
            Assert.Equal("wrong email or password", ex.Message);

            await api.LoginAsync(StandIn.Bob, StandIn.Password);
            // Login alone does not fill in the nickname; EnsureSelfInfoAsync must set both UserID
            // and Nickname to what the server holds for Bob's account.
            await api.EnsureSelfInfoAsync();
            Assert.Equal("u1002", api.UserID);
            Assert.Equal("Bob", api.Nickname);
        }

        [Fact]
        public async Task StaleTokenRaisesApiException()
        {
            ApiClient api = await StandIn.LoginAsync(StandIn.Carol);
            // Only the token is replaced, so every later API call carries a token the server no
            // longer knows, and the refusal must surface as ApiException mentioning the token.
            api.ImToken = "stale";
            ApiException ex = await Assert.ThrowsAsync<ApiException>(() => api.GetConversationsAsync());
            Assert.Contains("token", ex.Message);
        }

        [Fact]
        public async Task ConversationsShowChatAndGroupWithPreviewAndUnread()
        {
            ApiClient carol = await StandIn.LoginAsync(StandIn.Carol);
            ApiClient alice = await StandIn.LoginAsync(StandIn.Alice);
            List<Conv> before = await carol.GetConversationsAsync();
            Conv group = before.Single(c => c.ConversationID == StandIn.Group);
            Assert.Equal(3, group.SessionType);
            Assert.Equal("g3001", group.GroupID);
            Dictionary<string, long> seqs = await carol.GetMaxSeqsAsync();
            // The test relies on a one-message window ending just past the max seq being the
            // newest message, whose text must equal the group's preview.
            List<Msg> last = await carol.GetHistoryAsync(StandIn.Group, 0, seqs[StandIn.Group] + 1, 1);
            Assert.Equal(last[0].Text, group.LastText);

            string text = StandIn.Unique("lunch?");
            using (ImSocket sock = await StandIn.ConnectAsync(alice))
            {
                await sock.SendTextAsync("u1003", string.Empty, 1, text, "c" + text);
                Conv chat = null;
                // Delivery is asynchronous, so the list is re-fetched up to 100 times at 100 ms
                // (about 10 s) until the new text shows as the preview.
                for (int i = 0; i < 100 && (chat == null || chat.LastText != text); i++)
                {
                    await Task.Delay(100);
                    chat = (await carol.GetConversationsAsync()).Single(c => c.ConversationID == StandIn.AliceCarol);
                }
                Assert.Equal(text, chat.LastText);
                Assert.Equal(1, chat.SessionType);
                Assert.Equal("u1001", chat.PeerID);
                // Unread is compared with the count taken before sending, since earlier tests may
                // already have left unread messages in this chat.
                Assert.Equal(before.Single(c => c.ConversationID == StandIn.AliceCarol).Unread + 1, chat.Unread);
            }
        }

        [Fact]
        public async Task HistoryIsOldestFirstWithinBeginEndAndNum()
        {
            ApiClient bob = await StandIn.LoginAsync(StandIn.Bob);
            List<Msg> all = await bob.GetHistoryAsync(StandIn.AliceBob, 0, 1000, 60);
            Assert.Equal("Hi Bob, are you there?", all[0].Text);
            Assert.Equal("Yes, what is up?", all[1].Text);
            // Seqs must run 1, 2, 3 and so on, with no gaps and oldest first, over the whole chat.
            Assert.Equal(Enumerable.Range(1, all.Count).Select(i => (long)i), all.Select(m => m.Seq));

            // This narrow window must yield exactly seq 2, which is Bob's reply from the lines
            // above.
            List<Msg> window = await bob.GetHistoryAsync(StandIn.AliceBob, 1, 2, 1);
            Assert.Equal(2, window.Single().Seq);
            Assert.Equal("u1002", window[0].SendID);
        }

        [Fact]
        public async Task TextSentByOneUserArrivesAtTheOther()
        {
            ApiClient alice = await StandIn.LoginAsync(StandIn.Alice);
            ApiClient bob = await StandIn.LoginAsync(StandIn.Bob);
            using (ImSocket idle = new ImSocket(alice))
            {
                // A socket that was never started must refuse to send with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => idle.SendTextAsync("u1002", string.Empty, 1, "x", "c1"));
            }

            string text = StandIn.Unique("你好 Bob");
            List<Msg> got = new List<Msg>();
            using (ImSocket a = await StandIn.ConnectAsync(alice))
            using (ImSocket b = await StandIn.ConnectAsync(bob))
            {
                // The handler runs off the test thread, so got is locked both where it is filled
                // and where it is read.
                b.MessageReceived += m => { lock (got) { got.Add(m); } };
                await a.SendTextAsync("u1002", string.Empty, 1, text, "c-" + text);
                await StandIn.WaitAsync(() => { lock (got) { return got.Any(m => m.Text == text); } });
            }
            Msg msg = got.Single(m => m.Text == text);
            Assert.Equal("u1001", msg.SendID);
            Assert.Equal("c-" + text, msg.ClientMsgID);
            // A positive seq shows that the pushed copy carries the sequence the server assigned.
            Assert.True(msg.Seq > 0);
        }

        [Fact]
        public async Task BadTokenIsReportedAndASecondConnectionDropsTheFirst()
        {
            ApiClient stale = new ApiClient();
            stale.UserID = "u1003";
            stale.ImToken = "stale";
            List<string> log = new List<string>();
            using (ImSocket sock = new ImSocket(stale))
            {
                sock.Log += s => { lock (log) { log.Add(s); } };
                sock.Start();
                await StandIn.WaitAsync(() => { lock (log) { return log.Any(s => s.StartsWith("WS error") && s.Contains("token")); } });
                // A further 1.2 s wait makes the check see the socket after the server has closed
                // it, not during the brief moment before.
                await Task.Delay(1200);
                Assert.False(sock.IsConnected);
            }

            ApiClient bob = await StandIn.LoginAsync(StandIn.Bob);
            // Both sockets connect as Bob in the same way, so the server treats the second as
            // replacing the first; first must drop while second is kept.
            using (ImSocket first = await StandIn.ConnectAsync(bob))
            using (ImSocket second = await StandIn.ConnectAsync(bob))
            {
                await StandIn.WaitAsync(() => !first.IsConnected);
            }
        }
    }
}
