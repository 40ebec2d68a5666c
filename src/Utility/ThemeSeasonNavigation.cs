/*
 * Turns navigation strings of the form KEY:param into screen changes. ParseKey splits off an
 * integer parameter, and the keys fall into season, source and legacy sets. CanGo only checks that
 * a key is known; IsOpen also checks the time windows for event, rank-season and pass keys. Go
 * checks legacy keys first, which must pass the lobby entry unlock before GoLegacy runs; other
 * keys open the season home, an event, a club tab, a rank season, a pass or the race shop. Before
 * a destination opens, Leave runs the caller's exit callback with IsLeaving raised, which
 * GoEvent's reopen callback checks.
 */
using System;
using UnityEngine;
using Lobby;

namespace Utility
{
    // 戰季主題活動共用：NAVIGATION_INTERFACE 字串（KEY:param）一律在這裡解譯：
    //   · 戰季 / 社團 / 來源鍵 → 直接開啟
    //   · 舊版大廳導覽鍵 → 走舊路徑
    public static class ThemeSeasonNavigation
    {
        const char PARAM_SEPARATOR = ':';   // KEY:param 格式

        // 離場流程進行中（Leave() 期間為 true）
        public static bool IsLeaving { get; private set; }

        // 可用性：認得的鍵才回 true
        public static bool CanGo(string navigation)
        {
            // The parameter is ignored, so an unknown event id still counts as navigable.
            ParseKey(navigation, out var key, out _);
            return IsSeasonKey(key) || IsLegacyKey(key) || IsSourceKey(key);
        }

        // 任務清單用：時效外的鈕回 false，呼叫端可整顆濾掉。
        public static bool IsOpen(string navigation, long nowMs)
        {
            // Example: "Season_Event:12" gives the key Season_Event and the parameter 12.
            ParseKey(navigation, out var key, out int param);
            switch (key)
            {
                case "Season_Event":
                    var ev = SeasonEventTable.Inst.FindByID(param);
                    return ev != null && ev.IsOpen(nowMs);
                case "Rank_Season":
                    return IsRankSeasonOpen(param, nowMs);
                case "Pass":
                    return FindOpenPass(param, nowMs) != null;
                default:
                    // Known keys without a time window are treated as open; unknown keys are not.
                    return IsSeasonKey(key) || IsLegacyKey(key) || IsSourceKey(key);
            }
        }

        // 回傳 false = 去不了（不認得的鍵、未開放或入口鎖著）
        public static bool Go(string navigation, Action leave, Action<string> toast)
        {
            ParseKey(navigation, out var key, out int param);
            // Legacy keys are checked before the switch, so a key in both sets takes the legacy
            // path.
            if (IsLegacyKey(key))
            {
                // A locked entry fails before the leave callback runs, so the caller stays where
                // it is.
                if (!IsEntryUnlocked(key)) return false;
                Leave(leave);
                GoLegacy(key);
                return true;
            }

            switch (key)
            {
                case "Season_Home":
                    Leave(leave);
                    CanvasThemeSeasonHome.Open();
                    return true;
                case "Season_Event":
                    // GoEvent returns its own result; it returns false only for unsupported
                    // events.
                    return GoEvent(param, leave, toast);
                case "Club_DayBoss":
                    Leave(leave); OpenClub(isDayBoss: true,  isWeekBoss: false, isDispatch: false); return true;
                case "Club_WeekBoss":
                    Leave(leave); OpenClub(isDayBoss: false, isWeekBoss: true,  isDispatch: false); return true;
                case "Club_Dispatch":
                    Leave(leave); OpenClub(isDayBoss: false, isWeekBoss: false, isDispatch: true);  return true;
                case "Rank_Season":
                    return GoRankSeason(param, leave);
                case "Pass":
                    return GoPass(param, leave);
                case "Club_RaceShop":
                    Leave(leave); OpenRaceShop(); return true;
                default:
                    Debug.LogWarning("[ThemeSeasonNavigation] 不認得的 NAVIGATION_INTERFACE：" + navigation);   // 改表沒對齊程式 ⇒ 至少留個痕跡
                    return false;
            }
        }

        // 「獲取途徑」：回大廳時該落在哪個目標
        public static bool TryGetAcquireReturnTarget(string navigation, out LobbyTarget destination)
        {
            // Club_RaceShop reports success even when the destination is None (not in a club).
            ParseKey(navigation, out var key, out int param);
            switch (key)
            {
                case "Pass":
                    destination = LobbyTarget.BattlePass;
                    return true;
                case "Club_RaceShop":
                    // 依在不在社團分流
                    destination = SocietiesDefine.MyClubID > 0 ? LobbyTarget.Career : LobbyTarget.None;
                    return true;
                case "Shop":
                    destination = LobbyTarget.Shop;
                    return true;
                default:
                    destination = LobbyTarget.None;
                    return false;
            }
        }

        // 「尚未加入社團」那張卡
        public static void GoJoinClub(Action leave)
        {
            Leave(leave);
            SocietiesEntry.OpenInit();
        }

        static bool GoRankSeason(int seasonId, Action leave)
        {
            // A closed or non-positive season fails before leaving.
            if (!IsRankSeasonOpen(seasonId, SeasonTime.NowMs())) return false;
            Leave(leave);
            // The "Open" reply opens the rank-season screen and ends the waiting.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            // The rank-season screen opens from the reply to this request, not from this method.
            ClientSend.Inst.GroupRankPrizeList(seasonId, "Open");
            return true;
        }

        // 通行證：戰季通行證帶 id 開，其他開一般通行證（需入口已解鎖）
        static bool GoPass(int passTicketId, Action leave)
        {
            // Non-positive ids and tickets outside their period both fail here.
            var passTicket = FindOpenPass(passTicketId, SeasonTime.NowMs());
            if (passTicket == null) return false;
            // Only non-season passes need the lobby pass entry to be unlocked.
            if (!passTicket.IsSeasonPass && !IsEntryUnlocked("Pass")) return false;
            Leave(leave);
            // Non-season passes are opened with 0 rather than their id.
            ThemeSeasonNet.OpenSeasonPass(passTicket.IsSeasonPass ? passTicketId : 0);
            return true;
        }

        // 社團商店：先開社團，已加入社團才開商店
        static void OpenRaceShop()
        {
            // The societies screen opens whether or not the player is in a club; the shop follows
            // only for members.
            SocietiesEntry.Open();
            if (SocietiesDefine.MyClubID > 0)
                CanvasSocietiesRaceGroup.OpenRaceShop();
        }

        // 打開社團視窗，要停的分頁由 CacheData 旗標帶過去
        static void OpenClub(bool isDayBoss, bool isWeekBoss, bool isDispatch)
        {
            if (SocietiesDefine.MyClubID > 0)   // 已加入社團 ⇒ 開對應分頁（未加入就開社團初始畫面）
            {
                // The flags are set before SocietiesEntry.Open so the opened screen can pick its
                // tab. Non-members leave them unchanged.
                CacheData.Inst.ReturnToSocietiesDailyBoss = isDayBoss;
                CacheData.Inst.ReturnToSocietiesWeekBoss = isWeekBoss;
                CacheData.Inst.ReturnToSocietiesDispatch = isDispatch;
            }
            SocietiesEntry.Open();
        }

        // 判斷「這項大廳功能現在能不能開」：看大廳的入口按鈕是否已解鎖。
        // 找不到大廳一律放行，不誤鎖
        public static bool IsEntryUnlocked(string key)
        {
            // Char_List and Char_Skill share the Character entry; any other key is always allowed.
            LobbyTarget entry;
            switch (key)
            {
                case "Gacha":
                    entry = LobbyTarget.Gacha; break;
                case "Shop":
                    entry = LobbyTarget.Shop; break;
                case "Char_List":
                case "Char_Skill":
                    entry = LobbyTarget.Character; break;
                case "Pass":
                    entry = LobbyTarget.BattlePass; break;
                default:
                    return true;
            }
            var lobby = Lobby.LobbyServiceLocator.Inst.GetService<CanvasLobby>();
            return lobby == null || lobby.CheckEntryUnlocked(entry);
        }

        static bool IsSeasonKey(string key)
            => key == "Season_Home" || key == "Season_Event"
            || key == "Club_DayBoss" || key == "Club_WeekBoss" || key == "Club_Dispatch";

        static bool IsSourceKey(string key)
            => key == "Rank_Season" || key == "Pass" || key == "Club_RaceShop";

        /// <summary>
        /// Keys listed here go through the unlock check and GoLegacy rather than the switch in Go.
        /// </summary>
        static bool IsLegacyKey(string key)
            => key == "Main_Map" || key == "Char_List" || key == "Gacha" || key == "Battle" || key == "Char_Skill" || key == "Shop";

        // KEY:param ⇒ (key, param)；param 解析失敗就是 0
        static void ParseKey(string navigation, out string key, out int param)
        {
            param = 0;
            // A null or empty string gives an empty key, which matches no set.
            key = string.IsNullOrEmpty(navigation) ? string.Empty : navigation.Trim();
            int sep = key.IndexOf(PARAM_SEPARATOR);
            if (sep < 0) return;
            // Example: " Pass : 5 " gives the parameter 5 and the key "Pass". A non-numeric
            // parameter leaves it at 0, and a string with no colon keeps the whole trimmed text as
            // the key.
            int.TryParse(key.Substring(sep + 1).Trim(), out param);
            key = key.Substring(0, sep).Trim();
        }

        // 離場包一層旗標
        static void Leave(Action leave)
        {
            // The flag is raised only while the callback runs, so code reached from inside the
            // leave can detect it.
            IsLeaving = true;
            leave?.Invoke();
            IsLeaving = false;
        }

        static bool GoEvent(int eventId, Action leave, Action<string> toast)
        {
            var ev = SeasonEventTable.Inst.FindByID(eventId);
            // A missing or closed event still counts as success, because the player is sent to the
            // season home.
            if (ev == null || !ev.IsOpen(SeasonTime.NowMs()))   // 時間外 ⇒ 退活動選單
            {
                Leave(leave);
                CanvasThemeSeasonHome.Open();
                return true;
            }
            if (!ThemeSeasonPlatform.IsEventSupported(ev))   // 這版不支援的活動 ⇒ 交給 OpenEvent 提示、不離場
            {
                ThemeSeasonPlatform.OpenEvent(ev, null, toast);
                return false;
            }
            Leave(leave);
            // The callback reopens the season home unless it runs during a leave.
            ThemeSeasonPlatform.OpenEvent(ev, () =>
            {
                if (!IsLeaving) CanvasThemeSeasonHome.Open();   // 離開中不重開選單
            }, toast);
            return true;
        }

        /// <summary>
        /// Season ids of 0 or less are never open.
        /// </summary>
        static bool IsRankSeasonOpen(int seasonId, long nowMs)
            => seasonId > 0 && RankTable.Inst.IsSeasonOpen(seasonId, nowMs);

        static PassTicketConf FindOpenPass(int passTicketId, long nowMs)
        {
            if (passTicketId <= 0) return null;
            var ticket = PassTicketsTable.Inst.FindDataByID(passTicketId);
            return ticket != null && ticket.IsInPeriod(nowMs) ? ticket : null;
        }

        // 舊版大廳導覽鍵的落點
        public static void GoLegacy(string key)
        {
            // Every branch ends the waiting indicator, either directly or inside the screen-open
            // callback, except Main_Map, whose callback only triggers the main story display.
            WaitingEvent.Trigger(WaitingEventType.StartWaiting, false);
            switch (key)
            {
                case "Main_Map":
                    UICreationService.Inst.OpenMainStory(() =>
                    {
                        MainStoryEvent.Trigger(MainStoryEventType.ShowMainStory);
                    });
                    break;
                case "Shop":
                    UICreationService.Inst.OpenStore(StoreTarget.None, null, true);
                    break;
                case "Char_List":
                    UICreationService.Inst.OpenCharacter(() =>
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, CacheData.Inst.CharacterListInfo);   // 大廳角色清單
                        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, CacheData.Inst.SkinListInfo);   // 角色穿著中服裝
                        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);   // 螢幕轉去角色頁
                    });
                    break;
                case "Battle":
                    // 沒有對應頁面 ⇒ 只收起等待動畫
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    break;
                case "Char_Skill":   // 角色清單開啟 → 技能編輯
                    UICreationService.Inst.OpenCharacter(() =>
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetCharacterList, 0, 0, CacheData.Inst.CharacterListInfo);
                        LobbyCharacterEvent.Trigger(LobbyCharacterEventType.SetSkinListInfo, 0, 0, null, null, CacheData.Inst.SkinListInfo);
                        LobbyEvent.Trigger(LobbyEventType.GoTo, LobbyTarget.Character);
                        LobbyEvent.Trigger(LobbyEventType.HideLobbyBottom);
                        // The skill editor opens for the current fight character after the
                        // character page is shown and the lobby bottom bar is hidden.
                        StudentSkillEvent.Trigger(StudentSkillEventType.Open, UserEditorHandler.Inst.FightCharacterID, 0, 0, 0, false, null, 0);
                    });
                    break;
                case "Gacha":
                    UICreationService.Inst.OpenGacha(() =>
                    {
                        WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    });
                    break;
                default:   // 不認得的鍵 ⇒ 至少把等待動畫收起
                    WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
                    break;
            }
        }
    }
}
