/*
 * Shared helpers for integration tests: fixed seed accounts, their session ids, login and
 * socket-connect helpers, and a polling wait. ConnectAsync takes a client already logged in
 * through LoginAsync and returns only once the socket reports connected. Test parallelization is
 * off assembly-wide, so tests using these shared accounts run one at a time.
 */
using System;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoTro.Tests
{
    // 测试用的种子账号（见 stubs/ImServer/seed.json）和连接辅助
    internal static class StandIn
    {
        public const string Password = "123456";
        public const string Alice = "alice@zalvotro.test";
        public const string Bob = "bob@zalvotro.test";
        public const string Carol = "carol@zalvotro.test";
        public const string AliceBob = "si_u1001_u1002";
        public const string AliceCarol = "si_u1001_u1003";
        public const string Group = "sg_g3001";

        public static async Task<ApiClient> LoginAsync(string email)
        {
            ApiClient api = new ApiClient();
            await api.LoginAsync(email, Password);
            await api.EnsureSelfInfoAsync();
            return api;
        }

        public static async Task<ImSocket> ConnectAsync(ApiClient api)
        {
            ImSocket sock = new ImSocket(api);
            sock.Start();
            await WaitAsync(() => sock.IsConnected);
            return sock;
        }

        public static async Task WaitAsync(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            // Polls every 50 ms for up to 15 seconds, then checks once more, so a condition met at
            // the deadline still passes.
            while (!condition() && DateTime.UtcNow < end)
            {
                await Task.Delay(50);
            }
            Assert.True(condition(), "timed out");
        }

        public static string Unique(string prefix)
        {
            // Appends the first 8 hex digits of a new GUID, e.g. "msg 3f2a9c1b", so each run's
            // text is distinguishable.
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
