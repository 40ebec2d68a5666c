/*
 * Renders one rank row: its localized name, its icon, and its threshold score. It also shows a
 * pick mark once the reward is claimed, and a claim button with a red dot and a pulsing icon while
 * the reward is reachable and unclaimed. A click either forwards the rank to OnNodeClick or,
 * without a handler, sends the season prize claim with a fifteen-second lock. SetData must run
 * before a click, since it sets the rank the click reports. The pulse tween is also registered
 * with the parent UI controller so hiding that panel can stop it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 홈 상단 「다음 순위」/ 타이토루 페이지 공용 줄 — RankReward_Table1.RANK_ICON(Rank_*) 표시.
    /// </summary>
    public class CurrentRankGetAwardActor : MonoBehaviour
    {
        [SerializeField] private Image _itemIcon;
        [SerializeField] private Text _itemScoreText;
        [SerializeField] private GameObject _imgPick;
        [SerializeField] private GameObject _btnClick;
        [SerializeField] private SkeletonGraphic _skeletonGraphic;
        [SerializeField] private GameObject _imgRedPoint;
        [SerializeField] private GameObject _imgBase;
        [SerializeField] private Text _txtRankName;

        public Action<RankClass> OnNodeClick;

        /// <summary>RANK_ICON 비었을 때만 — 프리팹의 기본 스프라이트(Inspector)를 캐시한 것.</summary>
        private Sprite _templateIcon;
        /// <summary>
        /// The first SetData captures the prefab's sprite, so a rank without RANK_ICON, or whose
        /// icon lookup fails, reverts to it instead of keeping a previous rank's icon.
        /// </summary>
        private bool _templateIconCached;
        private RankClass _rank;
        private Tween _scaleTween;
        /// <summary>
        /// Unscaled time until which claim clicks are ignored; SetData resets it to zero so fresh
        /// data unlocks the button.
        /// </summary>
        private float _claimLockUntil;
        private const float CLAIM_LOCK_SEC = 15f;
        private const float SCALE_MAX = 1.1f;
        private const float SCALE_DURATION = 1.0f;

        private static readonly Color32 RankNameColor = new Color32(0x77, 0x69, 0x87, 0xFF); // 77 69 87
        private static readonly Color32 RankNameSelectedColor = new Color32(0x40, 0x33, 0x4C, 0xFF); // 40 33 4C
        private const int RankNameFontSizeCjk = 23;
        private const int RankNameFontSizeEn = 21;

        private void OnDestroy()
        {
            KillScaleTween();
        }

        public void SetData(RankClass rank, int currentScoreMax,
            List<GroupRankPrizeList> groupRankPrizeList,
            bool isFirstInSeason = false,
            bool isSelected = false)
        {
            _claimLockUntil = 0f;
            _rank = rank;

            // Reached once the best score meets the threshold; e.g. RANK_START 5000 with
            // currentScoreMax 5000 is claimable.
            var canClaim = currentScoreMax >= rank.RANK_START;
            var one = groupRankPrizeList?.Find(x => x.RankID == rank.RANK_ID);
            var alreadyClaimed = one != null && one.IsRewardGet;

            if (_txtRankName != null)
            {
                _txtRankName.text = LocalizationMGR.Inst.GetLocalizedString(rank.RANK_NAME.ToString());

                // CJK locales get the larger font size.
                _txtRankName.fontSize = LocalizationMGR.IsCjkLocale ? RankNameFontSizeCjk : RankNameFontSizeEn;
                _txtRankName.color = isSelected ? RankNameSelectedColor : RankNameColor;
            }
            // The base shows only for a reached, unclaimed rank.
            if (_imgBase != null) _imgBase.SetActive(canClaim && !alreadyClaimed);

            if (_itemIcon != null)
            {
                if (!_templateIconCached)
                {
                    _templateIcon = _itemIcon.sprite;
                    _templateIconCached = true;
                }

                _itemIcon.sprite = _templateIcon;

                if (!string.IsNullOrEmpty(rank.RANK_ICON))
                {
                    var sp = ResourceService.Inst.GetRankIcon(rank.RANK_ICON);
                    if (sp != null)
                        _itemIcon.sprite = sp;
                }
                // Unreached ranks are tinted gray.
                _itemIcon.color = canClaim ? Color.white : Color.gray;
            }

            if (_itemScoreText != null)
            {
                // Capped and grouped with invariant separators; e.g. 12000 shows "12,000" and
                // 1234567 shows "999,999".
                _itemScoreText.text = Mathf.Min(rank.RANK_START, 999999).ToString("N0", CultureInfo.InvariantCulture);
            }

            if (_imgPick != null)
            {
                var alreadyClaimedPick = false;
                if (groupRankPrizeList != null)
                {
                    var entry = groupRankPrizeList.Find(x => x.RankID == rank.RANK_ID);
                    alreadyClaimedPick = entry != null && entry.IsRewardGet;
                }
                _imgPick.SetActive(alreadyClaimedPick);

                // The season's first row hides the pick, button, dot and pulse, and returns before
                // any claim state is applied, even when reached.
                if (isFirstInSeason)
                {
                    _imgPick.SetActive(false);
                    _btnClick.SetActive(false);
                    if (_imgRedPoint != null) _imgRedPoint.SetActive(false);
                    KillScaleTween();
                    return;
                }

                var showClaim = canClaim && !alreadyClaimedPick;

                // The button stays active whenever a node handler exists, so it still works for
                // selection when nothing is claimable.
                _btnClick.SetActive(showClaim || OnNodeClick != null);

                if (_imgRedPoint != null)
                    _imgRedPoint.SetActive(showClaim);

                if (showClaim)
                    PlayScaleTween();
                else
                    KillScaleTween();
            }
        }

        public void OnClickGetAwards()
        {
            // With a handler attached, a click only reports the rank and never sends a claim.
            if (OnNodeClick != null)
            {
                if (_rank != null)
                    OnNodeClick(_rank);
                return;
            }

            // Unscaled time keeps the lock independent of time scale; e.g. a click at 100 s blocks
            // further claims until 115 s unless SetData runs first.
            if (Time.unscaledTime < _claimLockUntil)
                return;
            _claimLockUntil = Time.unscaledTime + CLAIM_LOCK_SEC;

            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            ClientSend.Inst.GroupRankPrizeGet(CacheData.Inst.SeasonID);
        }

        public void ResetActor()
        {
            KillScaleTween();
        }

        private void PlayScaleTween()
        {
            // Killing first prevents stacked tweens when SetData runs repeatedly; the icon then
            // loops between scale 1 and 1.1 every second, and SetLink ties the tween to this
            // object's lifetime.
            KillScaleTween();
            if (_itemIcon == null) return;
            _skeletonGraphic.gameObject.SetActive(true);
            _itemIcon.transform.localScale = Vector3.one;
            _scaleTween = _itemIcon.transform.DOScale(SCALE_MAX, SCALE_DURATION)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo)
                .SetLink(gameObject);
            // 로비 ScrollView.Populate는 비활성 콘텐츠(Home 팝업) 자식에게도 Configure를 호출한다.
            // SetLink만으로는 뒤숨겨진 패널에서 재생 중인 트윈을 죽이지 않아 타임스케일 회귀가 깨진다.
            GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(_scaleTween);
        }

        /// <summary>
        /// Hides the Spine effect and restores scale 1 so the icon never stays mid-pulse after the
        /// tween stops.
        /// </summary>
        private void KillScaleTween()
        {
            _skeletonGraphic.gameObject.SetActive(false);
            if (_scaleTween != null)
            {
                _scaleTween.Kill();
                _scaleTween = null;
            }
            if (_itemIcon != null)
                _itemIcon.transform.localScale = Vector3.one;
        }
    }
}
