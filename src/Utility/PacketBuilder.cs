/*
 * Builds a JSON packet with short keys "t" for target and "m" for method, plus an optional "s",
 * through chained calls, then sends it through PacketHandler. The add methods skip null values and
 * empty source keys, and reusing a key overwrites its earlier value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 嘗試優化封包撰寫
    /// </summary>
    public class PacketBuilder
    {
        private readonly JObject packet;

        private static class PacketKeys
        {
            public const string Target = "t";
            public const string Method = "m";
            public const string Key = "s";
        }

        /// <summary>
        /// Private, so packets are only made through Create, which always sets target and method.
        /// </summary>
        private PacketBuilder(string target, string method)
        {
            packet = new JObject
            {
                [PacketKeys.Target] = target,
                [PacketKeys.Method] = method
            };
        }

        public static PacketBuilder Create(string target, string method)
        {
            return new PacketBuilder(target, method);
        }

        public PacketBuilder WithSource(string key)
        {
            if (!string.IsNullOrEmpty(key))
                packet[PacketKeys.Key] = key;
            return this;
        }

        public PacketBuilder Add(string key, object value)
        {
            if (value != null)
                packet[key] = JToken.FromObject(value);
            return this;
        }

        public PacketBuilder AddArray<T>(string key, List<T> list)
        {
            if (list != null)
                packet[key] = JArray.FromObject(list);
            return this;
        }

        /// <summary>
        /// Both a false condition and a null value leave the packet unchanged.
        /// </summary>
        public PacketBuilder AddIf(bool condition, string key, object value)
        {
            if (condition && value != null)
                packet[key] = JToken.FromObject(value);
            return this;
        }

        /// <summary>
        /// Returns the same JObject the builder holds, so later Add calls also change an object
        /// already returned.
        /// </summary>
        public JObject Build()
        {
            return packet;
        }

        /// <summary>
        /// Sends the current packet and returns PacketHandler's result.
        /// </summary>
        public bool Send(bool showLog = true)
        {
            return Singleton<PacketHandler>.Inst.C2S_Server(packet, showLog);
        }
    }
}
