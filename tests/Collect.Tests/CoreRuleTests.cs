/*
 * Unit checks of single rules in the core library, each on its own object. They cover cache expiry
 * and pattern removal on MemoryCacheStrategy, the heartbeat decision in BaseSender's private timer
 * callback, and how JsonDataSerializer handles empty datasets. The heartbeat check uses
 * RecordingSender, which records connects and packets in lists instead of touching the network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using vallanor.collect.plugins.core.Cache;
using vallanor.collect.plugins.core.Communication;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads;
using Xunit;

namespace Collect.Tests
{
    public class CoreRuleTests
    {
        [Fact]
        public void CacheEntryExpiresAfterItsExpiry()
        {
            var cache = new MemoryCacheStrategy();
            var key = "t:expiry:" + Guid.NewGuid();
            Assert.True(cache.Set(key, "v", TimeSpan.FromMilliseconds(200)));
            Assert.Equal("v", cache.Get<string>(key));
            // Sleeping well past the 200 ms expiry leaves a margin for the cache's own expiry
            // timing.
            Thread.Sleep(1200);
            Assert.False(cache.KeyExists(key));
            Assert.Null(cache.Get<string>(key));
        }

        [Fact]
        public void RemoveByPatternRemovesOnlyAnchoredCaseInsensitiveMatches()
        {
            var cache = new MemoryCacheStrategy();
            var id = Guid.NewGuid().ToString("N");
            cache.Set("1:user:" + id, 1);
            cache.Set("1:USER:" + id + "x", 2);
            cache.Set("11:user:" + id, 3);
            // The pattern is anchored and case-insensitive. It removes "1:user:id" and
            // "1:USER:idx" (count 2) but not "11:user:id".
            Assert.Equal(2, cache.RemoveByPattern("1:user:" + id + "*"));
            Assert.True(cache.KeyExists("11:user:" + id));
            Assert.False(cache.KeyExists("1:user:" + id));
        }

        [Fact]
        public void HeartBeatTickReconnectsInsteadOfSendingWhenSessionIsStale()
        {
            // 241 s since the last activity counts as stale, while UdpPushTests' 200 s still gets
            // a heartbeat sent.
            var sender = new RecordingSender { SessionId = "s1", LastTime = DateTime.Now.AddSeconds(-241), Ip = "127.0.0.1", Port = 9 };
            Tick(sender);
            Assert.Empty(sender.Packets);
            Assert.Equal("127.0.0.1:9", Assert.Single(sender.Connects));
        }

        [Fact]
        public void SerializerGivesNullForFirstRowDatasetsThatHaveNoRows()
        {
            // Datasets of type 1 and 2 with no rows serialize to null; type 0 serializes its rows
            // as an array.
            var datasets = new[] { new Dataset { DatasetKey = "total", Type = 1 }, new Dataset { DatasetKey = "head", Type = 2 }, new Dataset { DatasetKey = "sale", Type = 0 } };
            var list = new List<object> { new List<object>(), new List<object>(), new List<object> { new { flowId = 37 } } };
            var result = (JObject)new JsonDataSerializer().Serialize(list, datasets);
            Assert.Equal(JTokenType.Null, result["total"].Type);
            Assert.Equal(JTokenType.Null, result["head"].Type);
            Assert.Equal(37, (int)result["sale"].Single()["flowId"]);
        }

        private static void Tick(BaseSender sender)
        {
            // Invokes the private timer callback by reflection with a null state, running one tick
            // at once.
            typeof(BaseSender).GetMethod("TimerCallback", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sender, new object[] { null });
        }

        private class RecordingSender : BaseSender
        {
            public readonly List<string> Connects = new List<string>();
            public readonly List<string> Packets = new List<string>();

            public RecordingSender() : base("client-1")
            {
            }

            public override bool IsConnected => true;
            public override void Connect(string hostname, int port) => Connects.Add(hostname + ":" + port);
            /// <summary>
            /// ReConnect goes through Connect, so reconnects also show up in Connects.
            /// </summary>
            public override void ReConnect(string hostname, int port) => Connect(hostname, port);
            public override void Send(byte[] packet) => Packets.Add(Encoding.UTF8.GetString(packet));
            public override void Send(byte[] packet, string hostname, int port) => Send(packet);
            protected override void ReceiveMessage() { }
        }
    }
}
