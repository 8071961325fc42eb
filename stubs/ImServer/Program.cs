// Stand-in for the IM server, written from what ApiClient and ImSocket send and read.
// HTTP API (POST JSON, errCode/errMsg/data replies) and the /msg_gateway WebSocket on one address.
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using ImServer;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();
Hub hub = new Hub();
await hub.SeedAsync(Path.Combine(AppContext.BaseDirectory, "seed.json"));
app.UseWebSockets();

app.MapPost("/chat/account/login", async (HttpContext ctx) =>
{
    JsonNode body = await ReadBodyAsync(ctx);
    string token = hub.Login(Js.Str(body, "email"), Js.Str(body, "password"));
    if (token == null)
    {
        await ReplyAsync(ctx, 20001, "wrong email or password", null);
        return;
    }
    string chatToken = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    await ReplyAsync(ctx, 0, string.Empty, new JsonObject { ["imToken"] = token, ["chatToken"] = chatToken, ["userID"] = hub.UserOfToken(token) });
});

// The body's userID is not trusted; every call works for the token's user.
MapApi("/api/user/get_users_info", (user, body) => hub.UsersInfo((body as JsonObject)?["userIDs"]));
MapApi("/api/group/get_groups_info", (user, body) => hub.GroupsInfo((body as JsonObject)?["groupIDs"]));
MapApi("/api/conversation/get_sorted_conversation_list", (user, body) =>
{
    JsonNode pagination = (body as JsonObject)?["pagination"];
    return hub.Conversations(user, Js.Num(pagination, "pageNumber", 1), Js.Num(pagination, "showNumber", 0));
});
MapApi("/api/msg/get_conversations_has_read_and_max_seq", (user, body) => hub.Seqs(user));
MapApi("/api/msg/pull_msg_by_seq", (user, body) => hub.Pull(user, (body as JsonObject)?["seqRanges"]));

app.Map("/msg_gateway", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        return;
    }
    string sendID = ctx.Request.Query["sendID"].ToString();
    string token = ctx.Request.Query["token"].ToString();
    int.TryParse(ctx.Request.Query["platformID"].ToString(), out int platformID);
    WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
    Conn conn = new Conn(sendID, platformID, ws);
    if (sendID.Length == 0 || hub.UserOfToken(token) != sendID)
    {
        await conn.SendAsync(Js.Frame(0, 1501, "token invalid", string.Empty));
        try
        {
            using CancellationTokenSource cts = new CancellationTokenSource(5000);
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "token invalid", cts.Token);
        }
        catch (Exception)
        {
        }
        return;
    }
    await conn.SendAsync(Js.Frame(0, 0, string.Empty, string.Empty));
    Conn old = hub.Attach(conn);
    if (old != null)
    {
        // Same user on the same platform: kick the older connection.
        await old.SendAsync(Js.Frame(2002, 0, string.Empty, string.Empty));
        await old.CloseAsync("kicked");
        _ = Task.Delay(5000).ContinueWith(t => old.Socket.Abort());
    }
    byte[] buffer = new byte[16 * 1024];
    MemoryStream frame = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                break;
            }
            frame.Write(buffer, 0, r.Count);
            if (r.EndOfMessage)
            {
                byte[] bytes = frame.ToArray();
                frame.SetLength(0);
                await HandleFrameAsync(conn, bytes);
            }
        }
    }
    catch (Exception)
    {
        // A broken socket just ends the connection.
    }
    finally
    {
        hub.Detach(conn);
        await conn.CloseAsync("bye");
    }
});

app.Run();

void MapApi(string path, Func<string, JsonNode, JsonObject> handler)
{
    app.MapPost(path, async (HttpContext ctx) =>
    {
        JsonNode body = await ReadBodyAsync(ctx);
        string user = hub.UserOfToken(ctx.Request.Headers["token"].ToString());
        if (user == null)
        {
            await ReplyAsync(ctx, 1501, "token invalid", null);
            return;
        }
        await ReplyAsync(ctx, 0, string.Empty, handler(user, body));
    });
}

// Client frames are JSON (binary or text); only 1003 (send message) is acted on.
async Task HandleFrameAsync(Conn conn, byte[] bytes)
{
    JsonNode env;
    Message m;
    try
    {
        env = JsonNode.Parse(bytes);
        if (Js.Num(env, "reqIdentifier", 0) != 1003)
        {
            return;
        }
        m = Proto.ReadMsgData(Convert.FromBase64String(Js.Str(env, "data")));
    }
    catch (Exception)
    {
        return;
    }
    string error = m.SendID == conn.UserID ? await hub.DeliverAsync(m) : "sendID is not this connection's user";
    if (error != null)
    {
        await conn.SendAsync(Js.Frame(1003, 1004, error, string.Empty, (env as JsonObject)?["msgIncr"]));
    }
}

static async Task<JsonNode> ReadBodyAsync(HttpContext ctx)
{
    try
    {
        return await JsonNode.ParseAsync(ctx.Request.Body);
    }
    catch (Exception)
    {
        return null;
    }
}

static Task ReplyAsync(HttpContext ctx, int errCode, string errMsg, JsonObject data)
{
    JsonObject reply = new JsonObject { ["errCode"] = errCode, ["errMsg"] = errMsg, ["data"] = data };
    ctx.Response.ContentType = "application/json; charset=utf-8";
    return ctx.Response.WriteAsync(reply.ToJsonString());
}
