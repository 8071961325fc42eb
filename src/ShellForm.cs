/*
 * A Windows Forms chat client window that starts on a login card and, once signed in, swaps to a
 * main view with a conversation sidebar and a chat pane. Credentials live in the shared ApiClient
 * and are saved to a JSON file under roaming AppData; on Load they are restored only if one
 * conversation request succeeds with them. ShowMain builds the main view, starts the ImSocket for
 * pushed messages and loads the conversation list. Pushed messages are marshalled to the UI thread
 * and appended to the open pane. A 3-second timer polls for missed messages while the socket is
 * down and reloads the list every fourth tick; per-pane sequence tracking and a dedupe set keep
 * rows from repeating.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ZalvoTro
{
    // 微信 PC 风格主界面：顶栏 + 左侧会话列表 + 右侧聊天区
    internal sealed class ShellForm : Form
    {
        /// <summary>
        /// Holds the user ID, tokens and nickname that every request and the socket use; login,
        /// session restore and SaveSession all read or write these same properties.
        /// </summary>
        private readonly ApiClient _api = new ApiClient();
        /// <summary>
        /// Null until ShowMain runs; StartSocket disposes any previous instance before replacing
        /// it, and Logout and OnFormClosed dispose it.
        /// </summary>
        private ImSocket _socket;

        // ---------------- 登录页 ----------------
        private Panel _loginPanel;
        private TextBox _emailBox;
        private TextBox _pwdBox;
        private Label _loginErr;
        private Button _loginBtn;
        /// <summary>
        /// Guards DoLoginAsync against running twice, since both the button and the Enter key in
        /// the password box start it.
        /// </summary>
        private bool _loggingIn;
        private string _savedEmail = string.Empty;

        // ---------------- 主界面 ----------------
        private BufferedPanel _mainPanel;
        private FlowLayoutPanel _convList;
        private FlowLayoutPanel _messages;
        private TextBox _input;
        private BufferedPanel _inputWrap;
        private Label _placeholder;
        private Button _sendBtn;
        private Label _chatTitle;
        private Label _chatSub;
        private Label _toast;
        private Label _emptyHint;
        private PictureBox _meAvatar;
        private Label _meName;

        /// <summary>
        /// Current conversation list, replaced as a whole by each refresh; HandleIncoming searches
        /// it by conversation ID.
        /// </summary>
        private readonly List<Conv> _convs = new List<Conv>();
        /// <summary>
        /// Conversation ID to the latest server sequence number, refilled on every refresh;
        /// LoadHistoryAsync falls back to it when a Conv carries no positive MaxSeq.
        /// </summary>
        private readonly Dictionary<string, long> _maxSeqs = new Dictionary<string, long>();
        /// <summary>
        /// Dedupe keys for the rows now in the pane: server IDs are stored as-is and client IDs
        /// with a "c:" prefix, so the two kinds never collide. Cleared together with the pane.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();
        private ConversationItem _selectedItem;
        /// <summary>
        /// After a refresh this is re-pointed to the new Conv object with the same ID, so it may be
        /// replaced at any await.
        /// </summary>
        private Conv _openConv;
        /// <summary>
        /// Highest sequence number shown in the open pane; reset to 0 when a conversation opens and
        /// used as the start point for polling missed messages.
        /// </summary>
        private long _openLastSeq;
        /// <summary>
        /// Drops a refresh request while another is still awaiting, because ShowMain and the timer
        /// can both start one.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Counts only ticks that pass the logged-in check, so the every-fourth-tick refresh counts
        /// from login.
        /// </summary>
        private int _tick;
        private System.Windows.Forms.Timer _timer;
        private string _sessionFile;

        // 调试注入：启动时若有账号则自动登录并打开第一个会话（仅供自动化测试）
        private static string _demoEmail;
        private static string _demoPassword;
        private bool _demoAutoOpen;
        /// <summary>
        /// Must be called before the form's Load event fires; the stored credentials then take
        /// priority over any saved session.
        /// </summary>
        public static void SetDemo(string email, string password)
        {
            _demoEmail = email;
            _demoPassword = password;
        }

        public ShellForm()
        {
            Text = "飞鸽聊";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 760);
            MinimumSize = new Size(900, 620);
            BackColor = Theme.Bg;
            Font = Theme.FontBody;
            // Any failure to extract the executable's icon is ignored and the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The folder is not created here; SaveSession creates it on first write.
            _sessionFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ZalvoTro", "session.json");

            BuildLogin();

            // The timer runs from construction, but OnTimerTick returns at once until a socket
            // exists and a user ID is set, so it does nothing on the login page.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 3000;
            _timer.Tick += OnTimerTick;
            _timer.Start();

            // With demo credentials the saved session is never read; otherwise a saved session may
            // skip the login page.
            Load += async delegate
            {
                if (!string.IsNullOrEmpty(_demoEmail))
                {
                    // 调试自动化入口：先填入账号密码，再走 DoLoginAsync 登录
                    _emailBox.Text = _demoEmail;
                    _pwdBox.Text = _demoPassword;
                    await DoLoginAsync();
                }
                else
                {
                    await TryRestoreSessionAsync();
                }
            };
        }

        // ------------------------------------------------------------------
        // 登录页
        // ------------------------------------------------------------------
        private void BuildLogin()
        {
            _loginPanel = new BufferedPanel();
            _loginPanel.Dock = DockStyle.Fill;
            _loginPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                // A 90-degree angle gives a top-to-bottom gradient, redrawn on every paint to fill
                // the current size.
                using (LinearGradientBrush b = new LinearGradientBrush(
                    _loginPanel.ClientRectangle, Color.FromArgb(240, 246, 255),
                    Color.FromArgb(248, 250, 252), 90.0f))
                {
                    e.Graphics.FillRectangle(b, _loginPanel.ClientRectangle);
                }
            };

            BufferedPanel card = new BufferedPanel();
            card.BackColor = Color.White;
            card.Size = new Size(400, 470);
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.StrokeRound(e.Graphics, Theme.Border,
                    new Rectangle(0, 0, card.Width - 1, card.Height - 1), 14, 1);
            };

            Panel logo = new Panel();
            logo.Size = new Size(64, 64);
            // Centred horizontally: (400 - 64) / 2 = 168.
            logo.Location = new Point((card.Width - 64) / 2, 42);
            logo.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (LinearGradientBrush lg = new LinearGradientBrush(
                    logo.ClientRectangle, Theme.Accent, Color.FromArgb(0, 90, 200), 45.0f))
                {
                    // The ellipse spans pixels 0 to 63 so its anti-aliased edge stays inside the
                    // 64-pixel panel.
                    e.Graphics.FillEllipse(lg, 0, 0, 63, 63);
                }
                // The font, brush and format are created and disposed on each paint.
                using (Font f = new Font("微软雅黑", 26, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(Color.White))
                using (StringFormat sf = new StringFormat())
                {
                    sf.Alignment = StringAlignment.Center;
                    sf.LineAlignment = StringAlignment.Center;
                    e.Graphics.DrawString("飞", f, tb, new RectangleF(0, 0, 64, 64), sf);
                }
            };
            card.Controls.Add(logo);

            Label title = new Label();
            title.Text = "飞鸽聊";
            title.Font = Theme.FontBig;
            title.ForeColor = Theme.Text;
            title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Location = new Point(0, 118);
            title.Size = new Size(card.Width, 40);
            card.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "登录你的飞鸽聊账号";
            sub.ForeColor = Theme.Sub;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.Location = new Point(0, 158);
            sub.Size = new Size(card.Width, 24);
            card.Controls.Add(sub);

            Label emailLabel = new Label();
            emailLabel.Text = "邮箱";
            emailLabel.ForeColor = Theme.Sub;
            emailLabel.Location = new Point(40, 200);
            emailLabel.Size = new Size(320, 18);
            card.Controls.Add(emailLabel);

            _emailBox = new TextBox();
            _emailBox.Location = new Point(40, 220);
            _emailBox.Size = new Size(320, 30);
            _emailBox.BorderStyle = BorderStyle.FixedSingle;
            _emailBox.Font = new Font("微软雅黑", 10.5f);
            card.Controls.Add(_emailBox);

            Label pwdLabel = new Label();
            pwdLabel.Text = "密码";
            pwdLabel.ForeColor = Theme.Sub;
            pwdLabel.Location = new Point(40, 266);
            pwdLabel.Size = new Size(320, 18);
            card.Controls.Add(pwdLabel);

            _pwdBox = new TextBox();
            _pwdBox.Location = new Point(40, 286);
            _pwdBox.Size = new Size(320, 30);
            _pwdBox.BorderStyle = BorderStyle.FixedSingle;
            _pwdBox.UseSystemPasswordChar = true;
            _pwdBox.Font = new Font("微软雅黑", 10.5f);
            card.Controls.Add(_pwdBox);

            _loginBtn = new Button();
            _loginBtn.Text = "登录";
            _loginBtn.Location = new Point(40, 338);
            _loginBtn.Size = new Size(320, 40);
            _loginBtn.FlatStyle = FlatStyle.Flat;
            _loginBtn.FlatAppearance.BorderSize = 0;
            _loginBtn.BackColor = Theme.Accent;
            _loginBtn.ForeColor = Color.White;
            _loginBtn.Font = new Font("微软雅黑", 11, FontStyle.Bold);
            _loginBtn.Cursor = Cursors.Hand;
            _loginBtn.Click += async delegate { await DoLoginAsync(); };
            card.Controls.Add(_loginBtn);

            _loginErr = new Label();
            _loginErr.ForeColor = Theme.Red;
            _loginErr.TextAlign = ContentAlignment.MiddleCenter;
            _loginErr.Location = new Point(30, 388);
            _loginErr.Size = new Size(340, 22);
            card.Controls.Add(_loginErr);

            Label serverHint = new Label();
            serverHint.Text = "服务器：im.chat.example";
            serverHint.ForeColor = Color.FromArgb(160, 166, 175);
            serverHint.TextAlign = ContentAlignment.MiddleCenter;
            serverHint.Location = new Point(0, 428);
            serverHint.Size = new Size(card.Width, 20);
            card.Controls.Add(serverHint);

            _loginPanel.Controls.Add(card);
            // Recentres the fixed 400x470 card; for a 1120x760 client it lands at (360, 145).
            // Math.Max pins it to 0 when the panel is smaller than the card.
            _loginPanel.Resize += delegate
            {
                card.Location = new Point(
                    Math.Max(0, (_loginPanel.ClientSize.Width - card.Width) / 2),
                    Math.Max(0, (_loginPanel.ClientSize.Height - card.Height) / 2));
            };
            // Starting position only; the next Resize of the login panel replaces it.
            card.Location = new Point(300, 140);

            // Typing in either box clears a previous error.
            _emailBox.TextChanged += delegate { _loginErr.Text = string.Empty; };
            _pwdBox.TextChanged += delegate { _loginErr.Text = string.Empty; };
            _emailBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter in the email box only moves focus; Shift+Enter is ignored.
                if (e.KeyCode == Keys.Return && !e.Shift) _pwdBox.Focus();
            };
            _pwdBox.KeyDown += async delegate(object s, KeyEventArgs e)
            {
                // Enter in the password box logs in; a repeat press while a login is running is
                // dropped by _loggingIn.
                if (e.KeyCode == Keys.Return && !e.Shift) await DoLoginAsync();
            };

            Controls.Add(_loginPanel);
        }

        /// <summary>
        /// Validates the input, locks the button, then logs in, loads the user's own info, saves
        /// the session and switches to the main view. On any exception the message is shown under
        /// the button and the form stays on the login page.
        /// </summary>
        private async Task DoLoginAsync()
        {
            if (_loggingIn) return;
            // Only the email is trimmed; the password is sent exactly as typed.
            string email = _emailBox.Text.Trim();
            string pwd = _pwdBox.Text;
            if (email.Length == 0 || pwd.Length == 0)
            {
                _loginErr.Text = "请输入邮箱和密码";
                return;
            }
            _loggingIn = true;
            _loginBtn.Enabled = false;
            _loginBtn.Text = "登录中...";
            _loginErr.Text = string.Empty;
            try
            {
                // SaveSession reads whatever IDs, tokens and nickname _api holds after both
                // awaits, so it runs only after both succeed.
                await _api.LoginAsync(email, pwd);
                await _api.EnsureSelfInfoAsync();
                SaveSession(email);
                ShowMain();
            }
            catch (Exception ex)
            {
                _loginErr.Text = "登录失败：" + ex.Message;
            }
            finally
            {
                // Runs after ShowMain too; the button is then off-screen but still restored.
                _loggingIn = false;
                _loginBtn.Enabled = true;
                _loginBtn.Text = "登录";
            }
        }

        /// <summary>
        /// Reads the saved session, fills the email box from it, and enters the main view only when
        /// a user ID and token are present and one conversation request succeeds with them. Missing
        /// file or empty values leave the login page showing.
        /// </summary>
        private async Task TryRestoreSessionAsync()
        {
            try
            {
                if (File.Exists(_sessionFile))
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    Dictionary<string, object> cached =
                        ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(_sessionFile));
                    if (cached != null)
                    {
                        string uid = JsonHelp.Str(cached, "userID");
                        string token = JsonHelp.Str(cached, "imToken");
                        _savedEmail = JsonHelp.Str(cached, "email");
                        _emailBox.Text = _savedEmail;
                        if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(token))
                        {
                            _api.UserID = uid;
                            _api.ImToken = token;
                            _api.ChatToken = JsonHelp.Str(cached, "chatToken");
                            _api.Nickname = JsonHelp.Str(cached, "nickname");
                            // 缓存凭证实测有效才能免密直入：先打一次请求校验
                            await _api.GetConversationsAsync();
                            ShowMain();
                        }
                    }
                }
            }
            catch
            {
                // 凭证不可用或已过期：清空缓存，停留在登录页
                _api.UserID = string.Empty;
                // Only these two values are cleared; the email stays in the box for a password
                // login.
                _api.ImToken = string.Empty;
            }
        }

        /// <summary>
        /// Writes the five values _api holds plus the email as one JSON object; any I/O or
        /// serialisation failure is swallowed, so login still proceeds without a saved session.
        /// </summary>
        private void SaveSession(string email)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_sessionFile));
                Dictionary<string, object> map = new Dictionary<string, object>();
                map["email"] = email;
                map["userID"] = _api.UserID;
                map["imToken"] = _api.ImToken;
                map["chatToken"] = _api.ChatToken;
                map["nickname"] = _api.Nickname;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                File.WriteAllText(_sessionFile, ser.Serialize(map));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 主界面
        // ------------------------------------------------------------------
        private void ShowMain()
        {
            // The login panel is removed but kept; Logout restarts the process instead of
            // returning to it.
            Controls.Remove(_loginPanel);
            BuildMain();
            Controls.Add(_mainPanel);
            StartSocket();
            // 调试自动化：会话列表就绪后自动打开第一个会话
            if (!string.IsNullOrEmpty(_demoEmail)) _demoAutoOpen = true;
            // Not awaited: ShowMain returns at the first await, and RefreshConversationsAsync
            // reports its own errors as a toast.
            RefreshConversationsAsync(true);
        }

        private void StartSocket()
        {
            // Disposing the old socket first keeps one connection's events reaching the form.
            if (_socket != null) _socket.Dispose();
            _socket = new ImSocket(_api);
            _socket.MessageReceived += OnMessageReceived;
            _socket.ConnectionChanged += OnConnectionChanged;
            // Only log lines starting with "WS error" are shown, translated to a user message; all
            // other log lines are ignored.
            _socket.Log += delegate(string s)
            {
                if (!string.IsNullOrEmpty(s) && s.StartsWith("WS error"))
                    SetToast(TranslateWsError(s));
            };
            _socket.Start();
        }

        /// <summary>
        /// String.Contains is an ordinal, case-sensitive match, so only a lowercase "token" selects
        /// the expired-credentials text.
        /// </summary>
        private static string TranslateWsError(string s)
        {
            if (s.Contains("token")) return "登录凭证已过期，请重新登录";
            return "长连接异常，正在重连...";
        }

        /// <summary>
        /// Builds the sidebar (account header and conversation list) and the chat pane (header,
        /// messages, input bar, empty hint, toast). Sizes that depend on the window are set in
        /// Resize handlers at the end.
        /// </summary>
        private void BuildMain()
        {
            _mainPanel = new BufferedPanel();
            _mainPanel.Dock = DockStyle.Fill;
            _mainPanel.BackColor = Theme.Bg;

            // ---------------- 左侧：会话列表 ----------------
            BufferedPanel sidebar = new BufferedPanel();
            sidebar.Dock = DockStyle.Left;
            sidebar.Width = 300;
            sidebar.BackColor = Color.White;
            sidebar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border))
                {
                    e.Graphics.DrawLine(p, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height);
                }
            };

            // 顶部：当前账号
            BufferedPanel me = new BufferedPanel();
            me.Dock = DockStyle.Top;
            me.Height = 70;
            me.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border))
                {
                    e.Graphics.DrawLine(p, 0, me.Height - 1, me.Width, me.Height - 1);
                }
            };
            _meAvatar = new PictureBox();
            _meAvatar.Size = new Size(42, 42);
            _meAvatar.Location = new Point(16, 14);
            _meAvatar.SizeMode = PictureBoxSizeMode.StretchImage;
            // The avatar is generated from the nickname and user ID at 42 pixels, matching the
            // picture box size.
            _meAvatar.Image = Avatars.Create(_api.Nickname, _api.UserID, 42);
            me.Controls.Add(_meAvatar);

            _meName = new Label();
            _meName.Text = _api.Nickname;
            _meName.Font = Theme.FontBold;
            _meName.ForeColor = Theme.Text;
            _meName.AutoEllipsis = true;
            _meName.Location = new Point(70, 16);
            _meName.Size = new Size(150, 20);
            me.Controls.Add(_meName);

            Label statusLbl = new Label();
            statusLbl.Text = "在线";
            statusLbl.ForeColor = Color.FromArgb(82, 196, 26);
            statusLbl.Font = Theme.FontSmall;
            statusLbl.Location = new Point(70, 38);
            statusLbl.Size = new Size(60, 18);
            me.Controls.Add(statusLbl);

            Label logoutBtn = new Label();
            logoutBtn.Text = "退出";
            logoutBtn.ForeColor = Theme.Sub;
            logoutBtn.Cursor = Cursors.Hand;
            logoutBtn.TextAlign = ContentAlignment.MiddleRight;
            // Placed from the sidebar width: 300 - 66 = 234.
            logoutBtn.Location = new Point(sidebar.Width - 66, 24);
            logoutBtn.Size = new Size(50, 22);
            logoutBtn.Click += delegate { Logout(); };
            me.Controls.Add(logoutBtn);
            sidebar.Controls.Add(me);

            // 列表
            _convList = new FlowLayoutPanel();
            // Not docked; sidebar Resize sets its bounds to the area below the 70-pixel account
            // header.
            _convList.Dock = DockStyle.None;
            _convList.AutoScroll = true;
            _convList.WrapContents = false;
            _convList.FlowDirection = FlowDirection.TopDown;
            _convList.BackColor = Color.White;
            _convList.Padding = new Padding(0);
            _convList.Resize += delegate
            {
                // Keeps each row 22 pixels narrower than the list with a floor of 200; a 300-pixel
                // list gives 278-pixel rows.
                foreach (Control ctl in _convList.Controls)
                {
                    ConversationItem it = ctl as ConversationItem;
                    if (it != null)
                        it.Width = Math.Max(200, _convList.ClientSize.Width - 22);
                }
            };
            sidebar.Controls.Add(_convList);

            // ---------------- 右侧：聊天区 ----------------
            BufferedPanel chat = new BufferedPanel();
            chat.Dock = DockStyle.Fill;
            chat.BackColor = Theme.Bg;

            // 头部
            BufferedPanel header = new BufferedPanel();
            header.Dock = DockStyle.Top;
            header.Height = 62;
            header.BackColor = Color.White;
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border))
                {
                    e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };
            _chatTitle = new Label();
            _chatTitle.Text = "飞鸽聊";
            _chatTitle.Font = new Font("微软雅黑", 12, FontStyle.Bold);
            _chatTitle.ForeColor = Theme.Text;
            _chatTitle.Location = new Point(20, 10);
            _chatTitle.Size = new Size(500, 22);
            header.Controls.Add(_chatTitle);
            _chatSub = new Label();
            _chatSub.Text = "选择一个会话开始聊天";
            _chatSub.ForeColor = Theme.Sub;
            _chatSub.Font = Theme.FontSmall;
            _chatSub.Location = new Point(21, 34);
            _chatSub.Size = new Size(500, 18);
            header.Controls.Add(_chatSub);
            chat.Controls.Add(header);

            // 底部输入区
            BufferedPanel inputBar = new BufferedPanel();
            inputBar.Dock = DockStyle.Bottom;
            inputBar.Height = 132;
            inputBar.BackColor = Color.White;
            inputBar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Theme.Border))
                {
                    e.Graphics.DrawLine(p, 0, 0, inputBar.Width, 0);
                }
            };

            // A rounded box painted as a light fill and then a border, each with its own path,
            // holding the borderless text box.
            _inputWrap = new BufferedPanel();
            _inputWrap.BackColor = Color.White;
            _inputWrap.Location = new Point(20, 14);
            _inputWrap.Size = new Size(400, 70);
            _inputWrap.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rc = new Rectangle(0, 0, _inputWrap.Width - 1, _inputWrap.Height - 1);
                using (GraphicsPath gp = Draw.Round(rc, 8))
                {
                    using (SolidBrush br = new SolidBrush(Color.FromArgb(247, 248, 250)))
                    {
                        e.Graphics.FillPath(br, gp);
                    }
                }
                using (GraphicsPath gp = Draw.Round(rc, 8))
                {
                    using (Pen p = new Pen(Theme.Border))
                    {
                        e.Graphics.DrawPath(p, gp);
                    }
                }
            };
            inputBar.Controls.Add(_inputWrap);

            _input = new TextBox();
            _input.Multiline = true;
            _input.BorderStyle = BorderStyle.None;
            _input.BackColor = Color.FromArgb(247, 248, 250);
            _input.Font = new Font("微软雅黑", 10.5f);
            _input.Location = new Point(12, 9);
            _input.Size = new Size(360, 54);
            _input.ScrollBars = ScrollBars.Vertical;
            _input.KeyDown += async delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && !e.Shift)
                {
                    // Stops the multiline box from inserting a newline on Enter; Shift+Enter falls
                    // through and inserts one.
                    e.SuppressKeyPress = true;
                    await SendCurrentAsync();
                }
            };
            _input.TextChanged += delegate
            {
                // The placeholder shows only while the box is empty and unfocused; Enter and Leave
                // below handle focus changes.
                if (_placeholder != null) _placeholder.Visible = _input.Text.Length == 0;
            };
            _input.Enter += delegate { if (_placeholder != null) _placeholder.Visible = false; };
            _input.Leave += delegate { if (_placeholder != null) _placeholder.Visible = _input.Text.Length == 0; };
            _inputWrap.Controls.Add(_input);

            // Sits over the text box at the same offset and is brought to the front; clicking it
            // focuses the box, whose Enter handler hides it.
            _placeholder = new Label();
            _placeholder.Text = "输入消息...";
            _placeholder.ForeColor = Color.FromArgb(170, 176, 185);
            _placeholder.BackColor = Color.FromArgb(247, 248, 250);
            _placeholder.Font = new Font("微软雅黑", 10.5f);
            _placeholder.Location = new Point(12, 9);
            _placeholder.Size = new Size(240, 24);
            _placeholder.Cursor = Cursors.IBeam;
            _placeholder.Click += delegate { _input.Focus(); };
            _inputWrap.Controls.Add(_placeholder);
            _placeholder.BringToFront();

            _sendBtn = new Button();
            _sendBtn.Text = "发送";
            _sendBtn.Size = new Size(92, 38);
            _sendBtn.FlatStyle = FlatStyle.Flat;
            _sendBtn.FlatAppearance.BorderSize = 0;
            _sendBtn.BackColor = Theme.Accent;
            _sendBtn.ForeColor = Color.White;
            _sendBtn.Font = new Font("微软雅黑", 10, FontStyle.Bold);
            _sendBtn.Cursor = Cursors.Hand;
            _sendBtn.Click += async delegate { await SendCurrentAsync(); };
            inputBar.Controls.Add(_sendBtn);

            Label hint = new Label();
            hint.Text = "Enter 发送，Shift+Enter 换行";
            hint.ForeColor = Color.FromArgb(160, 166, 175);
            hint.Font = Theme.FontSmall;
            hint.Location = new Point(21, 96);
            hint.Size = new Size(300, 18);
            inputBar.Controls.Add(hint);
            chat.Controls.Add(inputBar);

            // 消息区
            _messages = new FlowLayoutPanel();
            _messages.Dock = DockStyle.Fill;
            _messages.AutoScroll = true;
            _messages.FlowDirection = FlowDirection.TopDown;
            _messages.WrapContents = false;
            _messages.BackColor = Theme.Bg;
            _messages.Padding = new Padding(16, 12, 16, 12);
            _messages.Resize += delegate { RelayoutMessages(); };
            chat.Controls.Add(_messages);
            _messages.BringToFront();

            // 空态
            _emptyHint = new Label();
            _emptyHint.Text = "选择左侧会话，开始聊天";
            _emptyHint.ForeColor = Color.FromArgb(170, 176, 185);
            _emptyHint.Font = new Font("微软雅黑", 12);
            _emptyHint.TextAlign = ContentAlignment.MiddleCenter;
            _emptyHint.Dock = DockStyle.Fill;
            // Also Fill and in front of the message list, so it covers the pane until
            // OpenConversationAsync or UpdateHeader hides it.
            chat.Controls.Add(_emptyHint);
            _emptyHint.BringToFront();

            // 轻提示
            _toast = new Label();
            _toast.Visible = false;
            _toast.BackColor = Color.FromArgb(60, 60, 60);
            _toast.ForeColor = Color.White;
            _toast.TextAlign = ContentAlignment.MiddleCenter;
            _toast.Font = Theme.FontSmall;
            _toast.AutoSize = false;
            _toast.Size = new Size(320, 34);
            chat.Controls.Add(_toast);
            _toast.BringToFront();

            chat.Resize += delegate
            {
                // For a chat area 820 wide: input box 664, text box 640, send button at x 708,
                // toast at x (820 - 320) / 2 = 250.
                int inputW = Math.Max(220, chat.Width - 156);
                _inputWrap.Width = inputW;
                _input.Width = inputW - 24;
                _sendBtn.Location = new Point(chat.Width - 112, 14);
                _toast.Location = new Point((chat.Width - _toast.Width) / 2, 72);
            };

            _mainPanel.Controls.Add(chat);
            // Added after chat, the sidebar sits behind it in z-order and is docked first,
            // claiming its 300-pixel strip before chat fills the rest.
            _mainPanel.Controls.Add(sidebar);
            sidebar.Resize += delegate
            {
                // A 690-pixel-high sidebar gives a list from y 70 with height 620; Math.Max stops
                // a negative height.
                _convList.Bounds = new Rectangle(0, me.Height, sidebar.ClientSize.Width,
                    Math.Max(0, sidebar.ClientSize.Height - me.Height));
            };
            // Starting sizes until chat's first Resize; by the formula above they match a chat
            // width of 842 (686 + 156, 730 + 112).
            _inputWrap.Width = 686;
            _input.Width = _inputWrap.Width - 24;
            _sendBtn.Location = new Point(730, 14);
        }

        /// <summary>
        /// Disposes the socket and deletes the saved session, then restarts the process so the app
        /// comes back on the login page; failures in cleanup are ignored and the restart still
        /// happens.
        /// </summary>
        private void Logout()
        {
            try
            {
                if (_socket != null) { _socket.Dispose(); _socket = null; }
                if (File.Exists(_sessionFile)) File.Delete(_sessionFile);
            }
            catch { }
            Application.Restart();
        }

        // ------------------------------------------------------------------
        // 会话列表
        // ------------------------------------------------------------------
        private async Task RefreshConversationsAsync(bool force)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                List<Conv> list = await _api.GetConversationsAsync();
                Dictionary<string, long> seqs = await _api.GetMaxSeqsAsync();

                // 记录每个会话当前最新 seq
                _maxSeqs.Clear();
                foreach (KeyValuePair<string, long> kv in seqs) _maxSeqs[kv.Key] = kv.Value;

                // 收集待补齐头像/群名的 ID
                List<string> peerIDs = new List<string>();
                List<string> groupIDs = new List<string>();
                foreach (Conv c in list)
                {
                    // Peer IDs are collected only for single chats; group IDs for any conversation
                    // that has one.
                    if (c.SessionType == 1 && !string.IsNullOrEmpty(c.PeerID)) peerIDs.Add(c.PeerID);
                    if (c.GroupID.Length > 0) groupIDs.Add(c.GroupID);
                }
                Dictionary<string, UserInfo> users = await _api.GetUsersAsync(peerIDs.ToArray());
                Dictionary<string, string> names = await _api.GetGroupNamesAsync(groupIDs.ToArray());

                foreach (Conv c in list)
                {
                    if (c.SessionType == 1)
                    {
                        UserInfo u;
                        if (users.TryGetValue(c.PeerID, out u))
                        {
                            // Title falls back to the raw peer ID when the user is unknown or has
                            // an empty nickname; the avatar URL is only overwritten by a non-empty
                            // one.
                            c.Title = string.IsNullOrEmpty(u.Nickname) ? c.PeerID : u.Nickname;
                            if (!string.IsNullOrEmpty(u.FaceURL)) c.FaceURL = u.FaceURL;
                        }
                        else
                        {
                            c.Title = c.PeerID;
                        }
                    }
                    else
                    {
                        string g;
                        // A group with no returned name, or an empty one, gets a fixed label
                        // followed by its group ID.
                        c.Title = names.TryGetValue(c.GroupID, out g) && !string.IsNullOrEmpty(g)
                            ? g : "群聊 " + c.GroupID;
                    }

                    long sq;
                    // MaxSeq is overwritten only when the server reported a sequence for this ID.
                    if (_maxSeqs.TryGetValue(c.ConversationID, out sq)) c.MaxSeq = sq;
                }

                // New Conv objects replace the old ones, so unread counts and previews set by
                // HandleIncoming are replaced by what this fetch returned.
                _convs.Clear();
                _convs.AddRange(list);
                RebuildConversationList();
                // Re-syncs the chat header, since the open conversation's title may have changed.
                UpdateHeader();
            }
            catch (Exception ex)
            {
                SetToast("刷新会话失败：" + ex.Message);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Disposes every row and creates one per conversation, reselecting the row whose ID
        /// matches the open conversation and pointing _openConv at its new Conv object.
        /// </summary>
        private void RebuildConversationList()
        {
            string selID = _openConv != null ? _openConv.ConversationID : null;
            _selectedItem = null;

            List<Control> remove = new List<Control>();
            foreach (Control ctl in _convList.Controls) remove.Add(ctl);
            // Rows are detached first and then disposed, releasing the old items and their click
            // handlers.
            _convList.Controls.Clear();
            foreach (Control ctl in remove) ctl.Dispose();

            foreach (Conv c in _convs)
            {
                ConversationItem item = new ConversationItem(c);
                item.Width = Math.Max(200, _convList.ClientSize.Width - 22);
                if (selID != null && c.ConversationID == selID)
                {
                    item.Selected = true;
                    _selectedItem = item;
                    _openConv = c;
                }
                item.Click += async delegate(object s, EventArgs e)
                {
                    // Each row opens itself; the sender is always the ConversationItem this
                    // handler was attached to.
                    await OpenConversationAsync((ConversationItem)s);
                };
                _convList.Controls.Add(item);
            }

            // 调试自动化：自动打开第一个会话
            if (_demoAutoOpen && _openConv == null && _convList.Controls.Count > 0)
            {
                _demoAutoOpen = false;
                ConversationItem first = _convList.Controls[0] as ConversationItem;
                if (first != null)
                    BeginInvoke(new Action(async () => await OpenConversationAsync(first)));
            }
        }

        /// <summary>
        /// Moves the selection highlight, resets the pane and header for the chosen conversation,
        /// then loads its recent history.
        /// </summary>
        private async Task OpenConversationAsync(ConversationItem item)
        {
            if (_selectedItem != null) _selectedItem.Selected = false;
            _selectedItem = item;
            item.Selected = true;
            _openConv = item.Conv;
            // Zero until the history load sets it, so a poll in the meantime starts from sequence
            // 0.
            _openLastSeq = 0;
            _emptyHint.Visible = false;
            _chatTitle.Text = _openConv.Title;
            _chatSub.Text = _openConv.SessionType == 1 ? "单聊" : "群聊";
            ClearMessages();
            SetToast(string.Empty);
            await LoadHistoryAsync(_openConv);
        }

        // ------------------------------------------------------------------
        // 聊天区
        // ------------------------------------------------------------------
        private async Task LoadHistoryAsync(Conv conv)
        {
            try
            {
                long maxSeq = conv.MaxSeq;
                if (maxSeq <= 0 && _maxSeqs.ContainsKey(conv.ConversationID))
                    maxSeq = _maxSeqs[conv.ConversationID];
                if (maxSeq <= 0) { return; }

                long begin = Math.Max(0, maxSeq - 60);
                List<Msg> msgs = await _api.GetHistoryAsync(conv.ConversationID, begin, maxSeq + 1, 60);
                // Sorted ascending so rows are added oldest first.
                msgs.Sort(delegate(Msg a, Msg b) { return a.Seq.CompareTo(b.Seq); });
                // A late result for a conversation that is no longer open is dropped.
                if (_openConv.ConversationID != conv.ConversationID) return;

                // Clears anything added while the request was pending, along with the dedupe set,
                // so the history is rendered fresh.
                ClearMessages();
                foreach (Msg m in msgs)
                {
                    AddMessage(m, false);
                    if (m.Seq > _openLastSeq) _openLastSeq = m.Seq;
                }
                ScrollToBottom();

                // 已读：把未读数清零
                conv.Unread = 0;
                if (_selectedItem != null) _selectedItem.Invalidate();
            }
            catch (Exception ex)
            {
                SetToast("加载历史消息失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Detaches and disposes every row and resets the dedupe set, so duplicates are only
        /// detected within the current pane.
        /// </summary>
        private void ClearMessages()
        {
            List<Control> remove = new List<Control>();
            foreach (Control ctl in _messages.Controls) remove.Add(ctl);
            _messages.Controls.Clear();
            foreach (Control ctl in remove) ctl.Dispose();
            _seen.Clear();
        }

        /// <summary>
        /// Appends one message row. A message is skipped if either its server ID or its client ID
        /// is already recorded; e.g. after a local echo records "c:" plus its client ID, a pushed
        /// copy carrying the same client ID is skipped even though its server ID is new.
        /// </summary>
        private void AddMessage(Msg m, bool scroll)
        {
            // 去重：serverMsgID 与 clientMsgID 分别记录
            if (!string.IsNullOrEmpty(m.ServerMsgID))
            {
                if (_seen.Contains(m.ServerMsgID)) return;
                _seen.Add(m.ServerMsgID);
            }
            if (!string.IsNullOrEmpty(m.ClientMsgID))
            {
                string key = "c:" + m.ClientMsgID;
                if (_seen.Contains(key)) return;
                _seen.Add(key);
            }

            bool mine = m.IsMine(_api.UserID);
            // Session types 2 and 3 are both treated as group chats, matching ConversationIdOf.
            bool group = m.SessionType == 2 || m.SessionType == 3;

            // Bubbles wrap at 62% of the pane width with a floor of 220; an 800-pixel pane gives
            // 496.
            int maxW = Math.Max(220, (int)(_messages.ClientSize.Width * 0.62));
            Bubble bubble = new Bubble(ContentText.Preview(m.ContentType, m.Text, string.Empty), mine, m.SenderNickname, maxW);

            Panel wrap = new Panel();
            wrap.BackColor = Theme.Bg;
            wrap.Width = Math.Max(300, _messages.ClientSize.Width - 36);

            int topOffset = 0;
            // Only others' messages in group chats get a sender line, which pushes the bubble down
            // 20 pixels; the sender ID shows when the nickname is empty.
            if (!mine && group)
            {
                Label who = new Label();
                who.Text = string.IsNullOrEmpty(m.SenderNickname) ? m.SendID : m.SenderNickname;
                who.ForeColor = Theme.Sub;
                who.Font = Theme.FontSmall;
                who.AutoSize = true;
                who.Location = new Point(6, 0);
                wrap.Controls.Add(who);
                topOffset = 20;
            }

            wrap.Height = bubble.Height + topOffset + 10;
            // Own messages are right-aligned 6 pixels from the row edge; others sit at x 4.
            bubble.Location = new Point(mine ? wrap.Width - bubble.Width - 6 : 4, topOffset);
            wrap.Controls.Add(bubble);
            // RelayoutMessages finds each row's bubble through this Tag.
            wrap.Tag = bubble;

            _messages.Controls.Add(wrap);
            if (scroll) ScrollToBottom();
        }

        /// <summary>
        /// Reapplies AddMessage's width and position rules to every row after a resize. A row
        /// containing any Label is taken to have a sender line and gets the 20-pixel offset; the
        /// left position is clamped to at least 4.
        /// </summary>
        private void RelayoutMessages()
        {
            int wrapW = Math.Max(300, _messages.ClientSize.Width - 36);
            int maxW = Math.Max(220, (int)(_messages.ClientSize.Width * 0.62));
            foreach (Control ctl in _messages.Controls)
            {
                Bubble b = ctl.Tag as Bubble;
                if (b != null)
                {
                    ctl.Width = wrapW;
                    b.SetMaxWidth(maxW);
                    b.Left = b.Mine ? Math.Max(4, wrapW - b.Width - 6) : 4;
                    int offset = 0;
                    foreach (Control child in ctl.Controls)
                        if (child is Label) offset = 20;
                    b.Top = offset;
                    ctl.Height = b.Height + offset + 10;
                }
            }
        }

        private void ScrollToBottom()
        {
            // Nothing to scroll to in an empty pane; otherwise the last row is brought into view.
            if (_messages.Controls.Count == 0) return;
            _messages.ScrollControlIntoView(_messages.Controls[_messages.Controls.Count - 1]);
        }

        /// <summary>
        /// Sends the input box text to the open conversation: shows it at once as a local echo,
        /// then sends it over the socket. On success the conversation's preview and time are
        /// updated; on failure a toast is shown and the echo stays in the pane.
        /// </summary>
        private async Task SendCurrentAsync()
        {
            if (_openConv == null) { SetToast("请先选择一个会话"); return; }
            string text = _input.Text.Trim();
            if (text.Length == 0) return;
            // Checked before the box is cleared, so the typed text is kept when the socket is
            // down.
            if (_socket == null || !_socket.IsConnected)
            {
                SetToast("长连接未就绪，请稍后再试");
                return;
            }
            _input.Text = string.Empty;

            // 先本地回显，再通过 WS 发送
            Msg echo = new Msg();
            echo.SendID = _api.UserID;
            echo.SessionType = _openConv.SessionType;
            echo.ContentType = 101;
            echo.Text = text;
            echo.SendTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            echo.SenderNickname = _api.Nickname;
            // The client ID is "c" followed by the send time in milliseconds, formatted with
            // invariant culture; the same ID goes to the socket and into the dedupe set.
            echo.ClientMsgID = "c" + echo.SendTime.ToString(System.Globalization.CultureInfo.InvariantCulture);
            AddMessage(echo, true);
            Conv conv = _openConv;

            try
            {
                // A peer ID is sent only for single chats; the group ID is passed unchanged for
                // every session type.
                await _socket.SendTextAsync(
                    _openConv.SessionType == 1 ? _openConv.PeerID : string.Empty,
                    _openConv.GroupID, _openConv.SessionType, text, echo.ClientMsgID);
                // A refresh during the send leaves the open conversation as a fresh Conv.
                if (_openConv.ConversationID == conv.ConversationID) conv = _openConv;
                conv.LastText = text;
                conv.LastTime = echo.SendTime;
                _convList.Invalidate(true);
            }
            catch (Exception ex)
            {
                SetToast("发送失败：" + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // WS 回调
        // ------------------------------------------------------------------
        private void OnMessageReceived(Msg m)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(delegate { HandleIncoming(m); }));
            }
            catch { }
        }

        /// <summary>
        /// Updates the matching conversation's preview and time, bumps its unread count when
        /// another user's message arrives for a conversation that is not open, and appends the
        /// message if its conversation is open. Messages for IDs not in _convs only reach the pane.
        /// </summary>
        private void HandleIncoming(Msg m)
        {
            string convID = ConversationIdOf(m);
            Conv existing = null;
            foreach (Conv c in _convs)
                if (c.ConversationID == convID) { existing = c; break; }

            bool fromOthers = m.SendID != _api.UserID;
            if (existing != null)
            {
                existing.LastText = ContentText.Preview(m.ContentType, m.Text, string.Empty);
                existing.LastTime = m.SendTime;
                if (fromOthers && (_openConv == null || _openConv.ConversationID != convID))
                    existing.Unread++;
            }

            if (_openConv != null && _openConv.ConversationID == convID)
            {
                AddMessage(m, true);
                if (m.Seq > _openLastSeq) _openLastSeq = m.Seq;
            }

            _convList.Invalidate(true);
        }

        /// <summary>
        /// Builds the same ID both directions of a single chat map to: with SendID "b" and RecvID
        /// "a", ordinal order gives "si_a_b". Types 2 and 3 prefix the group ID with "g_" and
        /// "sg_".
        /// </summary>
        private static string ConversationIdOf(Msg m)
        {
            if (m.SessionType == 2) return "g_" + m.GroupID;
            if (m.SessionType == 3) return "sg_" + m.GroupID;
            // 单聊会话 ID 由双方 userID 字典序拼出
            return "si_" + (string.CompareOrdinal(m.SendID, m.RecvID) <= 0
                ? m.SendID + "_" + m.RecvID : m.RecvID + "_" + m.SendID);
        }

        /// <summary>
        /// A disconnect shows a reconnecting toast; a reconnect hides the toast, whatever message
        /// it was showing.
        /// </summary>
        private void OnConnectionChanged(bool connected)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (!connected) SetToast("长连接已断开，正在重连...");
                    else SetToast(string.Empty);
                }));
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 轮询：同步当前会话 + 刷新列表
        // ------------------------------------------------------------------
        private async void OnTimerTick(object sender, EventArgs e)
        {
            if (_socket == null || _api.UserID.Length == 0) return;
            _tick++;

            if (!_socket.IsConnected && _openConv != null)
                await SyncOpenConversationAsync();

            if (_tick % 4 == 0)
                await RefreshConversationsAsync(false);
        }

        /// <summary>
        /// Fetches messages past _openLastSeq when the server's latest sequence is ahead. With last
        /// 40 and server 45 it requests 40 to 46 with a limit of 50; 40 is filtered out and 41 to
        /// 45 are appended. All errors are silent.
        /// </summary>
        private async Task SyncOpenConversationAsync()
        {
            if (_openConv == null) return;
            try
            {
                Dictionary<string, long> seqs = await _api.GetMaxSeqsAsync();
                long maxSeq;
                if (!seqs.TryGetValue(_openConv.ConversationID, out maxSeq)) return;
                if (maxSeq <= _openLastSeq) return;

                // Kept to detect a switch to another conversation during the await; results for a
                // conversation that is no longer open are dropped.
                Conv conv = _openConv;
                List<Msg> msgs = await _api.GetHistoryAsync(
                    _openConv.ConversationID, Math.Max(0, _openLastSeq), maxSeq + 1, 50);
                msgs.Sort(delegate(Msg a, Msg b) { return a.Seq.CompareTo(b.Seq); });
                if (_openConv.ConversationID != conv.ConversationID) return;

                foreach (Msg m in msgs)
                {
                    if (m.Seq > _openLastSeq)
                    {
                        AddMessage(m, true);
                        _openLastSeq = m.Seq;
                    }
                }
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // 工具方法
        // ------------------------------------------------------------------
        private void UpdateHeader()
        {
            if (_openConv == null)
            {
                _chatTitle.Text = "飞鸽聊";
                _chatSub.Text = "选择一个会话开始聊天";
                _emptyHint.Visible = true;
            }
            else
            {
                _chatTitle.Text = _openConv.Title;
                _chatSub.Text = _openConv.SessionType == 1 ? "单聊" : "群聊";
                _emptyHint.Visible = false;
            }
        }

        /// <summary>
        /// Does nothing before the main view exists. A toast stays visible until another call
        /// replaces or clears it; an empty message hides it.
        /// </summary>
        private void SetToast(string message)
        {
            if (_toast == null) return;
            if (string.IsNullOrEmpty(message)) { _toast.Visible = false; return; }
            _toast.Text = message;
            _toast.Visible = true;
            _toast.BringToFront();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the socket connection on close; any exception from Dispose is ignored so
            // closing completes.
            try { if (_socket != null) _socket.Dispose(); } catch { }
            base.OnFormClosed(e);
        }
    }
}
