// Stand-in for the IM server, written from what ApiClient and ImSocket send and read.
// In-memory state behind one lock: users, groups, messages per conversation, tokens, read seqs, sockets.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ImServer;

public sealed class Hub
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
    private readonly Dictionary<string, Group> _groups = new Dictionary<string, Group>();
    private readonly Dictionary<string, List<Message>> _msgs = new Dictionary<string, List<Message>>();
    private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
    private readonly Dictionary<string, long> _read = new Dictionary<string, long>();
    private readonly List<Conn> _conns = new List<Conn>();

    public async Task SeedAsync(string path)
    {
        JsonDocumentOptions options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip };
        JsonNode root = JsonNode.Parse(File.ReadAllText(path), null, options);
        foreach (JsonNode u in root["users"].AsArray())
        {
            _users[Js.Str(u, "userID")] = new User(Js.Str(u, "userID"), Js.Str(u, "email"), Js.Str(u, "password"), Js.Str(u, "nickname"), Js.Str(u, "faceURL"));
        }
        foreach (JsonNode g in root["groups"].AsArray())
        {
            _groups[Js.Str(g, "groupID")] = new Group(Js.Str(g, "groupID"), Js.Str(g, "groupName"), Js.Strings(g["members"]));
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (JsonNode s in root["messages"].AsArray())
        {
            Message m = new Message
            {
                SendID = Js.Str(s, "sendID"),
                RecvID = Js.Str(s, "recvID"),
                GroupID = Js.Str(s, "groupID"),
                ClientMsgID = "seed" + Guid.NewGuid().ToString("N"),
                SessionType = (int)Js.Num(s, "sessionType", 1),
                ContentType = 101,
                Content = Encoding.UTF8.GetBytes(new JsonObject { ["content"] = Js.Str(s, "text") }.ToJsonString()),
                SendTime = now - Js.Num(s, "minutesAgo", 0) * 60000,
            };
            string error = await DeliverAsync(m);
            if (error != null)
            {
                throw new InvalidDataException("seed message refused: " + error);
            }
        }
    }

    // A fresh token for the user, or null for a wrong e-mail or password; the user's older token stops working.
    public string Login(string email, string passwordMd5)
    {
        lock (_lock)
        {
            User u = _users.Values.FirstOrDefault(x => x.Email == email);
            string md5 = u == null ? null : Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(u.Password)));
            if (md5 == null || !string.Equals(md5, passwordMd5, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (string old in _tokens.Where(kv => kv.Value == u.UserID).Select(kv => kv.Key).ToList())
            {
                _tokens.Remove(old);
            }
            string token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = u.UserID;
            return token;
        }
    }

    public string UserOfToken(string token)
    {
        lock (_lock)
        {
            return _tokens.TryGetValue(token ?? string.Empty, out string user) ? user : null;
        }
    }

    public JsonObject UsersInfo(JsonNode ids)
    {
        JsonArray list = new JsonArray();
        lock (_lock)
        {
            foreach (string id in Js.Strings(ids).Where(_users.ContainsKey))
            {
                User u = _users[id];
                list.Add(new JsonObject { ["userID"] = u.UserID, ["nickname"] = u.Nickname, ["faceURL"] = u.FaceURL });
            }
        }
        return new JsonObject { ["usersInfo"] = list };
    }

    public JsonObject GroupsInfo(JsonNode ids)
    {
        JsonArray list = new JsonArray();
        lock (_lock)
        {
            foreach (string id in Js.Strings(ids).Where(_groups.ContainsKey))
            {
                list.Add(new JsonObject { ["groupID"] = id, ["groupName"] = _groups[id].GroupName });
            }
        }
        return new JsonObject { ["groupsInfo"] = list };
    }

    public JsonObject Conversations(string user, long page, long show)
    {
        JsonArray list = new JsonArray();
        lock (_lock)
        {
            // Newest last message first; conversations without one go last.
            IEnumerable<string> ids = ConversationsOf(user).OrderByDescending(id => Last(id)?.SendTime ?? 0);
            if (show > 0)
            {
                ids = ids.Skip((int)Math.Max(0, (page - 1) * show)).Take((int)show);
            }
            foreach (string id in ids)
            {
                long read = ReadSeq(user, id);
                JsonObject elem = new JsonObject { ["conversationID"] = id, ["unreadCount"] = MessagesOf(id).Count(m => m.Seq > read && m.SendID != user) };
                Message last = Last(id);
                if (last != null)
                {
                    elem["msgInfo"] = new JsonObject
                    {
                        ["sendID"] = last.SendID,
                        ["faceURL"] = last.SenderFaceURL,
                        ["contentType"] = last.ContentType,
                        ["content"] = Convert.ToBase64String(last.Content),
                        ["LatestMsgRecvTime"] = last.SendTime,
                    };
                }
                list.Add(elem);
            }
        }
        return new JsonObject { ["conversationElems"] = list };
    }

    public JsonObject Seqs(string user)
    {
        JsonObject seqs = new JsonObject();
        lock (_lock)
        {
            foreach (string id in ConversationsOf(user))
            {
                seqs[id] = new JsonObject { ["maxSeq"] = MessagesOf(id).Count, ["hasReadSeq"] = ReadSeq(user, id) };
            }
        }
        return new JsonObject { ["seqs"] = seqs };
    }

    public JsonObject Pull(string user, JsonNode ranges)
    {
        JsonObject msgs = new JsonObject();
        lock (_lock)
        {
            foreach (JsonNode r in ranges as JsonArray ?? new JsonArray())
            {
                string id = Js.Str(r, "conversationID");
                if (!IsMember(user, id) || msgs.ContainsKey(id))
                {
                    continue;
                }
                long begin = Js.Num(r, "begin", 0);
                long end = Js.Num(r, "end", long.MaxValue);
                long num = Js.Num(r, "num", 0);
                List<Message> found = MessagesOf(id).Where(m => m.Seq >= begin && m.Seq <= end).ToList();
                // The newest num of them, oldest first.
                List<Message> page = num > 0 && found.Count > num ? found.Skip(found.Count - (int)num).ToList() : found;
                JsonArray arr = new JsonArray();
                foreach (Message m in page)
                {
                    arr.Add(new JsonObject
                    {
                        ["sendID"] = m.SendID,
                        ["recvID"] = m.RecvID,
                        ["groupID"] = m.GroupID,
                        ["serverMsgID"] = m.ServerMsgID,
                        ["clientMsgID"] = m.ClientMsgID,
                        ["senderNickname"] = m.SenderNickname,
                        ["senderFaceURL"] = m.SenderFaceURL,
                        ["sessionType"] = m.SessionType,
                        ["contentType"] = m.ContentType,
                        ["content"] = Convert.ToBase64String(m.Content),
                        ["seq"] = m.Seq,
                        ["sendTime"] = m.SendTime,
                        ["status"] = m.Status,
                    });
                }
                msgs[id] = new JsonObject { ["Msgs"] = arr, ["isEnd"] = page.Count == found.Count };
            }
        }
        return new JsonObject { ["msgs"] = msgs };
    }

    // Adds the socket and returns the one it replaces (same user and platform), if any.
    public Conn Attach(Conn conn)
    {
        lock (_lock)
        {
            Conn old = _conns.FirstOrDefault(c => c.UserID == conn.UserID && c.PlatformID == conn.PlatformID);
            _conns.Remove(old);
            _conns.Add(conn);
            return old;
        }
    }

    public void Detach(Conn conn)
    {
        lock (_lock)
        {
            _conns.Remove(conn);
        }
    }

    // The one path for seed and sent messages: check, number, store, push. Returns an error or null.
    public async Task<string> DeliverAsync(Message m)
    {
        string id;
        List<Conn> targets;
        lock (_lock)
        {
            if (!_users.TryGetValue(m.SendID, out User sender))
            {
                return "unknown sender";
            }
            if (m.SessionType == 1)
            {
                if (!_users.ContainsKey(m.RecvID))
                {
                    return "unknown recvID";
                }
                id = "si_" + (string.CompareOrdinal(m.SendID, m.RecvID) <= 0 ? m.SendID + "_" + m.RecvID : m.RecvID + "_" + m.SendID);
            }
            else if (m.SessionType == 2 || m.SessionType == 3)
            {
                id = (m.SessionType == 2 ? "g_" : "sg_") + m.GroupID;
                if (!IsMember(m.SendID, id))
                {
                    return "not a member of group " + m.GroupID;
                }
            }
            else
            {
                return "unsupported sessionType " + m.SessionType;
            }
            if (!_msgs.ContainsKey(id))
            {
                _msgs[id] = new List<Message>();
            }
            m.Seq = _msgs[id].Count + 1;
            m.ServerMsgID = Guid.NewGuid().ToString("N");
            m.Status = 2;
            m.SenderNickname = sender.Nickname;
            m.SenderFaceURL = sender.FaceURL;
            m.SendTime = m.SendTime > 0 ? m.SendTime : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _msgs[id].Add(m);
            _read[m.SendID + "|" + id] = m.Seq;
            string key = id;
            targets = _conns.Where(c => IsMember(c.UserID, key)).ToList();
        }
        string frame = Js.Frame(2001, 0, string.Empty, Convert.ToBase64String(Proto.PushMessages(id, m)));
        bool[] sent = await Task.WhenAll(targets.Select(c => c.SendAsync(frame)));
        for (int i = 0; i < sent.Length; i++)
        {
            if (!sent[i])
            {
                Detach(targets[i]);
            }
        }
        return null;
    }

    // Single chats with a message, plus every group conversation the user is in.
    private List<string> ConversationsOf(string user)
    {
        IEnumerable<string> groups = _groups.Values.Where(g => g.Members.Contains(user)).Select(g => "sg_" + g.GroupID);
        return groups.Concat(_msgs.Keys.Where(id => IsMember(user, id))).Distinct().ToList();
    }

    private bool IsMember(string user, string id)
    {
        string[] parts = id.Split('_');
        if (parts[0] == "si")
        {
            return parts.Length == 3 && (parts[1] == user || parts[2] == user);
        }
        bool group = parts.Length == 2 && (parts[0] == "sg" || parts[0] == "g");
        return group && _groups.TryGetValue(parts[1], out Group g) && g.Members.Contains(user);
    }

    private List<Message> MessagesOf(string id)
    {
        return _msgs.TryGetValue(id, out List<Message> list) ? list : new List<Message>();
    }

    private Message Last(string id)
    {
        return MessagesOf(id).LastOrDefault();
    }

    private long ReadSeq(string user, string id)
    {
        return _read.TryGetValue(user + "|" + id, out long seq) ? seq : 0;
    }
}
