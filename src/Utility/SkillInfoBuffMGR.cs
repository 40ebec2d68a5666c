/*
 * Fills a panel of buff lines. InitializeUI collects the child SkillInfoBuffTipActor components in
 * sibling order. SetData then pairs actor i with entry i of the tip list and shows the panel only
 * if at least one line got data. InitializeUI must run first, since SetData and Reset both walk
 * the collected list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// The buff lines of a skill: each child SkillInfoBuffTipActor shows one [title, content]
    /// entry, in sibling order; actors without an entry are hidden.
    /// </summary>
    public class SkillInfoBuffMGR : MonoBehaviour
    {
        private readonly List<SkillInfoBuffTipActor> _actors = new List<SkillInfoBuffTipActor>();

        public void InitializeUI()
        {
            _actors.Clear();
            // Only direct children are scanned, so actor i is the i-th direct child that has the
            // component.
            foreach (Transform child in transform)
            {
                var actor = child.GetComponent<SkillInfoBuffTipActor>();
                if (actor == null) continue;
                actor.InitializeUI();
                _actors.Add(actor);
            }
        }

        public void SetData(List<List<string>> buffTip)
        {
            bool shown = false;
            for (int i = 0; i < _actors.Count; i++)
            {
                // An entry counts only if it holds exactly two strings; entries past the last
                // actor are ignored, and a null list resets every line.
                bool active = buffTip != null && i < buffTip.Count && buffTip[i] != null && buffTip[i].Count == 2;
                if (active)
                {
                    _actors[i].SetData(buffTip[i][0], buffTip[i][1]);
                    shown = true;
                }
                else
                {
                    _actors[i].Reset();
                }
            }
            gameObject.SetActive(shown);
        }

        public void Reset()
        {
            foreach (var actor in _actors) actor.Reset();
            gameObject.SetActive(false);
        }
    }
}
