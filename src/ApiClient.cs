/*
 * Wraps a JSON-over-HTTP chat server: every call goes through PostAsync, which serializes a
 * dictionary body, sends it with an operationID header and, when asked, the stored token, then
 * unwraps the reply's errCode/data envelope or throws ApiException. LoginAsync must run first,
 * because it fills UserID and ImToken, which the later calls put in their bodies and headers. The
 * fetch methods turn the loosely typed data dictionaries into Conv, Msg and UserInfo objects,
 * skipping entries of the wrong shape instead of failing. Message content arrives base64-encoded
 * and is passed through DecodeBase64 before any text is pulled out of it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ZalvoTro
{
    // OpenIM HTTP API 客户端。
    // token 放请求头 token，operationID 用毫秒时间戳加随机数。
    internal sealed class ApiClient
    {
        /// <summary>
        /// Read once, when the type is first used, so changing the variable later has no effect;
        /// paths are appended directly, so the value should not end with a slash.
        /// </summary>
        public static readonly string Host = Environment.GetEnvironmentVariable("ZALVOTRO_HOST") ?? "https://im.example";

        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Mutable session state: LoginAsync writes UserID, ImToken and ChatToken,
        /// EnsureSelfInfoAsync writes Nickname and FaceURL, and the other calls read UserID and
        /// ImToken.
        /// </summary>
        public string UserID = string.Empty;
        public string ImToken = string.Empty;
        public string ChatToken = string.Empty;
        public string Nickname = string.Empty;
        public string FaceURL = string.Empty;

        public ApiClient()
        {
            HttpClientHandler handler = new HttpClientHandler();
            // Compressed replies are unpacked by the handler, so ReadAsStringAsync in PostAsync
            // always sees plain text.
            handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            _http = new HttpClient(handler);
            // A request longer than 20 seconds makes SendAsync throw a cancellation exception
            // instead of an ApiException.
            _http.Timeout = TimeSpan.FromSeconds(20);
        }

        private static string OpId()
        {
            long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Produces the millisecond count followed by a three-digit random suffix, e.g. a
            // 13-digit count plus 512 gives a 16-digit ID; the suffix separates calls made within
            // the same millisecond.
            return ms.ToString(CultureInfo.InvariantCulture) + new Random().Next(100, 999).ToString(CultureInfo.InvariantCulture);
        }

        private async Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body, bool withToken)
        {
            string url = Host + path;
            // A null body is sent as an empty JSON object rather than as null.
            string json = _json.Serialize(body ?? new Dictionary<string, object>());
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, url))
            {
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("operationID", OpId());
                // The token header is left out for unauthenticated calls such as login, and also
                // while ImToken is still empty.
                if (withToken && !string.IsNullOrEmpty(ImToken))
                {
                    req.Headers.TryAddWithoutValidation("token", ImToken);
                }
                using (HttpResponseMessage resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    // The body is read before the status check, though a failing status only
                    // reports the code and never the body text.
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        throw new ApiException((int)resp.StatusCode, "HTTP " + (int)resp.StatusCode);
                    }
                    // Three failure paths in order: HTTP status, unparseable or null JSON (code
                    // -1), then a non-zero errCode carrying the server's errMsg.
                    Dictionary<string, object> obj = _json.Deserialize<Dictionary<string, object>>(text);
                    if (obj == null)
                    {
                        throw new ApiException(-1, "bad response");
                    }
                    int errCode = JsonHelp.Int(obj, "errCode");
                    if (errCode != 0)
                    {
                        throw new ApiException(errCode, JsonHelp.Str(obj, "errMsg"));
                    }
                    // A missing or non-object data field becomes an empty dictionary, so callers
                    // never receive null.
                    return JsonHelp.Dict(DictExt.GetValueOrDefault(obj, "data")) ?? new Dictionary<string, object>();
                }
            }
        }

        // MD5 登录，保存 imToken
        public async Task LoginAsync(string email, string password)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["email"] = email;
            // Only the MD5 hex of the password is sent, never the plain text.
            body["password"] = JsonHelp.Md5Hex(password);
            body["platform"] = 5;
            Dictionary<string, object> data = await PostAsync("/chat/account/login", body, false);
            // The three fields are assigned before the check below, so after a failed login they
            // hold whatever the reply contained, possibly empty.
            ImToken = JsonHelp.Str(data, "imToken");
            ChatToken = JsonHelp.Str(data, "chatToken");
            UserID = JsonHelp.Str(data, "userID");
            if (string.IsNullOrEmpty(ImToken) || string.IsNullOrEmpty(UserID))
            {
                throw new ApiException(-2, "登录失败：未获取到 token");
            }
        }

        // 拉取当前用户基本信息（昵称/头像）
        public async Task EnsureSelfInfoAsync()
        {
            // Depends on a prior login, since it both sends UserID and needs ImToken for the token
            // header.
            Dictionary<string, UserInfo> dict = await GetUsersAsync(new string[] { UserID });
            UserInfo self;
            if (dict.TryGetValue(UserID, out self))
            {
                Nickname = self.Nickname;
                FaceURL = self.FaceURL;
            }
            // When the lookup finds nothing the previous Nickname is kept, and if that is empty
            // too the user ID stands in as a display name.
            if (string.IsNullOrEmpty(Nickname))
            {
                Nickname = UserID;
            }
        }

        // 拉会话列表
        public async Task<List<Conv>> GetConversationsAsync()
        {
            Dictionary<string, object> pagination = new Dictionary<string, object>();
            pagination["pageNumber"] = 1;
            // Only the first page of up to 100 conversations is requested; anything beyond that is
            // not fetched.
            pagination["showNumber"] = 100;
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["userID"] = UserID;
            body["pagination"] = pagination;
            Dictionary<string, object> result = await PostAsync("/api/conversation/get_sorted_conversation_list", body, true);
            List<Conv> list = new List<Conv>();
            List<object> elems = JsonHelp.List(DictExt.GetValueOrDefault(result, "conversationElems"));
            if (elems == null)
            {
                return list;
            }
            foreach (object item in elems)
            {
                Dictionary<string, object> e = JsonHelp.Dict(item);
                if (e == null)
                {
                    continue;
                }
                Conv conv = Conv.FromConversationID(JsonHelp.Str(e, "conversationID"));
                conv.Unread = JsonHelp.Int(e, "unreadCount");
                Dictionary<string, object> msgInfo = JsonHelp.Dict(DictExt.GetValueOrDefault(e, "msgInfo"));
                if (msgInfo != null)
                {
                    // LastTime, LastText and FaceURL are only set when msgInfo is present;
                    // otherwise they keep whatever Conv.FromConversationID gave them.
                    conv.LastTime = JsonHelp.Lng(msgInfo, "LatestMsgRecvTime");
                    int lastType = JsonHelp.Int(msgInfo, "contentType");
                    string lastContent = JsonHelp.Str(msgInfo, "content");
                    string lastDecoded = DecodeBase64(lastContent);
                    conv.LastText = ContentText.Preview(lastType, JsonHelp.TextFromContent(lastType, lastDecoded), lastDecoded);
                    // 单聊会话的头像在最后一条消息的 faceURL 里（通常是对方头像）
                    string lastSender = JsonHelp.Str(msgInfo, "sendID");
                    // The last message's face is taken only when someone other than the current
                    // user sent it, so the conversation never shows the user's own avatar.
                    if (conv.SessionType == 1 && lastSender != UserID)
                    {
                        conv.FaceURL = JsonHelp.Str(msgInfo, "faceURL");
                    }
                }
                // 单聊会话 ID = si_userIDa_userIDb，可反解出对方 userID
                if (conv.SessionType == 1)
                {
                    string[] parts = conv.ConversationID.Split(new char[] { '_' });
                    if (parts.Length >= 3)
                    {
                        // Example: with ID "si_alice_bob" and UserID "alice", parts are
                        // ["si","alice","bob"] and PeerID becomes "bob"; with UserID "bob" it
                        // becomes "alice".
                        conv.PeerID = parts[1] == UserID ? parts[2] : parts[1];
                    }
                }
                list.Add(conv);
            }
            return list;
        }

        // 拉会话各自 maxSeq
        public async Task<Dictionary<string, long>> GetMaxSeqsAsync()
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["userID"] = UserID;
            Dictionary<string, object> data = await PostAsync("/api/msg/get_conversations_has_read_and_max_seq", body, true);
            Dictionary<string, long> dict = new Dictionary<string, long>();
            // Each key of seqs is a conversation ID mapped to an object whose maxSeq is copied
            // into the result.
            Dictionary<string, object> seqs = JsonHelp.Dict(DictExt.GetValueOrDefault(data, "seqs"));
            if (seqs != null)
            {
                foreach (KeyValuePair<string, object> kv in seqs)
                {
                    Dictionary<string, object> one = JsonHelp.Dict(kv.Value);
                    dict[kv.Key] = JsonHelp.Lng(one, "maxSeq");
                }
            }
            return dict;
        }

        // 拉历史消息（按 seq 范围，begin/end 为会话内的 seq）
        public async Task<List<Msg>> GetHistoryAsync(string conversationID, long begin, long end, int num)
        {
            Dictionary<string, object> range = new Dictionary<string, object>();
            range["conversationID"] = conversationID;
            // begin and end are seq numbers inside this one conversation; num is sent alongside
            // them as the count to return.
            range["begin"] = begin;
            range["end"] = end;
            range["num"] = num;
            List<object> ranges = new List<object>();
            ranges.Add(range);
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["userID"] = UserID;
            body["seqRanges"] = ranges;
            Dictionary<string, object> data = await PostAsync("/api/msg/pull_msg_by_seq", body, true);
            List<Msg> result = new List<Msg>();
            Dictionary<string, object> msgs = JsonHelp.Dict(DictExt.GetValueOrDefault(data, "msgs"));
            if (msgs == null)
            {
                return result;
            }
            // The reply groups messages by conversation ID, so only the bag for the requested
            // conversation is read.
            Dictionary<string, object> convBag = JsonHelp.Dict(DictExt.GetValueOrDefault(msgs, conversationID));
            if (convBag == null)
            {
                return result;
            }
            // Both "Msgs" and "msgs" are accepted, with the capitalized key tried first.
            List<object> arr = JsonHelp.List(DictExt.GetValueOrDefault(convBag, "Msgs")) ?? JsonHelp.List(DictExt.GetValueOrDefault(convBag, "msgs"));
            if (arr == null)
            {
                return result;
            }
            foreach (object item in arr)
            {
                Dictionary<string, object> m = JsonHelp.Dict(item);
                // Entries that are not objects or have a non-positive seq come back null and are
                // dropped.
                Msg msg = MsgFromJson(m);
                if (msg != null)
                {
                    result.Add(msg);
                }
            }
            return result;
        }

        // 把一条消息字典翻译成 Msg（含解码 base64）
        private Msg MsgFromJson(Dictionary<string, object> d)
        {
            if (d == null)
            {
                return null;
            }
            Msg m = new Msg();
            m.SendID = JsonHelp.Str(d, "sendID");
            m.RecvID = JsonHelp.Str(d, "recvID");
            m.GroupID = JsonHelp.Str(d, "groupID");
            m.ServerMsgID = JsonHelp.Str(d, "serverMsgID");
            m.ClientMsgID = JsonHelp.Str(d, "clientMsgID");
            m.SenderNickname = JsonHelp.Str(d, "senderNickname");
            m.SenderFaceURL = JsonHelp.Str(d, "senderFaceURL");
            m.SessionType = JsonHelp.Int(d, "sessionType");
            m.ContentType = JsonHelp.Int(d, "contentType");
            m.Seq = JsonHelp.Lng(d, "seq");
            m.SendTime = JsonHelp.Lng(d, "sendTime");
            m.Status = JsonHelp.Int(d, "status");
            // The content is decoded before text extraction, so TextFromContent always receives
            // the decoded string, or the raw string when decoding fails.
            string raw = DecodeBase64(JsonHelp.Str(d, "content"));
            m.Text = JsonHelp.TextFromContent(m.ContentType, raw);
            // seq<=0 的按无效丢弃
            if (m.Seq <= 0)
            {
                return null;
            }
            return m;
        }

        // 批量拉用户信息（OpenIM: /api/user/get_users_info，返回 usersInfo[{userID,nickname,faceURL}]）
        public async Task<Dictionary<string, UserInfo>> GetUsersAsync(string[] userIDs)
        {
            Dictionary<string, UserInfo> dict = new Dictionary<string, UserInfo>();
            // A null or empty list returns an empty dictionary without any request.
            if (userIDs == null || userIDs.Length == 0)
            {
                return dict;
            }
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["userIDs"] = userIDs;
            Dictionary<string, object> data = await PostAsync("/api/user/get_users_info", body, true);
            List<object> list = JsonHelp.List(DictExt.GetValueOrDefault(data, "usersInfo"));
            if (list != null)
            {
                foreach (object item in list)
                {
                    Dictionary<string, object> u = JsonHelp.Dict(item);
                    if (u != null)
                    {
                        UserInfo info = new UserInfo();
                        info.UserID = JsonHelp.Str(u, "userID");
                        info.Nickname = JsonHelp.Str(u, "nickname");
                        info.FaceURL = JsonHelp.Str(u, "faceURL");
                        // Keyed by the returned userID, so a repeated ID keeps the last entry and
                        // callers look up by the ID they asked for.
                        dict[info.UserID] = info;
                    }
                }
            }
            return dict;
        }

        // 批量拉群名（OpenIM: /api/group/get_groups_info，返回 groupsInfo[{groupID,groupName}]）
        public async Task<Dictionary<string, string>> GetGroupNamesAsync(string[] groupIDs)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (groupIDs == null || groupIDs.Length == 0)
            {
                return dict;
            }
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["groupIDs"] = groupIDs;
            Dictionary<string, object> data = await PostAsync("/api/group/get_groups_info", body, true);
            List<object> list = JsonHelp.List(DictExt.GetValueOrDefault(data, "groupsInfo"));
            if (list != null)
            {
                foreach (object item in list)
                {
                    Dictionary<string, object> g = JsonHelp.Dict(item);
                    if (g != null)
                    {
                        // A repeated groupID keeps the last name seen; groups missing from the
                        // reply are simply absent from the dictionary.
                        dict[JsonHelp.Str(g, "groupID")] = JsonHelp.Str(g, "groupName");
                    }
                }
            }
            return dict;
        }

        // base64 解码为 UTF-8 字符串（解不出来就返回原串）
        public static string DecodeBase64(string b64)
        {
            // Null and empty both become an empty string, so callers never get null back.
            if (string.IsNullOrEmpty(b64))
            {
                return string.Empty;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(b64);
                // Bytes that are not valid UTF-8 do not throw here; they are turned into
                // replacement characters.
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Any decode failure returns the input unchanged, e.g. "not-base64!" comes back as
                // is, so plain-text content still shows.
                return b64;
            }
        }
    }
}
