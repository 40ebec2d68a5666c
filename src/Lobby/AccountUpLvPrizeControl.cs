/*
 * Runs the account level-up prize panel. Refresh reads AccountLevelInfos, which are set from
 * outside, and marks the panel claimable when any entry has IsReward. It then switches the ticket
 * images and tip text to match, or falls back to Reset when the list is null or empty. ShowPrize
 * turns a redeem result into one Scroll row per award. Initialization must run before the other
 * methods, because it resolves every child they use and initializes Scroll.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;


namespace Lobby
{
    public class AccountUpLvPrizeControl : CharacterModule
    {
        private const string LocKeyTicketDefault = "127";
        private const string LocKeyTicketCanClaim = "53";
        private const string LocKeyTicketCannotClaim = "52";

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();
        public AccountUpLvPrizeLoopScroll Scroll;
        private GameObject _imgPrizeOn;

        private Text _txtPrize;
        private Text _txtPrizeTip;
        /// <summary>
        /// Levels of entries with IsReward set. SetData only appends to this list, and Reset is the
        /// only place that clears it.
        /// </summary>
        private readonly List<int> _prizeLvs = new List<int>();
        private GameObject _imgTicketIconClick;

        public List<AccountLevelInfo> AccountLevelInfos { get; set; }

        public override void Initialization()
        {
            base.Initialization();

            _imgPrizeOn = RootTransformCache.Select(transform, "img_ticket_bk_on").gameObject;
            _imgTicketIconClick = RootTransformCache.Select(transform, "img_ticket_icon_click").gameObject;
            _txtPrize = RootTransformCache.Select(transform, "txt_Prize").GetComponent<Text>();
            _txtPrizeTip = RootTransformCache.Select(transform, "txt_PrizeTip").GetComponent<Text>();
            // The prize button asks for every reward to be claimed, through OnClickPrize.
            RootTransformCache.Select(transform, "btn_Prize").AddComponent<ClickEventWithSound>().OnClickCall = OnClickPrize;
            Scroll.Init();
        }

        public void Reset()
        {
            _txtPrize.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTicketDefault) ?? "";
            Permitted = false;
            AccountLevelInfos = new List<AccountLevelInfo>();

            _prizeLvs.Clear();
            Scroll.SetListBank(new List<AccountLevelInfo>());
            _imgTicketIconClick.SetActive(false);
            _imgPrizeOn.SetActive(false);
            Scroll.gameObject.SetActive(false);
        }
        
        public void Refresh()
        {
            // Refresh only clears the prize text; the default localized label is written by Reset.
            _txtPrize.text = "";
            // SetData must run first, because the branch below reads the Permitted value it sets.
            // Within this class, only Reset sets Permitted back to false.
            SetData();

            // Example: an entry at level 3 with IsReward and one at level 5 without it give
            // Permitted true, the lit background and the can-claim tip. With no entry flagged, the
            // background stays off, but the ticket icon still shows with the cannot-claim tip.
            if (AccountLevelInfos != null && AccountLevelInfos.Count > 0)
            {
                if (Permitted)
                {
                    _imgPrizeOn.SetActive(true);
                    _imgTicketIconClick.SetActive(true);
                    _txtPrizeTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTicketCanClaim) ?? "";
                }
                else
                {
                    _imgPrizeOn.SetActive(false);
                    _imgTicketIconClick.SetActive(true);
                    _txtPrizeTip.text = LocalizationMGR.Inst.GetLocalizedString(LocKeyTicketCannotClaim) ?? "";
                }

            }
            else
            {
                // A null or empty list puts the panel back to its default state, which also hides
                // Scroll.
                Reset();
            }
        }

        public void ShowPrize(AccountUpLvPrizeRedeem accountUpLvPrize)
        {
            if (accountUpLvPrize != null)
            {
                var awardList =accountUpLvPrize.List;
                // A null or empty award list leaves Scroll untouched, so it keeps showing its
                // earlier rows.
                if (awardList?.Any() == true && Scroll != null)
                {

                    Scroll.gameObject.SetActive(true);

                    // Example: redeem entries at levels 2 and 4, with three awards and one award,
                    // give four rows. Each row copies its entry's level, the award's PrizeType and
                    // the award's Amount as text.
                    var list = new List<AccountLevelInfo>();
                    foreach (var award in accountUpLvPrize.List)
                    {
                        foreach (var source in award.Awards)
                        {
                            var accountLevelInfo = new AccountLevelInfo();
                            accountLevelInfo.Level = award.PrizeredeemLv;
                            accountLevelInfo.Reward = source.PrizeType;
                            accountLevelInfo.RewardStr = source.Amount.ToString();
                            list.Add(accountLevelInfo);
                        }
                    }

                    Scroll.SetListBank(list);
                }

            }

          
        }

        private void OnClickPrize()
        {
            // Authorized is not declared in this class; while it is false, the click does nothing.
            if (!Authorized)
                return;

            AccountUpLvEvent.Trigger(AccountUpLvEventType.RequestClaimAll);
        }
        
        private void SetData()
        {
            if (AccountLevelInfos != null && AccountLevelInfos.Count > 0)
            {
                foreach (var info in AccountLevelInfos)
                {
                    if (info.IsReward)
                    {
                        Permitted = true;
                        _prizeLvs.Add(info.Level);
                    }
                }
            }
        }
    }
}
