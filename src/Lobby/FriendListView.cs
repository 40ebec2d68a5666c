/*
 * Friend list panel. Initialize binds the loop scroll and the count label and shows a count of
 * zero. Set updates the count and hands the same list to the scroll.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Extensions;
using Utility.Other;
using Utility.Localization;
using Utility.UI;

namespace Lobby
{
    public class FriendListView : MonoBehaviour
    {
        public FriendLoopScrollInitialize LoopVerticalScroll;

        private Text _txtFriendCount;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        private const int CountNumberFontSize = 48;
        private const string CountNumberColor = "#537E92";
        private const int CountMaxFontSize = 27;
        private const string CountMaxColor = "#90A4AD";
        /// <summary>
        /// Display-only maximum; this view never caps the count or the list with it.
        /// </summary>
        private const int CountMaxNumber = 50;

        private static string TxtFriendCountLabel => LocalizationMGR.Inst.GetLocalizedString("8144"); // Friend Count

        public void Initialize()
        {
            LoopVerticalScroll = Select("FriendListLoopVerticalScroll").GetOrAddComponent<FriendLoopScrollInitialize>();
            _txtFriendCount = Select("txt_FriendCount").GetOrAddComponent<Text>();
            LoopVerticalScroll.Initialization();

            SetCount();
        }

        public void Set(List<FriendInfo> friendInfos = null)
        {
            // A null list shows 0 and is still passed unchanged to SetListBank.
            SetCount(friendInfos?.Count ?? 0);
            LoopVerticalScroll.SetListBank(friendInfos);
        }

        private void SetCount(int reviewCount = 0)
        {
            // Builds rich text with the number and the fixed maximum in their own size and color.
            // For example, 12 gives the label, then "12" at size 48 in #537E92, then "/ 50" at
            // size 27 in #90A4AD.
            _txtFriendCount.text = $"{TxtFriendCountLabel} " +
                                   $"<size={CountNumberFontSize}><color={CountNumberColor}>{reviewCount}</color></size>" +
                                   $" <size={CountMaxFontSize}><color={CountMaxColor}>/ {CountMaxNumber}</color></size>";
        }

        private GameObject Select(string name) => Utilities.Select(RootTransformCache, transform, name);
    }
}
