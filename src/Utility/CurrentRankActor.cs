/*
 * Renders one award group row. GroupAwardData carries the group's rank name keys, its icon name
 * and its prizes summed by item name. CurrentRankActor shows the rank icon, a localized rank range
 * label and one CurrentAwardActor per prize. Award cells are pooled: existing children of
 * _awardContent are adopted on first use, more are instantiated from the prefab as needed, and
 * extra cells are reset. The layout is rebuilt at the end so the content size matches the active
 * cells.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    public class GroupAwardData
    {
        public int GroupKey;
        /// <summary>
        /// Both name fields are integer keys that BuildRangeLabel turns into strings for
        /// localization lookup.
        /// </summary>
        public int GroupName;
        public int FirstRankName;
        public string RankIcon;
        public Dictionary<string, int> Prizes = new Dictionary<string, int>();
    }

    public class CurrentRankActor : MonoBehaviour
    {
        [SerializeField]
        private GameObject _prefab;

        [SerializeField]
        private RectTransform _awardContent;

        [SerializeField]
        private Image _imageRankIcon;

        [SerializeField]
        private Text _txtRankType;
        private const string RANGE_SEPARATOR_CJK = "～";
        private const string RANGE_SEPARATOR_LATIN = "–";

        private readonly List<CurrentAwardActor> _awardActors = new List<CurrentAwardActor>();

        public void UpdateData(GroupAwardData data, SpriteAtlas spriteAtlas)
        {
            SetRankIcon(data.RankIcon);
            if (_txtRankType != null)
                _txtRankType.text = BuildRangeLabel(data.FirstRankName, data.GroupName);

            // The dictionary is copied into a list so its entries can be indexed, and cell order
            // follows the dictionary's enumeration order.
            var prizes = new List<KeyValuePair<string, int>>(data.Prizes);
            EnsureAwardActorCount(prizes.Count);

            for (var i = 0; i < prizes.Count; i++)
            {
                var itemClass = ItemTable.Inst.FindDataByName(prizes[i].Key);
                // An unknown item resets its cell but still uses up that index, so the later
                // prizes keep their positions.
                if (itemClass == null)
                {
                    Debug.LogWarning($"[CurrentRankActor] Item not found: {prizes[i].Key}");
                    _awardActors[i].Reset();
                    continue;
                }

                var sprite = spriteAtlas.GetSprite(itemClass.ICON);
                _awardActors[i].UpdateData(sprite, prizes[i].Value, itemClass.ITEM_NAME, itemClass.RARITY);
            }

            for (var i = prizes.Count; i < _awardActors.Count; i++)
                _awardActors[i].Reset();

            // The layout is rebuilt right away so the content size reflects cells that were just
            // activated or deactivated.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_awardContent);
        }

        // 以首尾階位名稱組成區間文字。
        // 兩端標籤擁有相同本地化文字時回退為單一標籤。
        private static string BuildRangeLabel(int firstNameKey, int lastNameKey)
        {
            var last = LocalizationMGR.Inst.GetLocalizedString(lastNameKey.ToString());
            // A zero first key, or a first key equal to the last, yields the single last label.
            if (firstNameKey == 0 || firstNameKey == lastNameKey) return last;
            var first = LocalizationMGR.Inst.GetLocalizedString(firstNameKey.ToString());
            // Empty or identical localized texts also fall back to the last label alone.
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(last) || first == last) return last;
            // 名稱帶數字時，將相同字首摺疊，區間由數字起始。
            var common = 0;
            // For example, with "Tier 10" and "Tier 12" the shared prefix is "Tier 1", and the
            // digit step backs off to "Tier ", which gives "Tier 10–12".
            var max = Mathf.Min(first.Length, last.Length);
            while (common < max && first[common] == last[common]) common++;
            while (common > 0 && char.IsDigit(first[common - 1])) common--;
            var separator = LocalizationMGR.IsCjkLocale ? RANGE_SEPARATOR_CJK : RANGE_SEPARATOR_LATIN;
            // With no shared prefix, both full names are joined.
            return common > 0 ? first + separator + last.Substring(common) : first + separator + last;
        }

        private void SetRankIcon(string rankIcon)
        {
            // A missing image or an empty icon name leaves the current sprite unchanged.
            if (_imageRankIcon == null || string.IsNullOrEmpty(rankIcon)) return;
            var sprite = ResourceService.Inst.GetRankIcon(rankIcon);
            if (sprite != null) { _imageRankIcon.sprite = sprite; return; }
            Debug.LogWarning($"[CurrentRankActor] Rank icon not found: {rankIcon}");
        }

        private void EnsureAwardActorCount(int requiredCount)
        {
            // Existing children, including inactive ones, are adopted only while the list is still
            // empty, which means on the first call.
            if (_awardActors.Count == 0)
            {
                var existing = _awardContent.GetComponentsInChildren<CurrentAwardActor>(true);
                _awardActors.AddRange(existing);
            }

            // New cells are added only until the list holds requiredCount cells, and surplus cells
            // are kept.
            while (_awardActors.Count < requiredCount)
            {
                var obj = Instantiate(_prefab, _awardContent);
                var actor = obj.GetComponent<CurrentAwardActor>();
                _awardActors.Add(actor);
            }
        }
    }
}
