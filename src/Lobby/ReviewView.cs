/*
 * Sets up the blacklist panel: Initialize finds the list, count label and info label, initializes
 * the list and shows a count of zero; Set then updates the count from the list size and hands the
 * same list to the scroll.
 */
using PolyAndCode.UI;
using Utility.Singleton;
using UnityEngine.UI;
using UnityEngine;
using Utility.Extensions;

namespace Lobby
{
    public class ReviewView : MonoBehaviour
    {
        public ReviewLoopVerticalScroll LoopVerticalScroll;
        Text _txtReviewCount;
        /// <summary>
        /// Only displayed as the denominator; nothing here limits the list to this size.
        /// </summary>
        const int MaxReviewCount = 100;
        const int CountNumberFontSize = 48;
        const string CountNumberColor = "#537E92";
        const int CountMaxFontSize = 25;
        const string CountMaxColor = "#90A4AD";
        protected readonly System.Collections.Generic.Dictionary<string, GameObject> RootTransformCache = new System.Collections.Generic.Dictionary<string, GameObject>();

        private static string TxtBlackInfo => Utility.FallbackText.Get(
            "8444",
            "封鎖後，雙方無法搜尋、私訊或邀請對戰。",
            "封锁后，双方无法搜索、私讯或邀请对战。",
            "Blocked players cannot search, chat, or challenge each other.");
        private static string TxtReviewCountLabel => Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("8109");
        public void Initialize()
        {
            LoopVerticalScroll = Utility.Other.Utilities.Select(RootTransformCache, transform, "ReviewLoopVerticalScroll").GetOrAddComponent<ReviewLoopVerticalScroll>();
            _txtReviewCount = Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_ReviewCount").GetOrAddComponent<Text>();
            Utility.Other.Utilities.Select(RootTransformCache, transform, "txt_BlackInfo").GetOrAddComponent<Text>().text = TxtBlackInfo;
            LoopVerticalScroll.Initialization();
            SetCount();
        }

        public void Set(System.Collections.Generic.List<FriendInfo> friendInfos = null)
        {
            // A null list shows a count of 0 and is still passed on, which also clears the stored
            // selection.
            SetCount(friendInfos?.Count ?? 0);
            LoopVerticalScroll.SetListBank(friendInfos);
        }

        void SetCount(int reviewCount = 0)
        {
            // Rich text: with 3 entries the label is followed by 3 at size 48 in #537E92, then /
            // 100 at size 25 in #90A4AD.
            _txtReviewCount.text = $"{TxtReviewCountLabel} <size={CountNumberFontSize}><color={CountNumberColor}>{reviewCount}</color></size>" +
            $" <size={CountMaxFontSize}><color={CountMaxColor}>/ {MaxReviewCount}</color></size>";
        }

    }
}
