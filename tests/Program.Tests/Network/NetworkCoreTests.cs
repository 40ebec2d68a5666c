/*
 * Checks three pieces of client networking code against a running engine. The domain probe must
 * pick the address that answers from a mixed list, and return null when none answers. A system
 * time packet must calibrate the server clock only when it carries a time. The Gzip helper must
 * read both its own Base64 output and the unpadded URL-safe alphabet. Await is the shared bridge:
 * it turns a UniTask into a value the synchronous xUnit tests can assert on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using BaseService;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Program.Tests.Jobs;
using Public.Tools;
using UnityEngine;
using Utility;
using Utility.Singleton;
using Xunit;

namespace Program.Tests.Network
{
    /// <summary>The rules that boot and login rest on: the domain probe, packet routing, the clock, spec decoding.</summary>
    [Collection("Engine")]
    public class NetworkCoreTests
    {
        /// <summary>
        /// Blocks the test on a UniTask by pumping the engine's loop rather than blocking the
        /// thread the task may need to continue on.
        /// </summary>
        private static string Await(UniTask<string> task)
        {
            string result = null;
            bool done = false;
            // UniTask.Void starts the continuation without awaiting it; done only flips after
            // result is written, so RunUntil's condition also guards the read on the return line.
            UniTask.Void(async () => { result = await task; done = true; });
            Assert.True(Engine.RunUntil(() => done, 1200), "the probe did not finish");
            return result;
        }

        [Fact]
        public void DomainSelector_picks_the_domain_that_answers_and_null_when_none_does()
        {
            var server = GameServerFixture.Shared;
            Engine.Initialize();
            string live = $"127.0.0.1:{server.Port}";
            string dead = "127.0.0.1:1";

            // The dead port and the empty string must both lose to the fixture's real port,
            // whatever their order in the list.
            Assert.Equal(live, Await(DomainSelector.PickFastestAsync(new[] { dead, "", live }, "https://", "/api/pipes", 3000, CancellationToken.None)));
            // With no address answering within the 1000 timeout, the probe gives null instead of
            // throwing.
            Assert.Null(Await(DomainSelector.PickFastestAsync(new[] { dead }, "https://", "/api/pipes", 1000, CancellationToken.None)));
        }

        [Fact]
        public void A_system_time_packet_calibrates_the_server_clock_and_one_without_a_time_does_not()
        {
            Engine.Initialize();
            GeneralServiceLocator.Inst.Register<ServerTimeStamp>();
            var clock = GeneralServiceLocator.Inst.GetService<ServerTimeStamp>();
            var handlers = new BaseServicePacketHandler();
            handlers.Initialize(null);
            try
            {
                // One hour (3,600,000 ms) ahead of local time, so a clock still reading local time
                // would fail the range check below.
                long serverNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3_600_000;
                PacketHandlerEvent.Trigger(PacketHandlerType.Server, JObject.Parse($"{{\"t\":\"system\",\"m\":\"time\",\"c\":{serverNow}}}"), "system|time");
                Assert.Equal(serverNow, clock.LastCalibratedAt);
                // The clock must run from the calibrated value: its reading sits 0 to 5000 ms past
                // serverNow, the time spent since the packet.
                Assert.InRange(clock.GetTimeStamp() - serverNow, 0, 5000);

                // Same route but without "c": the last calibration must stay as it was.
                PacketHandlerEvent.Trigger(PacketHandlerType.Server, JObject.Parse("{\"t\":\"system\",\"m\":\"time\"}"), "system|time");
                Assert.Equal(serverNow, clock.LastCalibratedAt);
            }
            finally
            {
                // Runs the handlers' teardown even when an assertion above fails.
                handlers.OnDestroyEvent();
            }
        }

        [Fact]
        public void Gzip_reads_its_own_packing_and_the_url_safe_form_without_padding()
        {
            const string text = "{\"Remark\":\"技能 ~?>\"}";
            var gzip = Singleton<Gzip>.Inst;
            Assert.Equal(text, gzip.DecompressString(gzip.GZipCompressString(text)));

            var packed = new MemoryStream();
            using (var z = new GZipStream(packed, CompressionLevel.Optimal, true))
                z.Write(Encoding.UTF8.GetBytes(text));
            // Strips the '=' padding and maps '+' to '-' and '/' to '_', so DecompressUrlString
            // must restore both before decoding.
            string urlSafe = Convert.ToBase64String(packed.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Equal(text, gzip.DecompressUrlString(urlSafe));
        }
    }
}
