/*
 * Drives one level node on the account level map. It shows the node's score, fills the reward
 * slots with the valid prizes, and shows a More entry when prizes overflow the slots. It also
 * shows an unlocked-feature entry matched against inspector settings. Initialize should run before
 * Bind, since only Initialize wires the slot and More click handlers and records the feature
 * entry's resting position. Clicks on any slot or on More act on whichever info was bound last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    // 世界地圖上的單個關卡節點
    public class AccountUpLvMapNode : MonoBehaviour
    {
        [SerializeField] private Text _txtScore;                  // 積分文字
        [SerializeField] private GameObject _objMore;             // More 入口
        [SerializeField] private Image _imgMoreText;              // More 文字圖
        [SerializeField] private List<AccountUpLvRewardSlot> _slots = new List<AccountUpLvRewardSlot>(); // 獎勵框
        [SerializeField] private AccountUpLvMilestoneCard.LocalizedSprite _moreText = new AccountUpLvMilestoneCard.LocalizedSprite();  // More 文字圖（按語言）

        // 解鎖功能入口
        [SerializeField] private GameObject _objFeature;          // 功能入口
        [SerializeField] private Image _imgFeatureIcon;           // 功能圖示
        [SerializeField] private Text _txtFeature;                // 功能名稱（取自 localization）
        [SerializeField] private List<Feature> _features = new List<Feature>(); // 功能設定

        private AccountLevelInfo _info;
        private bool _isInitialized;
        private RectTransform _featureRect;                 // 功能入口的 RectTransform
        private Vector2 _featureDefaultPos;                 // 功能入口的預設錨點位置
        /// <summary>
        /// Added to the resting position captured in Initialize when two or more reward slots are
        /// shown.
        /// </summary>
        private static readonly Vector2 FEATURE_TWO_REWARDS_OFFSET = new Vector2(103f, 28f); // 顯示兩個以上獎勵時的位移

        public AccountLevelInfo Info => _info;

        // 只初始化一次
        public void Initialize(Action<AccountLevelInfo> onClickMore)
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;
            for (int i = 0; i < _slots.Count; i++)
            {
                _slots[i].Initialize(OnClickSlot);
            }

            // The lambda reads _info at click time, not at wiring time, so it reports the level
            // most recently passed to Bind.
            _objMore.AddComponent<ClickEventWithSound>().OnClickCall = () => onClickMore?.Invoke(_info);
            _featureRect = _objFeature.transform as RectTransform;
            // Captured once here; ApplyFeature offsets from this value on each Bind, so repeated
            // Binds never stack the offset.
            _featureDefaultPos = _featureRect.anchoredPosition;
        }

        public void Bind(AccountLevelInfo info)
        {
            _info = info;
            // N0 with the invariant culture gives comma thousands separators and no decimals; for
            // example, 12345 becomes 12,345.
            _txtScore.text = info.SumStr.ToString("N0", CultureInfo.InvariantCulture);

            int shownRewards = BindRewardSlots(_slots, info);

            // More 入口只有在有效獎勵多於可顯示的槽數時才顯示
            bool hasOverflow = CountValidRewards(info) > shownRewards;
            // Example: five prizes, two of them invalid, with three slots. All three valid prizes
            // fit, 3 > 3 is false, and More stays hidden. With only two slots, 3 > 2 and More
            // appears.
            _objMore.SetActive(hasOverflow);
            if (hasOverflow)
            {
                _imgMoreText.sprite = _moreText.Get();
            }

            ApplyFeature(info.EnableSystem, shownRewards);
        }

        // 把有效的獎勵依序套到槽上，回傳實際使用的槽數；多餘的槽都隱藏。
        public static int BindRewardSlots(List<AccountUpLvRewardSlot> slots, AccountLevelInfo info)
        {
            int shown = 0;
            if (info.PrizeSettings != null)
            {
                // Invalid prizes are skipped without using a slot, and the loop stops once every
                // slot is filled, leaving any further prizes unread.
                for (int i = 0; i < info.PrizeSettings.Count && shown < slots.Count; i++)
                {
                    if (!AccountUpLvRewardSlot.IsValid(info.PrizeSettings[i]))
                    {
                        continue;
                    }

                    slots[shown].gameObject.SetActive(true);
                    slots[shown].Bind(info.PrizeSettings[i], info.LevelState);
                    shown++;
                }
            }
            // Also hides every slot when PrizeSettings is null, since shown stays 0.
            for (int i = shown; i < slots.Count; i++)
            {
                slots[i].gameObject.SetActive(false);
            }

            return shown;
        }

        // 有效獎勵數
        public static int CountValidRewards(AccountLevelInfo info)
        {
            if (info.PrizeSettings == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < info.PrizeSettings.Count; i++)
            {
                if (AccountUpLvRewardSlot.IsValid(info.PrizeSettings[i]))
                {
                    count++;
                }
            }
            return count;
        }

        // 一鍵領全：只有可領獎時才發出請求
        public static void RequestClaimAll(AccountLevelInfo info)
        {
            // Null info, or a level whose IsReward is false, sends nothing. The event carries no
            // level data, only the request type.
            if (info == null || !info.IsReward)
            {
                return;
            }

            AccountUpLvEvent.Trigger(AccountUpLvEventType.RequestClaimAll, null, null);
        }

        // 任一獎勵槽都可以觸發一鍵領全
        private void OnClickSlot()
        {
            RequestClaimAll(_info);
        }

        // 解鎖功能入口：玩家已開啟的系統對到本地功能設定才顯示，名稱取自 localization，
        // 顯示兩個以上獎勵時位移。
        private void ApplyFeature(List<string> enableSystems, int shownRewards)
        {
            Feature feature = FindFeature(enableSystems);
            _objFeature.SetActive(feature != null);
            if (feature == null)
            {
                return;
            }

            if (_featureRect != null)
            {
                // Resets to the resting position when fewer than two rewards are shown, so a
                // reused node doesn't keep an earlier offset.
                _featureRect.anchoredPosition = shownRewards >= 2 ? _featureDefaultPos + FEATURE_TWO_REWARDS_OFFSET : _featureDefaultPos;
            }
            // 名稱走 localization（照目前語言）
            _txtFeature.text = LocalizationMGR.Inst.GetLocalizedString(feature.TitleKey);
            _imgFeatureIcon.sprite = feature.Icon;
            // A feature with no icon hides the image rather than showing an empty sprite.
            _imgFeatureIcon.enabled = feature.Icon != null;
        }

        private Feature FindFeature(List<string> enableSystems)
        {
            if (enableSystems == null)
            {
                return null;
            }

            // Returns the first feature, in _features order, whose systems share any entry with
            // the enabled systems, so inspector order decides the winner when several match.
            for (int i = 0; i < _features.Count; i++)
            {
                List<string> systems = _features[i].Systems;
                for (int j = 0; j < systems.Count; j++)
                {
                    if (enableSystems.Contains(systems[j]))
                    {
                        return _features[i];
                    }
                }
            }

            return null;
        }

        // 本地的功能設定
        [Serializable]
        public class Feature
        {
            public string TitleKey;     // localization key（顯示名稱）
            public List<string> Systems = new List<string>();  // 對應的系統
            public Sprite Icon;         // 功能圖示
        }
    }
}
