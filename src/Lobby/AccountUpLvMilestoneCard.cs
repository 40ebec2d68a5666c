/*
 * Shows one milestone card for a level entry. Initialize runs once per instance: it wires every
 * reward slot to a claim-all request and the show-more object to a caller-supplied callback. Bind
 * can run many times; it stores the entry, applies stage art and fills the slots. It then moves
 * the reward row and title depending on how many slots were filled and whether more valid rewards
 * exist than slots. Both callbacks read the stored entry at click time, so they always act on the
 * most recent Bind.
 */
using System;
using System.Collections.Generic;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 里程碑卡片：標籤 + 積分標題 + 獎勵槽 +「查看更多」。
    /// </summary>
    public class AccountUpLvMilestoneCard : MonoBehaviour
    {
        /// <summary>
        /// Returns the English sprite only when one is set and the image suffix matches
        /// ENGLISH_SUFFIX; otherwise it returns Tw, which may be null.
        /// </summary>
        [Serializable] public class LocalizedSprite
        {
            public Sprite Tw;
            public Sprite En;
            public Sprite Get()
            {
                return En != null && LocalizationMGR.Inst.CurrentImageSuffix == ENGLISH_SUFFIX ? En : Tw;
            }
        }

        [Serializable] public class StageArt
        {
            public Sprite CardBg;
            public Sprite Tag;
            public Sprite Emblem;
            public LocalizedSprite TagText = new LocalizedSprite();
            public LocalizedSprite Title = new LocalizedSprite();
        }

        [SerializeField] private Image _imgCardBg;
        [SerializeField] private Image _imgTag;
        [SerializeField] private Image _imgTagText;
        [SerializeField] private Image _imgTitle;
        [SerializeField] private Image _imgEmblem;
        [SerializeField] private Text _txtScore;        // 標題積分數字
        [SerializeField] private List<AccountUpLvRewardSlot> _slots = new List<AccountUpLvRewardSlot>();
        [SerializeField] private RectTransform _rectRewards;
        [SerializeField] private GameObject _objShowMore;
        [SerializeField] private Image _imgShowMoreText;
        [SerializeField] private Image _imgStartText;
        [SerializeField] private LocalizedSprite _showMoreText = new LocalizedSprite();
        [SerializeField] private LocalizedSprite _startText = new LocalizedSprite();

        public AccountLevelInfo Info { get { return _info; } }
        private const string ENGLISH_SUFFIX = "_en";
        private AccountLevelInfo _info;
        private bool _isInitialized;
        private const float REWARD_CENTER_X = 336.5f;
        private const float REWARD_SIZE = 144f;
        private const float REWARD_STEP = 128f;
        private const float REWARD_TOP_WITH_MORE = 142f;
        private const float REWARD_TOP = 176f;
        private const float TITLE_TOP_WITH_REWARD = 20f;
        private const float TITLE_TOP_NO_REWARD = 52f;

        /// <summary>
        /// 初始化：獎勵槽點擊時呼叫 <see cref="AccountUpLvMapNode.RequestClaimAll"/>；
        /// 「查看更多」物件加上點擊回呼。
        /// </summary>
        public void Initialize(Action<AccountLevelInfo> onClickShowMore)
        {
            // Guards against a repeat call, which would add a second ClickEventWithSound
            // component.
            if (_isInitialized) return;
            _isInitialized = true;

            for (int i = 0; i < _slots.Count; i++)
                _slots[i].Initialize(() => AccountUpLvMapNode.RequestClaimAll(_info));

            GameObject moreObj = _objShowMore;
            moreObj.AddComponent<Utility.UI.ClickEventWithSound>().OnClickCall = () => { if (onClickShowMore != null) onClickShowMore(_info); };
        }

        /// <summary>
        /// 綁定資料並填入獎勵槽；獎勵區水平置中，標題與「查看更多」依有無獎勵/獎勵溢出切換版型。
        /// </summary>
        public void Bind(AccountLevelInfo info, StageArt art)
        {
            _info = info;
            ApplyStageArt(art);
            _txtScore.text = info.SumStr.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            // The returned value is used as the number of slots that received a reward.
            int filled = AccountUpLvMapNode.BindRewardSlots(_slots, info);

            bool hasRewards = filled > 0;
            // When valid rewards outnumber filled slots, the show-more object appears and the
            // reward row moves to its higher position.
            bool overflow = AccountUpLvMapNode.CountValidRewards(info) > filled;

            _objShowMore.SetActive(overflow);
            _imgShowMoreText.sprite = _showMoreText.Get();
            _imgStartText.gameObject.SetActive(!hasRewards);
            _imgStartText.sprite = _startText.Get();
            // Example: 3 filled slots give 144 + 2 × 128 = 400, so the row starts at 336.5 − 200 =
            // 136.5; 0 or 1 filled slot gives a width of 144.
            float gridW = REWARD_SIZE + REWARD_STEP * Mathf.Max(0, filled - 1);
            _rectRewards.anchoredPosition = new Vector2(REWARD_CENTER_X - gridW / 2f,
                -(overflow ? REWARD_TOP_WITH_MORE : REWARD_TOP));

            RectTransform titleRt = _imgTitle.rectTransform;
            titleRt.anchoredPosition = new Vector2(titleRt.anchoredPosition.x,
                -(hasRewards ? TITLE_TOP_WITH_REWARD : TITLE_TOP_NO_REWARD));
        }

        private void ApplyStageArt(StageArt art)
        {
            // A null art, for example when the view's stage art list is empty, leaves every sprite
            // untouched.
            if (art == null) return;   // 未指定時保留 prefab 預設 sprite
            _imgCardBg.sprite = art.CardBg;
            _imgTag.sprite = art.Tag;
            _imgEmblem.sprite = art.Emblem;
            _imgTagText.sprite = art.TagText.Get();
            _imgTitle.sprite = art.Title.Get();
        }
    }
}
