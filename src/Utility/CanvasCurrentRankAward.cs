/*
 * Shows the season rank award panel. A ShowCurrentRankAwards event reads the current season's rank
 * groups from RankTable and sums each group's prizes by item name through PrizeTable and
 * ItemTable. It then hands the group list to the CurrentAwardMGR and shows the canvas.
 * InitializeUI has to run before ShowCanvas, because it looks up the text fields and the
 * background close actor that ShowCanvas uses. The back button and a background tap both set the
 * cached position to Lobby before hiding, and lobby navigation, kick-out and HideCurrentRank
 * events also hide the panel.
 */
using System.Collections.Generic;
using DG.Tweening;
using Lobby;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Utility
{
    public class CanvasCurrentRankAward : BaseUIController, Event.IEventListener<CurrentRankEvent>, Event.IEventListener<LobbyEvent>
    {
        private BackgroundCloseActor _backgroundCloseActor;

        [SerializeField]
        private CurrentAwardMGR _currentAwardMGR;

        private Text txt_awardTitle;
        private Text _txtBack;
        private Text _txtOutsideHint;
        private CanvasGroup _outsideHintGroup;

        /// <summary>
        /// Localization keys for the back label and the tap-outside hint, resolved each time
        /// ShowCanvas runs.
        /// </summary>
        private const string LOC_KEY_BACK = "211";
        private const string LOC_KEY_TAP_OUTSIDE = "825";

        public void OnEventTrigger(LobbyEvent events)
        {
            switch (events.Type)
            {
                case LobbyEventType.GoTo:
                    if (!IsShow) return;
                    // A GoTo that targets Lobby or Mall leaves the panel open; any other target
                    // hides it, but only while it is showing.
                    if (events.LobbyTarget == LobbyTarget.Lobby || events.LobbyTarget == LobbyTarget.Mall) return;
                    HideCanvas();
                    break;

                // Kick-out hides the panel whether or not it is currently shown.
                case LobbyEventType.KickOut:
                    HideCanvas();
                    break;
            }
        }

        public void OnEventTrigger(CurrentRankEvent events)
        {
            switch (events.Type)
            {
                case CurrentRankEventType.ShowCurrentRankAwards:
                    UpdateSeasonData(CacheData.Inst.SeasonID);
                    break;

                case CurrentRankEventType.HideCurrentRank:
                    if (IsShow)
                        HideCanvas();
                    break;
            }
        }

        public override void ShowCanvas()
        {
            // The literal title stays only as a fallback: ApplyLoc replaces it whenever the lookup
            // returns non-empty text.
            txt_awardTitle.text = "賽季獎勵"; ApplyLoc(txt_awardTitle, "8233");
            ApplyLoc(_txtBack, LOC_KEY_BACK);
            ApplyLoc(_txtOutsideHint, LOC_KEY_TAP_OUTSIDE);
            base.ShowCanvas();
            // Background close and the hint flash start after the base show, on every open.
            _backgroundCloseActor.OpenBackgroundClose();
            StartOutsideHintFlash();
        }

        private void StartOutsideHintFlash()
        {
            if (_outsideHintGroup == null) return;
            // Killing earlier tweens and resetting alpha to 1 keeps repeated opens from stacking
            // several fade loops on the same group.
            _outsideHintGroup.DOKill();
            _outsideHintGroup.alpha = 1f;
            // A loop count of -1 repeats forever; with Yoyo the hint fades from 1 to 0 over one
            // second and then back.
            RegisterManagedTween(_outsideHintGroup.DOFade(0f, 1f).SetLoops(-1, LoopType.Yoyo));
        }

        private static void ApplyLoc(Text text, string key)
        {
            // Optional text nodes may be null, and an empty lookup result leaves the current text
            // unchanged.
            if (text == null) return;
            var resolved = Singleton.MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(key);
            if (!string.IsNullOrEmpty(resolved)) text.text = resolved;
        }

        protected override void InitializeUI()
        {
            base.InitializeUI();

            // The title node is required, while the back and hint nodes are optional because of
            // the null-conditional lookups.
            txt_awardTitle = Utilities.Select(RootTransformCache, transform, "txt_awardTitle").GetOrAddComponent<Text>();
            _txtBack = Utilities.Select(RootTransformCache, transform, "txt_Back")?.GetComponent<Text>();
            _txtOutsideHint = Utilities.Select(RootTransformCache, transform, "txt_OutsideHint")?.GetComponent<Text>();
            // The flash needs a CanvasGroup on the hint text; without one the group stays null and
            // StartOutsideHintFlash does nothing.
            _outsideHintGroup = _txtOutsideHint != null ? _txtOutsideHint.GetComponent<CanvasGroup>() : null;

            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, "BackgroundCloseFullScreenScaler").GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();
            // A background tap goes through the same CloseView as the back button, so both paths
            // reset the cached position.
            _backgroundCloseActor.CloseCallback = CloseView;
            _backgroundCloseActor.gameObject.GetOrAddComponent<BottomNavPassThroughFilter>();

            _currentAwardMGR.Reset();
            _currentAwardMGR.Hide();
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            Utilities.Select(RootTransformCache, transform, "btn_Back").AddComponent<ClickEventWithSound>().OnClickCall = CloseView;
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<CurrentRankEvent>(this);
            EventMGR.Subscribe<LobbyEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<CurrentRankEvent>(this);
            EventMGR.UnSubscribe<LobbyEvent>(this);
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The panel starts hidden until a ShowCurrentRankAwards event arrives.
            HideCanvas();
        }

        private void CloseView()
        {
            CacheData.Inst.SetNowPosition(NowPosition.Lobby);
            HideCanvas();
        }

        private void UpdateSeasonData(int id)
        {
            // Group indexes run from 1 through groupCount inclusive.
            var groupCount = RankTable.Inst.GetGroupCount(id);
            var groups = new List<GroupAwardData>();

            for (var i = 1; i <= groupCount; i++)
            {
                var ranks = RankTable.Inst.GetRanksByIndex(id, i);
                // Groups with no ranks are skipped, so the final list can be shorter than
                // groupCount.
                if (ranks == null || ranks.Count == 0) continue;

                var first = ranks[0];
                var last = ranks[ranks.Count - 1];
                // Integer division derives the key, so a first RANK_ID of 1203 gives 12. The group
                // is named and iconed by its last rank, and FirstRankName is kept so the row can
                // show a range.
                var awardData = new GroupAwardData
                {
                    GroupKey = first.RANK_ID / 100,
                    GroupName = last.RANK_NAME,
                    FirstRankName = first.RANK_NAME,
                    RankIcon = last.RANK_ICON,
                    Prizes = new Dictionary<string, int>()
                };

                foreach (var rankClass in ranks)
                {
                    var prizeInfo = PrizeTable.Inst.FindDataByID(rankClass.RANK_PRIZE);
                    if (prizeInfo == null) continue;

                    foreach (var prize in prizeInfo.PRIZE_SETTING)
                    {
                        ItemClass item = null;
                        // A prize resolves by item name first, and otherwise by type plus target
                        // id. If both are empty or no item is found, the prize is skipped.
                        if (!string.IsNullOrEmpty(prize.ITEM_NAME))
                        {
                            item = ItemTable.Inst.FindDataByName(prize.ITEM_NAME);
                        }
                        else if (!string.IsNullOrEmpty(prize.PRIZE_TYPE) && !string.IsNullOrEmpty(prize.TARGET_ID))
                        {
                            item = ItemTable.Inst.FindDataByType(prize.PRIZE_TYPE, prize.TARGET_ID);
                        }

                        if (item == null) continue;

                        // Prizes from every rank in the group add up per item name; for example,
                        // two ranks each giving 50 of one item produce 100.
                        if (awardData.Prizes.ContainsKey(item.ITEM_NAME))
                            awardData.Prizes[item.ITEM_NAME] += prize.QUANTITY;
                        else
                            awardData.Prizes[item.ITEM_NAME] = prize.QUANTITY;
                    }
                }

                groups.Add(awardData);
            }

            _currentAwardMGR.UpdateData(groups);
            // The award list is filled before the canvas is shown.
            ShowCanvas();
        }
    }
}
