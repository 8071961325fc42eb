// Stand-in for the IM server, written from what ApiClient and ImSocket send and read.
// Records, the per-socket sender, protobuf by field number, JSON helpers.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Google.Protobuf;

namespace ImServer;

public sealed record User(string UserID, string Email, string Password, string Nickname, string FaceURL);

public sealed record Group(string GroupID, string GroupName, List<string> Members);

public sealed class Message
{
    public string SendID = string.Empty;
    public string RecvID = string.Empty;
    public string GroupID = string.Empty;
    public string ClientMsgID = string.Empty;
    public string ServerMsgID = string.Empty;
    public string SenderNickname = string.Empty;
    public string SenderFaceURL = string.Empty;
    public int SessionType;
    public int ContentType;
    public byte[] Content = Array.Empty<byte>();
    public long Seq;
    public long SendTime;
    public int Status;
}

public sealed class Conn
{
    public readonly string UserID;
    public readonly int PlatformID;
    public readonly WebSocket Socket;
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    public Conn(string userID, int platformID, WebSocket socket)
    {
        UserID = userID;
        PlatformID = platformID;
        Socket = socket;
    }

    // One send or close at a time per socket; false when the socket is gone.
    public Task<bool> SendAsync(string text)
    {
        return GuardAsync(() => Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));
    }

    public Task<bool> CloseAsync(string reason)
    {
        return GuardAsync(() => Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived
            ? Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None)
            : Task.CompletedTask);
    }

    private async Task<bool> GuardAsync(Func<Task> action)
    {
        await _gate.WaitAsync();
        try
        {
            await action();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }
}

public static class Proto
{
    public static Message ReadMsgData(byte[] data)
    {
        Message m = new Message();
        CodedInputStream input = new CodedInputStream(data);
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            switch (WireFormat.GetTagFieldNumber(tag))
            {
                case 1: m.SendID = input.ReadString(); break;
                case 2: m.RecvID = input.ReadString(); break;
                case 3: m.GroupID = input.ReadString(); break;
                case 4: m.ClientMsgID = input.ReadString(); break;
                case 9: m.SessionType = (int)input.ReadInt64(); break;
                case 11: m.ContentType = (int)input.ReadInt64(); break;
                case 12: m.Content = input.ReadBytes().ToByteArray(); break;
                case 15: m.SendTime = input.ReadInt64(); break;
                default: input.SkipLastField(); break;
            }
        }
        return m;
    }

    // PushMessages { 1: entry { 1: conversationID, 2: PullMsgs { 1: MsgData } } }
    public static byte[] PushMessages(string conversationID, Message m)
    {
        byte[] pull = Build(o => Bytes(o, 1, MsgData(m)));
        byte[] entry = Build(o =>
        {
            Str(o, 1, conversationID);
            Bytes(o, 2, pull);
        });
        return Build(o => Bytes(o, 1, entry));
    }

    private static byte[] MsgData(Message m)
    {
        return Build(o =>
        {
            Str(o, 1, m.SendID);
            Str(o, 2, m.RecvID);
            Str(o, 3, m.GroupID);
            Str(o, 4, m.ClientMsgID);
            Str(o, 5, m.ServerMsgID);
            Str(o, 7, m.SenderNickname);
            Str(o, 8, m.SenderFaceURL);
            Int(o, 9, m.SessionType);
            Int(o, 11, m.ContentType);
            Bytes(o, 12, m.Content);
            Int(o, 14, m.Seq);
            Int(o, 15, m.SendTime);
            Int(o, 17, m.Status);
        });
    }

    private static byte[] Build(Action<CodedOutputStream> write)
    {
        MemoryStream ms = new MemoryStream();
        CodedOutputStream output = new CodedOutputStream(ms);
        write(output);
        output.Flush();
        return ms.ToArray();
    }

    private static void Str(CodedOutputStream o, int field, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            o.WriteTag(field, WireFormat.WireType.LengthDelimited);
            o.WriteString(value);
        }
    }

    private static void Bytes(CodedOutputStream o, int field, byte[] value)
    {
        o.WriteTag(field, WireFormat.WireType.LengthDelimited);
        o.WriteBytes(ByteString.CopyFrom(value));
    }

    private static void Int(CodedOutputStream o, int field, long value)
    {
        if (value != 0)
        {
            o.WriteTag(field, WireFormat.WireType.Varint);
            o.WriteInt64(value);
        }
    }
}

public static class Js
{
    // A server frame; msgIncr only on a refused send.
    public static string Frame(int reqIdentifier, int errCode, string errMsg, string data, JsonNode msgIncr = null)
    {
        JsonObject frame = new JsonObject { ["reqIdentifier"] = reqIdentifier, ["errCode"] = errCode, ["errMsg"] = errMsg, ["data"] = data };
        if (msgIncr != null)
        {
            frame["msgIncr"] = msgIncr.DeepClone();
        }
        return frame.ToJsonString();
    }

    public static string Str(JsonNode node, string key)
    {
        JsonValue v = (node as JsonObject)?[key] as JsonValue;
        return v == null ? string.Empty : v.TryGetValue(out string s) ? s : v.ToJsonString();
    }

    // Numbers may come as JSON numbers (long or not) or as strings.
    public static long Num(JsonNode node, string key, long fallback)
    {
        JsonValue v = (node as JsonObject)?[key] as JsonValue;
        if (v != null && v.TryGetValue(out double d))
        {
            return v.TryGetValue(out long l) ? l : (long)d;
        }
        return long.TryParse(Str(node, key), out long parsed) ? parsed : fallback;
    }

    public static List<string> Strings(JsonNode node)
    {
        return (node as JsonArray ?? new JsonArray()).OfType<JsonValue>().Select(v => v.TryGetValue(out string s) ? s : null).Where(s => s != null).ToList();
    }
}
