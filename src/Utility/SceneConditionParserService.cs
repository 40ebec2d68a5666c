/*
 * Parses text of scene blocks into per-scene lists of trigger and script pairs, and answers
 * lookups against the last parse. Input looks like "場景:A_條件:enter|s1,exit|s2;". Blocks split on
 * ';', the scene ID ends at the first '_', pairs split on ',', and each pair splits at its first
 * '|'. Parse must run before any lookup, and each call replaces all earlier data.
 */
using System;
using System.Collections.Generic;
using Utility.Singleton;

namespace Utility
{
    [Serializable]
    public struct ConditionPair
    {
        public string Trigger;
        public string Script;

        public ConditionPair(string trigger, string script)
        {
            Trigger = trigger;
            Script = script;
        }
    }

    public class SceneConditionParserService : Singleton<SceneConditionParserService>
    {
        private Dictionary<string, List<ConditionPair>> _sceneConditions = 
            new Dictionary<string, List<ConditionPair>>();

        private const string SCENE_PREFIX = "場景:";
        private const string CONDITION_PREFIX = "條件:";

        public void Parse(string inputText)
        {
            // Earlier results are discarded even when the new text has no valid blocks.
            _sceneConditions.Clear();

            string[] sceneBlocks = inputText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string block in sceneBlocks)
            {
                string cleaned = block.Trim();
                if (string.IsNullOrEmpty(cleaned)) continue;

                // Because the split is at the first '_', a scene ID cannot contain '_', though a
                // script can.
                int underscoreIndex = cleaned.IndexOf('_');
                if (underscoreIndex == -1) continue;

                string sceneKey = cleaned.Substring(0, underscoreIndex).Trim();
                string conditionsPart = cleaned.Substring(underscoreIndex + 1).Trim();

                // Blocks that do not start with the scene label are skipped.
                if (!sceneKey.StartsWith(SCENE_PREFIX)) continue;
                string sceneId = sceneKey.Substring(SCENE_PREFIX.Length).Trim();

                // 只去掉開頭的條件標籤。
                if (conditionsPart.StartsWith(CONDITION_PREFIX))
                {
                    conditionsPart = conditionsPart.Substring(CONDITION_PREFIX.Length);
                }

                string[] conditionPairs = conditionsPart.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                List<ConditionPair> pairs = new List<ConditionPair>();

                foreach (string pairStr in conditionPairs)
                {
                    string trimmedPair = pairStr.Trim();
                    int separatorIndex = trimmedPair.IndexOf('|');
                    // Pairs without '|' are dropped. A script may contain further '|' characters,
                    // but not ',' or ';'.
                    if (separatorIndex != -1)
                    {
                        string trigger = trimmedPair.Substring(0, separatorIndex).Trim();
                        string script = trimmedPair.Substring(separatorIndex + 1).Trim();
                        pairs.Add(new ConditionPair(trigger, script));
                    }
                }

                // A later block with the same scene ID replaces the earlier one, even when its
                // list is empty.
                _sceneConditions[sceneId] = pairs;
            }
        }

        public List<ConditionPair> GetConditions(string sceneId)
        {
            if (_sceneConditions.TryGetValue(sceneId, out List<ConditionPair> pairs))
            {
                // The stored list itself is returned, so any change the caller makes alters the
                // parsed data.
                return pairs;
            }

            // Unknown scenes get a new empty list rather than null.
            return new List<ConditionPair>();
        }

        public string GetScriptByTrigger(string sceneId, string trigger)
        {
            List<ConditionPair> conditions = GetConditions(sceneId);
            foreach (var pair in conditions)
            {
                // The first matching trigger wins, and null is returned when none matches.
                if (pair.Trigger == trigger)
                {
                    return pair.Script;
                }
            }
            return null;
        }
    }
}
