/*
 * Keeps a reconnecting WebSocket session to an OpenIM message gateway and exchanges chat messages
 * over it. Start launches a background loop that connects, gathers each frame's fragments into one
 * JSON envelope and waits 4 seconds before retrying after any drop or error. HandleFrame routes
 * each envelope by reqIdentifier: it handles the handshake, decodes base64 protobuf push batches
 * into Msg objects and handles kick notices. SendTextAsync builds a protobuf message body, and
 * SendReqAsync wraps it in a JSON envelope and sends it through a one-at-a-time gate. Subscriber
 * exceptions on every event are caught and ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalvoTro
{
    /// <summary>OpenIM 长连接：收发 WS 包（reqIdentifier/data），收发消息</summary>
    internal sealed class ImSocket : IDisposable
    {
        /// <summary>
        /// The gateway URL can be overridden by an environment variable, read once when the type
        /// first loads; without it, the built-in default is used.
        /// </summary>
        static readonly string WsHost = Environment.GetEnvironmentVariable("ZALVOTRO_WS_HOST") ?? "wss://im.chat.example/msg_gateway";
        readonly ApiClient _api;
        /// <summary>
        /// Serialises SendAsync calls, since a ClientWebSocket allows only one send in progress at
        /// a time.
        /// </summary>
        readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        ClientWebSocket _ws;
        CancellationTokenSource _cts;
        Task _loop;
        /// <summary>
        /// Counter behind each envelope's msgIncr, raised atomically so concurrent senders get
        /// distinct values 1, 2, 3 and so on.
        /// </summary>
        int _incr;
        volatile bool _disposed;
        volatile bool _connected;

        public event Action<Msg> MessageReceived;
        public event Action<bool> ConnectionChanged;
        public event Action<string> Log;

        public bool IsConnected { get { return _connected; } }

        public ImSocket(ApiClient api) { _api = api; }

        public void Start()
        {
            // A second call is ignored, so only one connect loop runs per instance, and it cannot
            // be restarted after Dispose.
            if (_loop != null) return;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_cts.Token));
        }

        /// <summary>
        /// Each pass runs one whole connection lifetime, so a thrown error or a closed socket both
        /// lead to the same wait-and-retry.
        /// </summary>
        async Task RunAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && !_disposed)
            {
                try { await ConnectOnceAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) { RaiseLog("WS: " + ex.Message); }
                // Always reported as down after a session ends, even if the handshake never
                // arrived; SetConnected stays quiet if the state was already false.
                SetConnected(false);
                if (ct.IsCancellationRequested || _disposed) break;
                // Cancelling during the 4-second wait throws, and the catch turns that into a
                // clean exit instead of another attempt.
                try { await Task.Delay(4000, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }

        void SetConnected(bool value)
        {
            // ConnectionChanged fires only on a real change, so repeated false calls from a kick
            // and then a drop raise it once.
            if (_connected == value) return;
            _connected = value;
            var h = ConnectionChanged;
            if (h != null) { try { h(value); } catch { } }
        }

        /// <summary>
        /// Returns when the server closes, the socket leaves the Open state or cancellation is
        /// requested; connect failures propagate to RunAsync.
        /// </summary>
        async Task ConnectOnceAsync(CancellationToken ct)
        {
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            // The query string carries the identity and token from ApiClient, escaped; operationID
            // is simply the current Unix time in milliseconds.
            string url = WsHost + "?sendID=" + Uri.EscapeDataString(_api.UserID) +
                "&token=" + Uri.EscapeDataString(_api.ImToken) +
                "&platformID=5&operationID=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                "&sdkType=js&isBackground=false&isMsgResp=true";
            RaiseLog("WS connecting...");
            // _ws is set only after a successful connect, so senders never see a half-open socket.
            try { await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false); } catch { ws.Dispose(); throw; }
            _ws = ws;
            RaiseLog("WS connected");
            var buf = new byte[64 * 1024];
            var ms = new MemoryStream();
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // A message larger than 64 KB arrives in several reads; chunks pile up in the
                    // stream until EndOfMessage.
                    ms.Write(buf, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        byte[] data = ms.ToArray();
                        // Resetting the length reuses one stream for the next message without
                        // keeping old bytes.
                        ms.SetLength(0);
                        HandleFrame(data);
                    }
                }
            }
            finally
            {
                // A close handshake is attempted only while the socket is still Open, with no
                // token so cancellation cannot cut it short; any failure is ignored.
                try { if (ws.State == WebSocketState.Open) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false); } catch { }
                ws.Dispose();
                // The field is cleared only if it still points at this socket, which also voids
                // any pending 900 ms handshake timer for it.
                if (ReferenceEquals(_ws, ws)) _ws = null;
            }
        }

        /// <summary>
        /// Frames that are not valid JSON, or that deserialize to null, are dropped silently.
        /// </summary>
        void HandleFrame(byte[] data)
        {
            string json = Encoding.UTF8.GetString(data);
            Dictionary<string, object> env;
            try { env = _json.Deserialize<Dictionary<string, object>>(json); } catch { return; }
            if (env == null) return;
            int reqId = JsonHelp.Int(env, "reqIdentifier");
            RaiseLog("[ws] frame req=" + reqId + " len=" + json.Length);
            int errCode = JsonHelp.Int(env, "errCode");
            // A non-zero errCode is logged and wins over every reqIdentifier case below.
            if (errCode != 0)
            {
                RaiseLog("WS error " + errCode + ": " + JsonHelp.Str(env, "errMsg"));
                return; // 连接保留，丢弃该帧
            }
            if (reqId == 0)
            {
                // IsConnected only turns true after a frame with reqIdentifier 0 and errCode 0
                // arrives, and then 900 ms later, not when the socket opens. SendTextAsync refuses
                // to send until then, and not at all if that socket has closed meanwhile.
                ClientWebSocket ws = _ws;
                Task.Run(async () =>
                {
                    await Task.Delay(900);
                    if (ReferenceEquals(_ws, ws)) SetConnected(true);
                });
                return;
            }
            if (reqId == 2001) // 推送消息
            {
                string b64 = JsonHelp.Str(env, "data");
                if (string.IsNullOrEmpty(b64)) return;
                byte[] push;
                try { push = Convert.FromBase64String(b64); } catch { return; }
                // One push can hold several messages; each decoded one is raised on its own, in
                // order, on the receive loop's thread.
                foreach (Msg m in DecodePush(push))
                {
                    var h = MessageReceived;
                    if (h != null) { try { h(m); } catch { } }
                }
                return;
            }
            // Marks the session down but leaves the socket open, so sending stays blocked until
            // the next handshake frame arrives.
            if (reqId == 2002) // 被踢下线
            {
                RaiseLog("WS kicked (another device logged in)");
                SetConnected(false);
                return;
            }
        }

        /// <summary>解码 pbmsg.PushMessages</summary>
        static List<Msg> DecodePush(byte[] push)
        {
            // The push is nested three deep: outer field 1 entries, each with a field 2 list,
            // whose field 1 entries are single MsgData bodies.
            var list = new List<Msg>();
            foreach (PbField f in Pb.Parse(push))
            {
                if (f.Field != 1 || f.Bytes == null) continue;
                var p = Pb.Parse(f.Bytes);
                byte[] single = Pb.GetBytes(p, 2);
                if (single == null) continue;
                foreach (PbField sf in Pb.Parse(single))
                {
                    if (sf.Field != 1 || sf.Bytes == null) continue;
                    Msg m = DecodeMsg(sf.Bytes);
                    if (m != null) list.Add(m);
                }
            }
            return list;
        }

        /// <summary>MsgData: 1 sendID 2 recvID 3 groupID 4 clientMsgID 5 serverMsgID 7 nick 8 face 9 session 11 type 12 content 14 seq 15 send_time 17 status</summary>
        static Msg DecodeMsg(byte[] data)
        {
            // Missing fields come back from Pb as their empty defaults, so a partial message still
            // decodes.
            var f = Pb.Parse(data);
            var m = new Msg();
            m.SendID = Pb.GetString(f, 1);
            m.RecvID = Pb.GetString(f, 2);
            m.GroupID = Pb.GetString(f, 3);
            m.ClientMsgID = Pb.GetString(f, 4);
            m.ServerMsgID = Pb.GetString(f, 5);
            m.SenderNickname = Pb.GetString(f, 7);
            m.SenderFaceURL = Pb.GetString(f, 8);
            m.SessionType = (int)Pb.GetInt(f, 9);
            m.ContentType = (int)Pb.GetInt(f, 11);
            m.Seq = Pb.GetInt(f, 14);
            m.SendTime = Pb.GetInt(f, 15);
            m.Status = (int)Pb.GetInt(f, 17);
            byte[] content = Pb.GetBytes(f, 12);
            if (content != null)
            {
                string cstr = Encoding.UTF8.GetString(content);
                m.Text = JsonHelp.TextFromContent(m.ContentType, cstr);
            }
            // Records with neither a positive Seq nor a sender are dropped; for example Seq 0 with
            // an empty SendID returns null, while Seq 5 with an empty SendID is kept.
            if (m.Seq <= 0 && string.IsNullOrEmpty(m.SendID)) return null;
            return m;
        }

        /// <summary>
        /// Checks the socket before building the envelope, so a request fails at once instead of
        /// waiting on the gate.
        /// </summary>
        async Task<Dictionary<string, object>> SendReqAsync(int reqId, byte[] data, CancellationToken ct)
        {
            ClientWebSocket ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) throw new InvalidOperationException("长连接未就绪");
            var env = new Dictionary<string, object>();
            env["reqIdentifier"] = reqId;
            env["token"] = _api.ImToken;
            env["sendID"] = _api.UserID;
            env["operationID"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
            env["msgIncr"] = Interlocked.Increment(ref _incr).ToString(CultureInfo.InvariantCulture);
            // A null payload is sent as an empty data string, not omitted.
            env["data"] = data == null ? string.Empty : Convert.ToBase64String(data);
            string json = _json.Serialize(env);
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // Waiting on the gate honours ct, but the payload was already built, so cancellation
            // here simply discards it.
            await _sendGate.WaitAsync(ct).ConfigureAwait(false);
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
            finally { _sendGate.Release(); }
            // The send is not matched to a server reply; this short pause only spaces out
            // consecutive requests.
            await Task.Delay(50, ct).ConfigureAwait(false);
            return new Dictionary<string, object>();
        }

        /// <summary>发送文本消息（contentType=101）</summary>
        public async Task<Msg> SendTextAsync(string recvID, string groupID, int sessionType, string text, string clientMsgID)
        {
            // Checks the handshake-confirmed flag, stricter than the raw socket state that
            // SendReqAsync checks.
            if (!IsConnected) throw new InvalidOperationException("连接中断，请稍后重试");
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Serialising the text alone escapes quotes and control characters before it is placed
            // in the content wrapper.
            string contentJson = "{\"content\":" + _json.Serialize(text) + "}";
            byte[] req = Pb.Build(ms =>
            {
                Pb.WriteString(ms, 1, _api.UserID);
                Pb.WriteString(ms, 2, recvID);
                Pb.WriteString(ms, 3, groupID);
                Pb.WriteString(ms, 4, clientMsgID);
                Pb.WriteInt(ms, 6, 5);   // platformID
                Pb.WriteString(ms, 7, _api.Nickname);
                Pb.WriteString(ms, 8, _api.FaceURL);
                Pb.WriteInt(ms, 9, sessionType);
                Pb.WriteInt(ms, 10, 100); // MsgFrom_User
                Pb.WriteInt(ms, 11, 101); // TEXT
                Pb.WriteBytes(ms, 12, Encoding.UTF8.GetBytes(contentJson));
                Pb.WriteInt(ms, 15, now);
                Pb.WriteInt(ms, 16, now);
                Pb.WriteInt(ms, 17, 1);   // SENDING
            });
            await SendReqAsync(1003, req, CancellationToken.None).ConfigureAwait(false); // 发送消息
            // Returns a local echo built from the sent fields, with no ServerMsgID or Seq, because
            // no server acknowledgement is read.
            return new Msg
            {
                SendID = _api.UserID, RecvID = recvID, GroupID = groupID, ClientMsgID = clientMsgID,
                SessionType = sessionType, ContentType = 101, SenderNickname = _api.Nickname,
                SendTime = now, Text = text
            };
        }

        void RaiseLog(string s)
        {
            var h = Log;
            if (h != null) { try { h(s); } catch { } }
        }

        /// <summary>
        /// Setting _disposed first stops the loop from reconnecting even if the cancellation or
        /// socket disposal throws.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (_cts != null) { try { _cts.Cancel(); } catch { } }
            try { if (_ws != null) _ws.Dispose(); } catch { }
        }
    }
}
