/*
 * Turns a top-to-bottom list of milestone flags into pixel Y positions for every map node, a
 * separate list of Y positions for the milestone headers, and the total map height. Build walks
 * the flags once and moves a cursor down by a gap. Each gap depends on whether the previous and
 * current nodes are milestones, and on the index of the latest milestone above. Gaps are read from
 * the tables through a clamped lookup.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    // 等級地圖的純資料版面：算出每個關卡節點與大關卡標題的 Y 座標，以及地圖總高度（像素值）。
    public sealed class AccountUpLvMapLayout
    {
        // 第一個節點的 Y 座標
        public const float FirstMilestoneY = 2015f;

        // 一般關之間的間距
        public const float OrdinaryStep = 371f;

        // 最後一個節點下方預留的底部空間
        public const float BottomMargin = 775f;

        /// <summary>
        /// Only IsBigMilestone reads this list; Build takes its milestone flags from the caller
        /// instead.
        /// </summary>
        private static readonly int[] _bigMilestoneLevels = { 1, 25, 42, 62, 67 };

        // 大關卡 → 下一個一般關的間距（依大關卡索引）
        private static readonly float[] _milestoneToOrdinary = { 1225f, 1175f, 1095f, 1350f };

        // 一般關 → 大關卡的間距（依大關卡索引，索引 0 不使用）
        private static readonly float[] _ordinaryToMilestone = { 0f, 953f, 1033f, 778f, 983f };

        private readonly List<float> _nodeY = new List<float>();
        private readonly List<float> _milestoneY = new List<float>();

        public IReadOnlyList<float> NodeY => _nodeY;

        public IReadOnlyList<float> MilestoneY => _milestoneY;

        public float MapHeight { get; private set; }

        // 是否為大關卡等級
        public static bool IsBigMilestone(int level)
        {
            return Array.IndexOf(_bigMilestoneLevels, level) >= 0;
        }

        public static AccountUpLvMapLayout Build(IReadOnlyList<bool> isMilestoneTopToBottom)
        {
            AccountUpLvMapLayout layout = new AccountUpLvMapLayout();

            // Null or empty input gives empty lists and a MapHeight of 0.
            if (isMilestoneTopToBottom == null || isMilestoneTopToBottom.Count == 0)
            {
                return layout;
            }

            float cursorY = FirstMilestoneY;
            // Stays -1 until the first milestone. Through the clamping in Lookup, gaps before that
            // milestone use entry 0 of one table and entry 1 of the other.
            int bigMilestoneIndex = -1;

            // Example with flags [true, false, false, true]: the nodes sit at 2015, then
            // 2015+1225+371=3611, then 3982, then 3982+953=4935. The headers sit at 2015 and 4935,
            // and the height is 4935+775=5710.
            for (int i = 0; i < isMilestoneTopToBottom.Count; i++)
            {
                bool isMilestone = isMilestoneTopToBottom[i];

                if (i > 0)
                {
                    // 間距取決於上一個節點與這個節點是否為大關卡
                    cursorY += Gap(isMilestoneTopToBottom[i - 1], isMilestone, bigMilestoneIndex);

                    // 第一個大關卡之後緊接一般關時多留一格一般間距
                    if (i == 1 && isMilestoneTopToBottom[i - 1] && !isMilestone)
                    {
                        cursorY += OrdinaryStep;
                    }
                }

                // 大關卡另外記錄標題位置
                if (isMilestone)
                {
                        bigMilestoneIndex++;
                        layout._milestoneY.Add(cursorY);
                }

                layout._nodeY.Add(cursorY);
            }

            layout.MapHeight = cursorY + BottomMargin;

            return layout;
        }

         private static float Gap(bool fromMilestone, bool toMilestone, int upperMilestone)
        {
            float fromLevel = MilestoneToOrdinary(upperMilestone);
            float toLevel = OrdinaryToMilestone(upperMilestone + 1);

            if (fromMilestone)
            {
                if (!toMilestone)
                {
                    return fromLevel;
                }

                // When a milestone directly follows a milestone, both gaps are added and one
                // ordinary step is taken off; with index 0 that is 1225+953-371=1807.
                return fromLevel + toLevel - OrdinaryStep;
            }
            if (!toMilestone)
            {
                return OrdinaryStep;
            }

            return toLevel;
        }

        private static float MilestoneToOrdinary(int milestone)
        {
            return Lookup(_milestoneToOrdinary, milestone, 0);
        }

        private static float OrdinaryToMilestone(int milestone)
        {
            return Lookup(_ordinaryToMilestone, milestone, 1);
        }

        private static float Lookup(float[] table, int index, int minIndex)
        {
            if (index < minIndex)
            {
                index = minIndex;
            }

            // Indexes past the end reuse the last entry, so a sixth milestone (index 5) still gets
            // 1350 and 983.
            return table[Math.Min(index, table.Length - 1)];
        }
    }
}
