/*
 * Turns a chapter-condition string into ChapterConditionData objects, one per scene. ParseAll
 * splits the input on ";" first and hands each trimmed piece to Parse. Parse splits on "_" into a
 * scene block and a condition block and ignores any block after the second. The condition block is
 * split on "," into pairs and each pair on "|" into an event name and a plot trigger. For example,
 * "場景:427_條件:A|劇情:12,B|劇情:13" gives SceneId 427 and a PlotMap of A→12 and B→13.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public static class ChapterConditionParser
    {
        private const string SeparatorMain = "_";
        private const string SeparatorEventPair = ",";
        private const string SeparatorTriggerStory = "|";

        private const string PrefixScene = "場景:";
        private const string PrefixCondition = "條件:";
        private const string PrefixPlot = "劇情:";

        // 多場景分隔符
        private const string SeparatorScene = ";";

        /// <summary>
        /// Null or empty input returns a fresh result without filling any field. Empty pieces
        /// between separators are dropped, so "__x" leaves only one block.
        /// </summary>
        public static ChapterConditionData Parse(string raw)
        {
            ChapterConditionData result = new ChapterConditionData();

            if (string.IsNullOrEmpty(raw))
                return result;

            string[] blocks = raw.Split(new[] { SeparatorMain }, StringSplitOptions.RemoveEmptyEntries);

            if (blocks.Length < 1)
                return result;

            // The first block is always read as the scene part. A condition-only string such as
            // "條件:..." therefore fails the scene prefix and is then not parsed as a condition
            // either.
            ParseScenePart(blocks[0], result);

            if (blocks.Length > 1)
                ParseConditionPart(blocks[1], result);

            return result;
        }

        /// <summary>
        /// 解析多場景條件（分號分隔，每段對應一個場景Table ID）
        /// 例：「場景:427;場景:428」→ 兩個結果
        /// </summary>
        public static List<ChapterConditionData> ParseAll(string raw)
        {
            List<ChapterConditionData> results = new List<ChapterConditionData>();

            if (string.IsNullOrEmpty(raw))
                return results;

            // This split happens before Parse splits on "_", so no piece can contain ";".
            string[] sceneParts = raw.Split(new[] { SeparatorScene }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string part in sceneParts)
            {
                results.Add(Parse(part.Trim()));
            }

            return results;
        }

        private static void ParseScenePart(string scenePart, ChapterConditionData result)
        {
            // The prefix check runs on the untrimmed block, so a leading space before "場景:" makes
            // the whole block count as absent.
            if (!scenePart.StartsWith(PrefixScene))
                return;

            string sceneValue = scenePart.Substring(PrefixScene.Length).Trim();
            // A value that is not a number makes TryParse write 0 into SceneId.
            int.TryParse(sceneValue, out result.SceneId);
        }

        private static void ParseConditionPart(string conditionPart, ChapterConditionData result)
        {
            if (!conditionPart.StartsWith(PrefixCondition))
                return;

            string conditionValue = conditionPart.Substring(PrefixCondition.Length).Trim();
            string[] eventPairs = conditionValue.Split(new[] { SeparatorEventPair }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string pair in eventPairs)
            {
                ParseEventPair(pair.Trim(), result);
            }
        }

        private static void ParseEventPair(string eventPair, ChapterConditionData result)
        {
            string[] parts = eventPair.Split(new[] { SeparatorTriggerStory }, StringSplitOptions.RemoveEmptyEntries);

            // Pairs with a missing side or an extra "|" are skipped quietly.
            if (parts.Length != 2)
                return;

            string eventName = parts[0].Trim();
            string triggerValue = parts[1].Trim();

            if (triggerValue.StartsWith(PrefixPlot))
            {
                string plotId = triggerValue.Substring(PrefixPlot.Length).Trim();
                if (!string.IsNullOrEmpty(eventName) && !string.IsNullOrEmpty(plotId))
                {
                    // A repeated event name overwrites the earlier plot ID, so the last pair wins.
                    result.PlotMap[eventName] = plotId;
                }
            }
        }
    }
}
