// Part of the game server stand-in (stubs/GameServer; the real server is not rebuilt).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer
{
    /// <summary>
    /// The spec tables: one file a table in the data folder (<c>Name.json</c>, a JSON array of rows
    /// <c>{"ID":…,"Setting":{…}}</c>), sent by POST /api/spec as gzip + Base64 strings, and read by the
    /// server itself for an account's starting state.
    /// </summary>
    public class SpecData
    {
        private readonly Dictionary<string, JsonNode> _tables = new Dictionary<string, JsonNode>();
        private readonly Dictionary<string, string> _compressed = new Dictionary<string, string>();

        public int TableCount => _tables.Count;

        public SpecData(string dir)
        {
            foreach (string file in Directory.GetFiles(dir, "*.json").OrderBy(f => f))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                string text = File.ReadAllText(file);
                _tables[name] = JsonNode.Parse(text);
                _compressed[name] = Compress(_tables[name].ToJsonString(Program.Json));
            }
            // The server's own tables (serial codes, sign-in rewards): read like the others, never sent to the client.
            string own = Path.Combine(dir, "server");
            foreach (string file in Directory.Exists(own) ? Directory.GetFiles(own, "*.json") : new string[0])
                _tables[Path.GetFileNameWithoutExtension(file)] = JsonNode.Parse(File.ReadAllText(file));
        }

        /// <summary>Gzip of the UTF-8 text, in standard Base64 (the client's Gzip.DecompressString and the spec readers).</summary>
        public static string Compress(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>The inverse of Compress; also takes URL-safe Base64. Null when the text is not such a string.</summary>
        public static string Decompress(string base64)
        {
            try
            {
                string b = base64.Trim().Replace('-', '+').Replace('_', '/');
                b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
                using var input = new GZipStream(new MemoryStream(Convert.FromBase64String(b)), CompressionMode.Decompress);
                using var reader = new StreamReader(input, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The <c>c</c> object of POST /api/spec: every table held. ClubPlanUpLvs keeps only the rows whose ID the
        /// request names in ClubPlanUpLvIDs (all of them when the request names none).
        /// </summary>
        public JsonObject SpecList(JsonArray clubPlanUpLvIds)
        {
            var c = new JsonObject();
            foreach (var pair in _compressed)
            {
                if (pair.Key == "ClubPlanUpLvs" && clubPlanUpLvIds != null && clubPlanUpLvIds.Count > 0)
                {
                    var wanted = new HashSet<int>(clubPlanUpLvIds.Select(x => (int)x));
                    var rows = new JsonArray(Rows("ClubPlanUpLvs").Where(r => wanted.Contains((int)r["ID"])).Select(r => r.DeepClone()).ToArray());
                    c[pair.Key] = Compress(rows.ToJsonString(Program.Json));
                    continue;
                }
                c[pair.Key] = pair.Value;
            }
            return c;
        }

        /// <summary>The rows of a table (empty when it is not held or is not a list).</summary>
        public IEnumerable<JsonNode> Rows(string table)
        {
            if (_tables.TryGetValue(table, out JsonNode node) && node is JsonArray array)
                return array.Where(r => r != null);
            return Enumerable.Empty<JsonNode>();
        }

        /// <summary>The Setting objects of a table's rows.</summary>
        public IEnumerable<JsonObject> Settings(string table)
        {
            return Rows(table).Select(r => r["Setting"] as JsonObject).Where(s => s != null);
        }

        public static List<int> Ints(JsonNode node)
        {
            return node is JsonArray a ? a.Where(x => x != null).Select(x => (int)x).ToList() : new List<int>();
        }
    }
}
