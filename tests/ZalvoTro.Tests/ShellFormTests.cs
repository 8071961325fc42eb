using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ZalvoTro.Tests
{
    // 窗口里的各项功能：真的 ShellForm 在 Xvfb 下对着 IM 服务替身
    public class ShellFormTests
    {
        /// <summary>
        /// The same path ClientTests checks after Smoke.
        /// </summary>
        private static readonly string SessionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvoTro", "session.json");

        private static ApiClient Login(string email)
        {
            // Task.Run keeps the login off the form's synchronization context, so blocking on
            // Result here cannot hang even while a FormDriver is installed.
            return Task.Run(() => StandIn.LoginAsync(email)).Result;
        }

        private static void PressEnter(TextBox box)
        {
            // Raising OnKeyDown directly hands Enter to the box's KeyDown handlers without real
            // keyboard input.
            FormDriver.Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        }

        // 点开一个会话，等历史消息载入、长连接建好
        private static void OpenChat(FormDriver ui, string conversationID)
        {
            FormDriver.Raise(ui.Item(conversationID), "OnClick", EventArgs.Empty);
            // Before a test sends or waits for pushes, _openLastSeq must be positive, meaning the
            // chat's history has loaded, and the socket must be up.
            ui.WaitFor(() => ui.Get<long>("_openLastSeq") > 0 && ui.Get<ImSocket>("_socket").IsConnected, "the open chat");
        }

        [Fact]
        public void LoginChecksItsFieldsAndOpensTheMainView()
        {
            // With no session file, the form starts on the login view.
            File.Delete(SessionFile);
            using (FormDriver ui = new FormDriver())
            {
                Label err = ui.Get<Label>("_loginErr");
                ui.Login(StandIn.Alice, string.Empty);
                // An empty password is refused locally, so the error text is checked at once
                // without waiting.
                Assert.Equal("请输入邮箱和密码", err.Text);
                ui.Login(StandIn.Alice, "wrong");
                // A wrong password needs a server round trip, so the refusal is waited for.
                ui.WaitFor(() => err.Text.StartsWith("登录失败："), "the refusal");

                ui.Login(StandIn.Alice, StandIn.Password);
                // Item waits for the list to fill; a one-to-one chat is titled with the peer's
                // nickname and the group with its name.
                Assert.Equal("Bob", ui.Item(StandIn.AliceBob).Conv.Title);
                Assert.Equal("Zalvotro Team", ui.Item(StandIn.Group).Conv.Title);
                List<Conv> convs = ui.Run(() => ui.Get<ApiClient>("_api").GetConversationsAsync());
                // The list must hold exactly one entry per conversation the server returns.
                Assert.Equal(convs.Count, ui.Get<FlowLayoutPanel>("_convList").Controls.Count);
                Assert.Contains("\"userID\":\"u1001\"", File.ReadAllText(SessionFile));
            }
        }

        [Fact]
        public void SavedSessionOpensTheMainViewUnlessItsTokenIsStale()
        {
            // Logging in outside the form gives a real token that can be written into the session
            // file by hand.
            ApiClient carol = Login(StandIn.Carol);
            Dictionary<string, object> session = new Dictionary<string, object>();
            session["email"] = StandIn.Carol;
            session["userID"] = carol.UserID;
            session["imToken"] = carol.ImToken;
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile));
            File.WriteAllText(SessionFile, new JavaScriptSerializer().Serialize(session));
            using (FormDriver ui = new FormDriver())
            {
                // Finding the group in the list shows the form went straight to the main view on
                // the saved token.
                ui.Item(StandIn.Group);
            }

            session["imToken"] = "stale";
            File.WriteAllText(SessionFile, new JavaScriptSerializer().Serialize(session));
            using (FormDriver ui = new FormDriver())
            {
                // With a stale token, the form clears the client's UserID, has no main panel,
                // shows the login panel again and keeps the saved email filled in.
                ui.WaitFor(() => ui.Get<ApiClient>("_api").UserID.Length == 0, "the refused session");
                Assert.Null(ui.Get<Panel>("_mainPanel"));
                Assert.Contains(ui.Get<Panel>("_loginPanel"), ui.Form.Controls.Cast<Control>());
                Assert.Equal(StandIn.Carol, ui.Get<TextBox>("_emailBox").Text);
            }
        }

        [Fact]
        public void GroupShowsBubblesWithSenderNamesAndReflowsThem()
        {
            using (FormDriver ui = new FormDriver())
            {
                ui.Login(StandIn.Bob, StandIn.Password);
                OpenChat(ui, StandIn.Group);
                Conv group = ui.Get<Conv>("_openConv");
                List<Msg> history = ui.Run(() => ui.Get<ApiClient>("_api").GetHistoryAsync(StandIn.Group, 0, group.MaxSeq + 1, 60));
                List<Control> wraps = ui.Get<FlowLayoutPanel>("_messages").Controls.Cast<Control>().ToList();
                // The bubbles must match the server's history text for text and in the same order.
                Assert.Equal(history.Select(m => m.Text), wraps.Select(w => ((Bubble)w.Tag).Text));
                // 先点开的单聊，其历史在群聊打开之后才到
                Task late = (Task)typeof(ShellForm).GetMethod("LoadHistoryAsync", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(ui.Form, new object[] { ui.Item(StandIn.AliceBob).Conv });
                ui.WaitFor(() => late.IsCompleted, "the late history");
                // The late load for the other chat must leave the open group's bubbles and its
                // last seq untouched.
                Assert.Equal(wraps, ui.Get<FlowLayoutPanel>("_messages").Controls.Cast<Control>());
                Assert.Equal(history.Max(m => m.Seq), ui.Get<long>("_openLastSeq"));
                foreach (Control wrap in wraps)
                {
                    Bubble bubble = (Bubble)wrap.Tag;
                    // Own messages sit in the right half of their row and others' in the left;
                    // only others' rows carry a sender-name label.
                    Assert.Equal(bubble.Mine, bubble.Left > wrap.Width / 2);
                    Assert.Equal(bubble.Mine ? 0 : 1, wrap.Controls.OfType<Label>().Count());
                }
                Control carol = wraps.Single(w => ((Bubble)w.Tag).Text == "Hello everyone.");
                Assert.Equal("Carol", carol.Controls.OfType<Label>().Single().Text);

                Bubble mine = wraps.Select(w => (Bubble)w.Tag).First(b => b.Mine);
                int left = mine.Left;
                // Widening the form by 200 must move own bubbles right by at least 150, showing
                // that rows re-flow with the width.
                ui.Form.Width += 200;
                ui.WaitFor(() => mine.Left >= left + 150, "the re-flow");
            }
        }

        [Fact]
        public void EnterSendsTheTextWithAnEchoBubble()
        {
            ApiClient bob = Login(StandIn.Bob);
            using (FormDriver ui = new FormDriver())
            {
                ui.Login(StandIn.Alice, StandIn.Password);
                ui.Item(StandIn.AliceBob);
                TextBox input = ui.Get<TextBox>("_input");
                // The Item call above only waits for the list; no chat is open yet, so Enter must
                // only show a toast.
                input.Text = "没有会话";
                PressEnter(input);
                Assert.Equal("请先选择一个会话", ui.Get<Label>("_toast").Text);

                OpenChat(ui, StandIn.AliceBob);
                string text = StandIn.Unique("晚上好");
                input.Text = text;
                PressEnter(input);
                // The echo bubble appears at once and the box is cleared before the server has the
                // message; Bob's history is then polled to confirm delivery.
                Assert.True(ui.HasBubble(text));
                Assert.Equal(string.Empty, input.Text);
                ui.WaitFor(() => ui.Run(() => bob.GetHistoryAsync(StandIn.AliceBob, 0, 100000, 60)).Any(m => m.Text == text), "the delivery");
            }
        }

        [Fact]
        public void PushedMessagesShowInTheOpenChatAndCountAsUnreadElsewhere()
        {
            ApiClient bob = Login(StandIn.Bob);
            ApiClient carol = Login(StandIn.Carol);
            using (FormDriver ui = new FormDriver())
            {
                ui.Login(StandIn.Alice, StandIn.Password);
                OpenChat(ui, StandIn.AliceBob);
                // The other users' sockets connect through ui.Run, so the form keeps pumping while
                // they come up.
                using (ImSocket b = ui.Run(() => StandIn.ConnectAsync(bob)))
                using (ImSocket c = ui.Run(() => StandIn.ConnectAsync(carol)))
                {
                    string fromBob = StandIn.Unique("来自 Bob");
                    ui.Run(() => b.SendTextAsync("u1001", string.Empty, 1, fromBob, "c" + fromBob));
                    ui.WaitFor(() => ui.HasBubble(fromBob), "the pushed bubble");

                    // The unread count is read before Carol sends, since earlier tests may already
                    // have left it above zero.
                    int unread = ui.Item(StandIn.AliceCarol).Conv.Unread;
                    string fromCarol = StandIn.Unique("来自 Carol");
                    ui.Run(() => c.SendTextAsync("u1001", string.Empty, 1, fromCarol, "c" + fromCarol));
                    ui.WaitFor(() => ui.Item(StandIn.AliceCarol).Conv.LastText == fromCarol, "the preview");
                    Assert.Equal(unread + 1, ui.Item(StandIn.AliceCarol).Conv.Unread);
                    // A push for a chat that is not open updates that item's preview and unread
                    // count but adds no bubble to the open chat.
                    Assert.False(ui.HasBubble(fromCarol));
                }
            }
        }

        [Fact]
        public void WithoutTheSocketTheTimerPollsTheOpenChat()
        {
            ApiClient bob = Login(StandIn.Bob);
            using (FormDriver ui = new FormDriver())
            {
                ui.Login(StandIn.Alice, StandIn.Password);
                OpenChat(ui, StandIn.AliceBob);
                // Disposing the form's own socket puts it in the disconnected state, and the toast
                // must report the drop and the reconnect attempt.
                ui.Get<ImSocket>("_socket").Dispose();
                Label toast = ui.Get<Label>("_toast");
                ui.WaitFor(() => toast.Visible && toast.Text == "长连接已断开，正在重连...", "the disconnect toast");

                string text = StandIn.Unique("轮询");
                using (ImSocket b = ui.Run(() => StandIn.ConnectAsync(bob)))
                {
                    // Bob's socket closes right after sending, and Alice's socket was disposed,
                    // yet the open chat is still expected to show the message.
                    ui.Run(() => b.SendTextAsync("u1001", string.Empty, 1, text, "c" + text));
                }
                ui.WaitFor(() => ui.HasBubble(text), "the polled bubble");
            }
        }

        [Fact]
        public void DemoLogsInAndOpensTheFirstConversation()
        {
            // SetDemo is static, so it is reset in finally to keep later tests from starting in
            // demo mode.
            ShellForm.SetDemo(StandIn.Carol, StandIn.Password);
            try
            {
                using (FormDriver ui = new FormDriver())
                {
                    ui.WaitFor(() => ui.Get<long>("_openLastSeq") > 0, "the first conversation");
                    Control first = ui.Get<FlowLayoutPanel>("_convList").Controls[0];
                    // Demo mode must log in with the given credentials and open whichever
                    // conversation is first in the list.
                    Assert.Same(((ConversationItem)first).Conv, ui.Get<Conv>("_openConv"));
                    Assert.NotEmpty(ui.Get<FlowLayoutPanel>("_messages").Controls);
                }
            }
            finally
            {
                ShellForm.SetDemo(null, null);
            }
        }
    }
}
