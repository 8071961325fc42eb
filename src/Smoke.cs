/*
 * Runs an end-to-end check of the chat service from the command line. It logs in, lists
 * conversations and their highest sequence numbers, and reads recent history of the first
 * conversation. It then opens a socket, sends a tagged text to the user's own ID, waits for it to
 * come back as a push, and rereads the self conversation to see what the server stored. Every step
 * appends to one log list, which is written to a temp file and the console on both pass and
 * failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalvoTro
{
    // 命令行自检：登录 +拉会话 +拉历史 + 发消息 + 收推送 +校验服务端落库；结果写
    // %TEMP%\zalvotro-smoke.txt，RESULT=PASS/FAIL。
    internal static class Smoke
    {
        public static async Task RunAsync(string email, string password)
        {
            var log = new List<string>();
            var api = new ApiClient();
            ImSocket sock = null;
            try
            {
                await api.LoginAsync(email, password);
                log.Add("login=ok uid=" + api.UserID);
                await api.EnsureSelfInfoAsync();
                log.Add("nickname=" + api.Nickname);

                List<Conv> convs = await api.GetConversationsAsync();
                log.Add("conversations=" + convs.Count);
                foreach (var c in convs) log.Add("  conv " + c.ConversationID + " unread=" + c.Unread + " last=" + c.LastText);

                Dictionary<string, long> maxseq = await api.GetMaxSeqsAsync();
                log.Add("maxseq entries=" + maxseq.Count);
                foreach (var kv in maxseq) log.Add("  seq " + kv.Key + "=" + kv.Value);

                if (convs.Count > 0)
                {
                    Conv c0 = convs[0];
                    // A conversation missing from the max-seq map gets 0. For example, hi=105
                    // requests seq 85 up to 106 with limit 20, and hi=0 requests 0 up to 1.
                    long hi = maxseq.ContainsKey(c0.ConversationID) ? maxseq[c0.ConversationID] : 0;
                    long beginSeq = Math.Max(0, hi - 20);
                    List<Msg> hist = await api.GetHistoryAsync(c0.ConversationID, beginSeq, hi + 1, 20);
                    log.Add("history(" + c0.ConversationID + ")=" + hist.Count);
                    // Empty history falls back to time 0, so the logged time is the Unix epoch in
                    // local time.
                    DateTime t = DateTimeOffset.FromUnixTimeMilliseconds(hist.Count > 0 ? hist[hist.Count - 1].SendTime : 0).LocalDateTime;
                    log.Add("  last msg time=" + t.ToString("HH:mm:ss"));
                }

                // The self conversation ID repeats the user ID twice; it is the one checked after
                // sending.
                string selfConv = "si_" + api.UserID + "_" + api.UserID;
                string tag = "PC自测 " + DateTime.Now.ToString("HH:mm:ss");

                string pushedText = null;
                sock = new ImSocket(api);
                sock.Log += s => log.Add("  ws: " + s);
                // Both handlers are attached before Start so early events are not missed. The push
                // handler only keeps texts with the same prefix as the tag, and the wait loop
                // below polls it.
                sock.MessageReceived += m => { if (m.Text != null && m.Text.StartsWith("PC自测")) pushedText = m.Text; };
                sock.Start();
                // 等最多 9 秒把连接建好。
                for (int i = 0; i < 30 && !sock.IsConnected; i++) await Task.Delay(300);
                log.Add("ws connected=" + sock.IsConnected);
                // Fixed pause after the connect wait, applied even if the socket never reported
                // connected.
                await Task.Delay(2500);
                await sock.SendTextAsync(api.UserID, string.Empty, 1, tag, "c" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                log.Add("sent=" + tag);

                // Waits at most 10 seconds (40 × 250 ms) for the pushed copy.
                for (int i = 0; i < 40 && pushedText == null; i++) await Task.Delay(250);
                log.Add("push received=" + (pushedText ?? "NO"));

                Dictionary<string, long> m2 = await api.GetMaxSeqsAsync();
                // Same fallback as above: with no entry, hi2=0 and only seq 0 up to 1 is pulled.
                long hi2 = m2.ContainsKey(selfConv) ? m2[selfConv] : 0;
                List<Msg> pulled = await api.GetHistoryAsync(selfConv, Math.Max(0, hi2 - 3), hi2 + 1, 3);
                log.Add("self conv maxseq=" + hi2 + " pulled=" + pulled.Count);
                foreach (var m in pulled) log.Add("  pulled seq=" + m.Seq + " text=" + m.Text);

                // Reached only when no step threw, so a failed run never writes a session.
                SaveSession(api, email);
                log.Add("session saved");
                log.Add("RESULT=PASS");
            }
            catch (Exception ex)
            {
                log.Add("ERROR " + ex);
                log.Add("RESULT=FAIL");
            }
            finally
            {
                // Runs on both paths, so the socket is disposed before the log is written.
                if (sock != null) sock.Dispose();
            }
            string file = Path.Combine(Path.GetTempPath(), "zalvotro-smoke.txt");
            File.WriteAllLines(file, log.ToArray());
            Console.WriteLine(string.Join("\n", log.ToArray()));
        }

        /// <summary>
        /// Overwrites session.json under the roaming AppData folder's ZalvoTro directory with the
        /// email, IDs, both tokens and the nickname as one JSON object.
        /// </summary>
        private static void SaveSession(ApiClient api, string email)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvoTro");
            Directory.CreateDirectory(dir);
            var d = new Dictionary<string, object>();
            d["email"] = email; d["userID"] = api.UserID; d["imToken"] = api.ImToken;
            d["chatToken"] = api.ChatToken; d["nickname"] = api.Nickname;
            var ser = new JavaScriptSerializer();
            File.WriteAllText(Path.Combine(dir, "session.json"), ser.Serialize(d));
        }
    }
}
