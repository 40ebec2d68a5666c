/*
 * Shows one character's ownership status. If the character is owned, it offers a link to view it;
 * if not, it shows a buy entry with the store price. Open stores the id in a static field,
 * OnPageShow copies it onto the instance, and Render builds the header and entries from the
 * character, store and cache tables. Both link entries lead to GoCharacterPage. That method hides
 * this page, opens the character UI and passes a callback that shows this page again and reloads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    /// <summary>角色焦點頁：顯示指定角色的持有狀態；
    /// 已擁有可「查看角色」，未擁有顯示價格並可前往角色頁購買
    /// </summary>
    public class CanvasThemeCharacterFocus : ThemeSeasonPageBase
    {
        public const string ADDRESS = "Cav_ThemeCharacterFocus.prefab";

        /// <summary>
        /// Each text is an expression-bodied property, so ThemeSeasonEvents.Msg runs again on every
        /// access.
        /// </summary>
        private static string TXT_TITLE => ThemeSeasonEvents.Msg(41359, "角色焦點");
        private static string TXT_OWNED => ThemeSeasonEvents.Msg(728, "已擁有");
        private static string TXT_NOT_OWNED => ThemeSeasonEvents.Msg(41451, "未擁有");
        private static string TXT_STATUS => ThemeSeasonEvents.Msg(41452, "持有狀態");
        private static string TXT_BUY => ThemeSeasonEvents.Msg(41453, "購買角色");
        /// <summary>
        /// Format string whose {0} receives the price already formatted by Render.
        /// </summary>
        private static string TXT_BUY_PRICE => ThemeSeasonEvents.Msg(41454, "{0} 鑽");
        private static string TXT_VIEW => ThemeSeasonEvents.Msg(41455, "查看角色");
        private static string TXT_NO_CHARACTER => ThemeSeasonEvents.Msg(41456, "本季沒有焦點角色");

        /// <summary>由 Open 填入，OnPageShow 取用</summary>
        private static int _pendingCharacterId;

        /// <summary>
        /// Instance copy of the id, so a later Open call that overwrites the static field does not
        /// change what an already shown page renders.
        /// </summary>
        private int _characterId;

        public static void Open(int characterId, Action onClose)
        {
            // Must be set before OpenPage, because OnPageShow reads it back.
            _pendingCharacterId = characterId;
            OpenPage<CanvasThemeCharacterFocus>(ADDRESS, 0, onClose);
        }

        /// <summary>角色清單裡有這個 CharacterID 就算擁有；清單未載入 = 未擁有</summary>
        public static bool IsOwned(int characterId)
        {
            // Null-conditional access: if CharacterListInfo is null, characters is null and the
            // method reports not owned.
            List<CharacterDataInfo> characters = Singleton<CacheData>.Inst.CharacterListInfo?.Characters;
            if (characters == null)
            {
                return false;
            }
            // Linear scan that skips null entries; the first match returns, so duplicates do not
            // matter.
            foreach (CharacterDataInfo info in characters)
            {
                if (info != null && info.CharacterID == characterId)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void OnPageShow()
        {
            _characterId = _pendingCharacterId;
        }

        protected override void Render()
        {
            // An id of 0 or below skips the table lookup and falls into the no-character header.
            CharacterClass character = _characterId > 0
                ? Singleton<CharacterTable>.Inst.FindDataByID(_characterId)
                : null;
            if (character == null)
            {
                SetHeader(TXT_TITLE, TXT_NO_CHARACTER, "");
                return;
            }
            bool owned = IsOwned(_characterId);
            SetHeader(CharacterName(character), string.Empty, "");
            AddEntry(TXT_STATUS, owned ? TXT_OWNED : TXT_NOT_OWNED, false, null);
            if (owned)
            {
                // An owned character gets only the view entry; returning here skips the store
                // lookup.
                AddEntry(TXT_VIEW, string.Empty, false, GoCharacterPage);
                return;
            }
            StoreClass store = Singleton<StoreTable>.Inst.FindCharacter(_characterId);
            // N0 with the invariant culture groups thousands, e.g. 12000 becomes "12,000" before
            // it goes into TXT_BUY_PRICE; with no store row the buy entry still appears, with an
            // empty price.
            string price = store != null
                ? string.Format(TXT_BUY_PRICE, store.ITEM_PRICE.ToString("N0", CultureInfo.InvariantCulture))
                : string.Empty;
            AddEntry(TXT_BUY, price, false, GoCharacterPage);
        }

        private void GoCharacterPage()
        {
            // Copied into a local so the lambda uses the id from click time.
            int characterId = _characterId;
            // 先收起本頁再開角色頁，回來時恢復
            HideCanvas();
            // StartWaiting is paired with the EndWaiting call inside the OpenCharacter callback.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            Singleton<UICreationService>.Inst.OpenCharacter(
                () =>
                {
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    StudentSkillEvent.Trigger(StudentSkillEventType.Open, characterId, 0, 0, 0, false, OnBackFromCharacterPage, 0);
                },
                null);
        }

        private void OnBackFromCharacterPage()
        {
            // Unity's overloaded == reports a destroyed component as null, so a page closed in the
            // meantime is left alone.
            if (this == null)
            {
                return;
            }
            ShowCanvas();
            // Reload re-renders the page so ownership is re-checked, e.g. after a purchase made on
            // the character page.
            Reload();
        }

        private static string CharacterName(CharacterClass character)
        {
            string name = character.CHARACTERS_NAME_ID > 0
                ? MonoSingleton<Localization.LocalizationMGR>.Inst.GetLocalizedString(character.CHARACTERS_NAME_ID.ToString())
                : string.Empty;
            // A missing name id or an empty localized string falls back to the page title.
            return !string.IsNullOrEmpty(name) ? name : TXT_TITLE;
        }
    }
}
