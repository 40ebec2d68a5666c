/*
 * Holds the fixed definitions of the 15 pull-pin puzzle levels and hands them out by level number.
 * Each level is built once, when the class is first used, from the helpers Z (a zone), P (a pin)
 * and L (a level). The layouts are expressed through shared column and row arrays that give an
 * x/width or y/height pair. Pins refer to zones by their string id, and a pin's y coordinate is
 * one of the boundary constants. Get is the only public entry point; it returns the prebuilt level
 * object or null.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// 拔插銷小遊戲的 15 關定義：每關的標題、提示、容器（zone）與插銷（pin）。
    /// </summary>
    public static class PullPinLevels
    {
        /// <summary>版面區域（px）。</summary>
        public const float BoardWidth = 330f;
        /// <summary>
        /// With the 10 px side margins of the full-width columns (10 + 310 = 320), the board is 330
        /// wide. The lowest zone ends at 428 (R3b: 304 + 124), which leaves a margin inside 440.
        /// </summary>
        public const float BoardHeight = 440f;

        // 插銷 Y 座標：插銷畫在上下相鄰兩區的交界線上。
        private const float Y2 = 219f;
        /// <summary>
        /// Y31 is the midpoint of the gap between the top and middle rows of the three-row layout:
        /// R3t ends at 132 and R3m starts at 158, and (132 + 158) / 2 = 145. Likewise, Y2 is (206 +
        /// 232) / 2 = 219 for the two-row layout.
        /// </summary>
        private const float Y31 = 145f;
        /// <summary>
        /// R3m ends at 278 and R3b starts at 304, so (278 + 304) / 2 = 291. If any of these row
        /// arrays changes, these constants must be recomputed or pins will drift off the boundary.
        /// </summary>
        private const float Y32 = 291f;

        // 物件代號。
        private const PullPinItem Lava = PullPinItem.Lava;
        /// <summary>
        /// These are const aliases for the enum members, so the level table can write Lava instead
        /// of PullPinItem.Lava.
        /// </summary>
        private const PullPinItem Water = PullPinItem.Water;
        private const PullPinItem Gold = PullPinItem.Gold;
        private const PullPinItem Ghost = PullPinItem.Ghost;
        private const PullPinItem Hero = PullPinItem.Hero;

        /// <summary>取出第 level 關（1..15）的完整定義。</summary>
        public static PullPinLevelData Get(int level)
        {
            // Level numbers are 1-based. Zero, negatives and anything past the table return null
            // rather than throwing, so callers must check for null. The upper bound follows
            // All.Length, so appending a level extends the valid range automatically.
            if (level < 1 || level > All.Length) return null;
            // Converts the level number to an array index, for example level 1 to All[0]. The same
            // stored instance is returned on every call, so changes a caller makes to it persist
            // for later calls.
            return All[level - 1];
        }

        /// <summary>zone 簡寫 [id, col:[x,w], row:[y,h], items]。</summary>
        private static PullPinZoneData Z(string id, float[] col, float[] row, params PullPinItem[] items)
        {
            // Copies the two numbers out of each array: C3b {117, 96} gives X = 117 and Width =
            // 96. The shared arrays are therefore only read here and not kept. Each array needs at
            // least two elements. Calling Z with no items, as for empty zones like "E", yields an
            // empty Items array.
            return new PullPinZoneData { Id = id, X = col[0], Width = col[1], Y = row[0], Height = row[1], Items = items };
        }

        /// <summary>pin 簡寫 [id, from, to, y, side]。</summary>
        private static PullPinPinData P(string id, string from, string to, float y, char side)
        {
            // Only 'r' sets Right to true; 'l' or any other character gives false. From and To are
            // zone ids, and nothing here checks that those zones exist in the same level.
            return new PullPinPinData { Id = id, From = from, To = to, Y = y, Right = side == 'r' };
        }

        /// <summary>level 簡寫。</summary>
        private static PullPinLevelData L(int level, string title, string hint, PullPinZoneData[] zones, params PullPinPinData[] pins)
        {
            // The title and hint are stored as fallback text. Zones and pins keep the array order
            // given in the table.
            return new PullPinLevelData { Level = level, TitleFallback = title, HintFallback = hint, Zones = zones, Pins = pins };
        }

        // ---------------- 共用版面 ----------------
        private static readonly float[] C2L = { 10, 150 };
        /// <summary>
        /// All layout arrays must stay declared above All. Static field initializers run in textual
        /// order, so if they came after All, they would still be null when Z indexes them. The
        /// two-column layout gives 10..160 and 170..320, with a 10 px gap between them.
        /// </summary>
        private static readonly float[] C2R = { 170, 150 };
        /// <summary>
        /// This is the full-width span, with the same values as C3F.
        /// </summary>
        private static readonly float[] C2F = { 10, 310 };
        /// <summary>
        /// The three-column layout uses 96 px columns with 11 px gutters: 10..106, 117..213 and
        /// 224..320.
        /// </summary>
        private static readonly float[] C3a = { 10, 96 };
        private static readonly float[] C3b = { 117, 96 };
        private static readonly float[] C3c = { 224, 96 };
        /// <summary>
        /// This merged column spans columns b and c together with their gutter: 96 + 11 + 96 = 203,
        /// ending at 320.
        /// </summary>
        private static readonly float[] C3bc = { 117, 203 };
        private static readonly float[] C3F = { 10, 310 };
        /// <summary>
        /// The four-column layout uses 72 px columns with 8 px gutters: 10..82, 90..162, 170..242
        /// and 250..322.
        /// </summary>
        private static readonly float[] C4a = { 10, 72 };
        private static readonly float[] C4b = { 90, 72 };
        private static readonly float[] C4c = { 170, 72 };
        private static readonly float[] C4d = { 250, 72 };
        /// <summary>
        /// The merged four-column spans are 72 + 8 + 72 = 152 for two columns (C4ab and C4cd) and 3
        /// × 72 + 2 × 8 = 232 for three (C4abc, 10..242).
        /// </summary>
        private static readonly float[] C4ab = { 10, 152 };
        private static readonly float[] C4cd = { 170, 152 };
        private static readonly float[] C4abc = { 10, 232 };
        /// <summary>
        /// In the two-row layout, the top zone spans 16..206 and the bottom zone 232..428. Y2 marks
        /// the gap between them.
        /// </summary>
        private static readonly float[] R2t = { 16, 190 };
        private static readonly float[] R2b = { 232, 196 };
        /// <summary>
        /// In the three-row layout, the rows are 12..132, 158..278 and 304..428. Y31 and Y32 mark
        /// the two gaps.
        /// </summary>
        private static readonly float[] R3t = { 12, 120 };
        private static readonly float[] R3m = { 158, 120 };
        private static readonly float[] R3b = { 304, 124 };

        // =====================================================================
        //  15 關
        // =====================================================================
        private static readonly PullPinLevelData[] All =
        {
            // 1
            L(1, "拔一根", "拔掉插銷，讓零件箱掉到霜燄身邊。",
              new[]
              {
                  Z("A", new float[] { 70, 190 }, R2t, Gold),
                  Z("H", C2F, R2b, Hero)
              },
              P("p1", "A", "H", Y2, 'r')),

            // 2
            L(2, "選對邊", "熔岩碰到霜燄會燙傷，只拔對的那根。",
              new[]
              {
                  Z("A", C2L, R2t, Lava),
                  Z("B", C2R, R2t, Gold),
                  Z("H", C2F, R2b, Hero)
              },
              P("p1", "A", "H", Y2, 'l'),
              P("p2", "B", "H", Y2, 'r')),

            // 3
            L(3, "冷卻", "熔岩會燒掉零件箱；冷卻液碰到熔岩會一起凝成石頭。",
              new[]
              {
                  Z("A", C2L, R3t, Water),
                  Z("B", C2R, R3t, Gold),
                  Z("C", C2F, R3m, Lava),
                  Z("H", C2F, R3b, Hero)
              },
              P("p1", "A", "C", Y31, 'l'),
              P("p2", "B", "C", Y31, 'r'),
              P("p3", "C", "H", Y32, 'r')),

            // 4
            L(4, "停機", "故障機器人要全部停機才算過關；熔岩可以燒掉它們。",
              new[]
              {
                  Z("A", C2L, R3t, Lava),
                  Z("B", C2R, R3t, Gold),
                  Z("G", C2L, R3m, Ghost),
                  Z("E", C2R, R3m),
                  Z("H", C2F, R3b, Hero)
              },
              P("p1", "A", "G", Y31, 'l'),
              P("p2", "B", "E", Y31, 'r'),
              P("p3", "G", "H", Y32, 'l'),
              P("p4", "E", "H", Y32, 'r')),

            // 5
            L(5, "順序", "先後順序很重要。",
              new[]
              {
                  Z("W", C3a, R3t, Water),
                  Z("L", C3b, R3t, Lava),
                  Z("B", C3c, R3t, Gold),
                  Z("G", C3F, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "W", "G", Y31, 'l'),
              P("p2", "L", "G", Y31, 'r'),
              P("p3", "B", "G", Y31, 'r'),
              P("p4", "G", "H", Y32, 'r')),

            // 6
            L(6, "兩台", "兩台機器人都要處理掉。",
              new[]
              {
                  Z("L1", C3a, R3t, Lava),
                  Z("B", C3b, R3t, Gold),
                  Z("L2", C3c, R3t, Lava),
                  Z("G1", C3a, R3m, Ghost),
                  Z("M", C3b, R3m),
                  Z("G2", C3c, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "L1", "G1", Y31, 'l'),
              P("p2", "B", "M", Y31, 'r'),
              P("p3", "L2", "G2", Y31, 'r'),
              P("p4", "G1", "H", Y32, 'l'),
              P("p5", "M", "H", Y32, 'r'),
              P("p6", "G2", "H", Y32, 'r')),

            // 7
            L(7, "繞路", "零件箱走另一條路；別讓冷卻液先下去。",
              new[]
              {
                  Z("Gd", C3a, R3t, Gold),
                  Z("W", C3b, R3t, Water),
                  Z("L", C3c, R3t, Lava),
                  Z("E", C3a, R3m),
                  Z("G", C3bc, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Gd", "E", Y31, 'l'),
              P("p2", "W", "G", Y31, 'r'),
              P("p3", "L", "G", Y31, 'r'),
              P("p4", "E", "H", Y32, 'l'),
              P("p5", "G", "H", Y32, 'r')),

            // 8
            L(8, "工坊深處", "兩台機器人、一池冷卻液，想清楚再拔。",
              new[]
              {
                  Z("L1", C3a, R3t, Lava),
                  Z("Gd", C3b, R3t, Gold),
                  Z("L2", C3c, R3t, Lava),
                  Z("G1", C3a, R3m, Ghost),
                  Z("Wm", C3b, R3m, Water),
                  Z("G2", C3c, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "L1", "G1", Y31, 'l'),
              P("p2", "Gd", "Wm", Y31, 'r'),
              P("p3", "L2", "G2", Y31, 'r'),
              P("p4", "G1", "H", Y32, 'l'),
              P("p5", "Wm", "H", Y32, 'r'),
              P("p6", "G2", "H", Y32, 'r')),

            // 9
            L(9, "引流", "冷卻液碰到熔岩會凝成石頭，石頭不傷人。",
              new[]
              {
                  Z("Ta", C3a, R3t, Water),
                  Z("Tb", C3b, R3t, Gold),
                  Z("Tc", C3c, R3t, Ghost),
                  Z("Ma", C3a, R3m),
                  Z("Mbc", C3bc, R3m, Lava),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Ma", Y31, 'l'),
              P("p2", "Tb", "Mbc", Y31, 'r'),
              P("p3", "Tc", "Mbc", Y31, 'r'),
              P("p4", "Ma", "H", Y32, 'l'),
              P("p5", "Mbc", "H", Y32, 'r')),

            // 10
            L(10, "擠在一起", "兩台機器人擠在同一格，一次熔岩就能解決。",
              new[]
              {
                  Z("Ta", C4a, R3t, Water),
                  Z("Tb", C4b, R3t, Lava),
                  Z("Tc", C4c, R3t, Gold),
                  Z("Td", C4d, R3t, Lava),
                  Z("Mabc", C4abc, R3m, Lava),
                  Z("Md", C4d, R3m, Ghost, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Mabc", Y31, 'l'),
              P("p2", "Tb", "Mabc", Y31, 'l'),
              P("p3", "Tc", "Mabc", Y31, 'r'),
              P("p4", "Td", "Md", Y31, 'r'),
              P("p5", "Mabc", "H", Y32, 'l'),
              P("p6", "Md", "H", Y32, 'r')),

            // 11
            L(11, "兩條管線", "左右兩邊各有麻煩，先處理哪邊？",
              new[]
              {
                  Z("Ta", C4a, R3t, Gold),
                  Z("Tb", C4b, R3t, Lava),
                  Z("Tc", C4c, R3t, Water),
                  Z("Td", C4d, R3t, Water),
                  Z("Mab", C4ab, R3m, Ghost, Ghost),
                  Z("Mcd", C4cd, R3m, Lava),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Mab", Y31, 'l'),
              P("p2", "Tb", "Mab", Y31, 'l'),
              P("p3", "Tc", "Mcd", Y31, 'r'),
              P("p4", "Td", "Mcd", Y31, 'r'),
              P("p5", "Mab", "H", Y32, 'l'),
              P("p6", "Mcd", "H", Y32, 'r')),

            // 12
            L(12, "混合槽", "三樣東西會掉進同一格，順序決定結果。",
              new[]
              {
                  Z("Ta", C4a, R3t, Ghost),
                  Z("Tb", C4b, R3t, Water),
                  Z("Tc", C4c, R3t, Gold),
                  Z("Td", C4d, R3t, Lava),
                  Z("Mabc", C4abc, R3m, Lava),
                  Z("Md", C4d, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Mabc", Y31, 'l'),
              P("p2", "Tb", "Mabc", Y31, 'l'),
              P("p3", "Tc", "Mabc", Y31, 'r'),
              P("p4", "Td", "Md", Y31, 'r'),
              P("p5", "Mabc", "H", Y32, 'l'),
              P("p6", "Md", "H", Y32, 'r')),

            // 13
            L(13, "冷卻再走", "零件箱要走的路上有熔岩。",
              new[]
              {
                  Z("Ta", C4a, R3t, Lava),
                  Z("Tb", C4b, R3t, Gold),
                  Z("Tc", C4c, R3t, Ghost),
                  Z("Td", C4d, R3t, Lava),
                  Z("Ma", C4a, R3m, Water),
                  Z("Mb", C4b, R3m, Lava),
                  Z("Mcd", C4cd, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Ma", Y31, 'l'),
              P("p2", "Tb", "Mb", Y31, 'l'),
              P("p3", "Tc", "Mcd", Y31, 'r'),
              P("p4", "Td", "Mcd", Y31, 'r'),
              P("p5", "Ma", "H", Y32, 'l'),
              P("p6", "Mb", "H", Y32, 'r'),
              P("p7", "Mcd", "H", Y32, 'r')),

            // 14
            L(14, "兩邊都故障", "機器人分在左右兩邊，熔岩也是。",
              new[]
              {
                  Z("Ta", C4a, R3t, Gold),
                  Z("Tb", C4b, R3t, Lava),
                  Z("Tc", C4c, R3t, Water),
                  Z("Td", C4d, R3t, Lava),
                  Z("Mab", C4ab, R3m, Ghost),
                  Z("Mc", C4c, R3m),
                  Z("Md", C4d, R3m, Ghost),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Mab", Y31, 'l'),
              P("p2", "Tb", "Mab", Y31, 'l'),
              P("p3", "Tc", "Mc", Y31, 'r'),
              P("p4", "Td", "Md", Y31, 'r'),
              P("p5", "Mab", "H", Y32, 'l'),
              P("p6", "Mc", "H", Y32, 'r'),
              P("p7", "Md", "H", Y32, 'r')),

            // 15
            L(15, "總機房", "最後一關：冷卻液不一定要拿來滅熔岩。",
              new[]
              {
                  Z("Ta", C4a, R3t, Gold),
                  Z("Tb", C4b, R3t, Lava),
                  Z("Tc", C4c, R3t, Ghost),
                  Z("Td", C4d, R3t, Lava),
                  Z("Ma", C4a, R3m, Lava),
                  Z("Mb", C4b, R3m, Ghost),
                  Z("Mc", C4c, R3m, Lava),
                  Z("Md", C4d, R3m, Water),
                  Z("H", C3F, R3b, Hero)
              },
              P("p1", "Ta", "Ma", Y31, 'l'),
              P("p2", "Tb", "Mb", Y31, 'l'),
              P("p3", "Tc", "Mc", Y31, 'r'),
              P("p4", "Td", "Md", Y31, 'r'),
              P("p5", "Ma", "H", Y32, 'l'),
              P("p6", "Mb", "H", Y32, 'r'),
              P("p7", "Mc", "H", Y32, 'r'),
              P("p8", "Md", "H", Y32, 'r'))
        };
    }
}
