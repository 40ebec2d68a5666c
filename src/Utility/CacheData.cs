/*
 * Holds the client's session state in one singleton: lobby navigation targets, guide and trial
 * flags, club and room flags, and the player data taken from server packets. Many properties store
 * nothing in CacheData and instead forward every get and set to the TutorialStoryCache,
 * CharacterCatalogCache or StoreGachaCache singletons, so their values live in those objects.
 * ResetSessionData is the logout and reconnect entry point: it raises GoLogin and IsLogOut, runs
 * ResetData for per-session flags and static caches in other classes, and then runs
 * ResetPacketData for packet fields. The skin acquire return record is written by
 * RecordSkinAcquireReturn and is later consumed, dropped or abandoned as the player moves between
 * lobby pages. CacheEvent sends cache change notifications through the event manager.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using Utility;
using Utility.Singleton;


namespace Utility
{
    /// <summary>
    /// 皮膚弱引導的返回紀錄（Shop / CharacterMap 使用）。
    /// 點「前往獲得」時記下來源角色與目的地；回到大廳時：
    ///   - 大廳：自動跳到目的地並清除
    ///   - 中途切往其他頁（非 Mall/大廳/目的地）：清除（Drop）
    /// </summary>
    public struct SkinAcquireReturnInfo
    {
        /// <summary>來源角色 ID（整數 CharacterID，0 = 無）</summary>
        public int CharacterID;
        /// <summary>目標皮膚 ID（0 = 無）</summary>
        public int SkinID;
        /// <summary>
        /// Lobby page the player was sent to; DropSkinAcquireReturnIfLeft and
        /// AbandonSkinAcquireReturn compare against it, and a Shop destination also matches any
        /// page that MallRoom.IsMallTarget accepts.
        /// </summary>
        public LobbyTarget Destination;
        /// <summary>
        /// Validity rests on CharacterID alone, so SkinID and Destination are never checked;
        /// default(SkinAcquireReturnInfo) has CharacterID 0, so a cleared record always reads as
        /// invalid.
        /// </summary>
        public bool IsValid => CharacterID > 0;
    }

    /// <summary>
    /// Callers read and write the public fields directly, and only the fields named in ResetData
    /// and ResetPacketData are cleared on logout or reconnect; the others keep their values.
    /// </summary>
    public class CacheData : Singleton<CacheData>
    {
        public bool IsGuideRunning = false;
        public bool GuideLockMapToFirstStage = false;  // guide 結束前關閉角色地圖 stage 切換
        public int GuideStatePoint = 0;  // 本次引導開始時的 state point
        public bool PendingGuideRestore = false;  // 重連後強制恢復引導 UI
        public bool IsGuideGachaSpin = false;  // 轉動扭蛋時鎖定按鈕/指示
        /// <summary>
        /// Neither ResetData nor ResetPacketData touches NowState, so it survives logout and
        /// reconnect.
        /// </summary>
        public BaseService.BaseServiceState NowState;
        /// <summary>
        /// Private, so it can be changed only through SetNowPosition, which means every change also
        /// raises a wallet refresh.
        /// </summary>
        NowPosition NowPosition;
        /// <summary>
        /// AbandonSkinAcquireReturn reads NowLobbyTarget to decide whether the player is already at
        /// the destination; ResetData sets both targets to None.
        /// </summary>
        public LobbyTarget NowLobbyTarget, BeforeLobbyTarget;
        /// <summary>
        /// ResetData replaces this list with a new one instead of clearing it, so code still
        /// holding the old reference keeps seeing the old entries.
        /// </summary>
        public List<LobbyTarget> StepTarget = new List<LobbyTarget>();
        public string WebSocketToken;
        public string PendingModeToken;
        /// <summary>
        /// ResetGoing lowers GoLogin, GoLobby and GoGameNormal but not EnterRecord;
        /// ResetSessionData raises GoLogin, and ResetData lowers EnterRecord.
        /// </summary>
        public bool GoLogin = false, GoLobby = false, GoGameNormal = false, EnterRecord = false;
        /// <summary>
        /// IsInternet, IsSpeedLogin, SuppressAutoQuickly and LoginAttemptSerial are cleared by
        /// neither reset method, so they carry over across a logout.
        /// </summary>
        public bool IsInternet = false;
        public bool IsSpeedLogin = false;
        public bool SuppressAutoQuickly = false;
        // 登入嘗試序號
        public int LoginAttemptSerial = 0;
        //# 確認是否為從刪除角色介面進入個人資訊介面
        //= true 退往角色介面
        //= false 退出遊戲
        public bool isCheckDelete = false;
        /// <summary>
        /// Neither language flag is cleared by ResetData, so both outlive a logout.
        /// </summary>
        public bool IsChangeLanguage;
        public bool IsLanguageSwitching;
        //用來確定是第一次進入 還是再次返回
        public bool IsFirstOpenLobby = false;
        /// <summary>
        /// NowCardGameType is also reached through SetCardGameType and GetCardGameType; ResetData
        /// sets it and NowCardGameScore back to 0.
        /// </summary>
        public int NowCardGameType = 0;
        public int NowCardGameScore = 0;
        /// <summary>
        /// Starts true and is set true again by ResetSessionData; no method in this class sets it
        /// false.
        /// </summary>
        public bool IsLogOut = true;
        //是否為回試玩介面
        public bool IsEnterTryFight;
        public bool SkillDeckRepaired = false;
        //# 是否已經開啟過菜單清單
        public bool IsOpenMenuList;
        // 記錄進入試玩時點的是哪個角色
        public int RecordTryFightCharacter;
        // 是否進入皮膚試玩戰鬥
        public bool IsEnterSkinTryFight;
        /// <summary>
        /// ResetData zeroes this together with IsEnterSkinTryFight.
        /// </summary>
        public int TrialSkinID;
        // 皮膚弱引導的返回紀錄
        public SkinAcquireReturnInfo SkinAcquireReturn;
        //# 是否為開發者模式
        public bool EditorModel = false;
        //# 開發者模式招式ID
        public int EditorModelSkillID;
        //# 是否Addressable已載入完成
        public bool IsLoadAddressableFinish = false;
        //# 房間離開類型
        public QUAMEDOR.QuitRoomType QuitRoomType;
        //是否為好友切磋
        public bool IsFriendFight;
        /// <summary>
        /// ResetData zeroes the gift ID and empties the ID list in place, so any code holding the
        /// list sees it become empty.
        /// </summary>
        public int PendingGetCharacterGiftId = 0;
        public List<int> PendingBattleGetCharacterIds = new List<int>();
        //# 待自動進廣場扭蛋房旗標
        public bool PendingGachaEnter = false;
        //# 是否已在廣場扭蛋房
        public bool InGachaRoom = false;
        //# 待自動進商城商品房旗標
        public bool PendingStoreEnter = false;
        //# 是否已在商城商品房
        public bool InStoreRoom = false;
        //# 商城商品房本次可見的商品資訊
        public List<StoreInformationInfo> StoreInformationPlayers = null;
        /// <summary>
        /// ResetData sets this back to 0f.
        /// </summary>
        public float CardRedeemDeadline = 0f;
        public bool PendingClubEnter;
        public bool PendingFriendFightObs;
        /// <summary>
        /// ResetData sets this back to 0f, and zeroes MyClubID and ClubObsTableID alongside it.
        /// </summary>
        public float ClubObsLateAckDeadline;
        public long MyClubID;
        public bool InClubRoom;
        public long ClubObsTableID;
        public bool ReturnToSocietiesDailyBoss;
        public bool ReturnToSocietiesWeekBoss;
        public bool ReturnToSocietiesDispatch;
        public bool ReturnToSocietiesRaceGroup;
        public bool RaceGroupMatchFromSocieties;
        /// <summary>
        /// Emptied in place in ResetData's club region rather than replaced.
        /// </summary>
        public Dictionary<long, Lobby.SocietiesMemberInfo> ClubMembers = new Dictionary<long, Lobby.SocietiesMemberInfo>();

        /// <summary>
        /// ResetPacketData nulls every packet field from here through ChatUnreadInfo and sets
        /// ClubRaceGroupBattleStarted to false; ResetData sets BeforeGameState to 0.
        /// </summary>
        public Lobby.FriendListInfo FriendListInfo;
        public List<Lobby.BlacklistPlayerInfo> BlackList;
        public Lobby.InviteInfo InviteInfo;
        public AccountUpLvPrizeInfo AccountUpLvPrizeInfo;
        public AccountExp AccountExp;
        public SelfInfo SelfInfo;
        public ReconnectInfo ReconnectInfo;
        public QUAMEDOR.RoomNormalMatch RoomNormalMatch;
        public QUAMEDOR.RoomGroupMatch RoomGroupMatch;
        public QUAMEDOR.TableAnimation TableAnimation;
        public ClubRaceGroupResult ClubRaceGroupResult;
        public bool ClubRaceGroupBattleStarted;
        public BindListInfo BindListInfo;
        public SelfVersionInfo SelfVersionInfo;
        public ChatUnreadInfo ChatUnreadInfo;
        public int BeforeGameState;
        /// <summary>
        /// ResultIDs already taken by TryAcceptClubRaceGroupResult; only ResetPacketData clears
        /// this set.
        /// </summary>
        private readonly HashSet<long> _acceptedClubRaceGroupResultIDs = new HashSet<long>();

        //判斷現在所在位置
        public void SetNowPosition(NowPosition position)
        {
            NowPosition = position;

            // The refresh is raised on every call, even when the position is unchanged.
            WalletEvent.Trigger(WalletEventType.WalletRefresh);
        }

        public NowPosition GetNowPosition()
        {
            return NowPosition;
        }

        /// <summary>記下皮膚弱引導的來源角色、皮膚與目的地。</summary>
        public void RecordSkinAcquireReturn(int characterID, int skinID, LobbyTarget destination)
        {
            // The whole record is replaced, so a second call overwrites the first; a characterID
            // of 0 or less stores a record that IsValid reports as absent.
            SkinAcquireReturn = new SkinAcquireReturnInfo
            {
                CharacterID = characterID,
                SkinID = skinID,
                Destination = destination
            };
        }

        public void ClearSkinAcquireReturn()
        {
            // default sets CharacterID to 0, which makes IsValid false.
            SkinAcquireReturn = default(SkinAcquireReturnInfo);
        }

        /// <summary>取出並清除返回紀錄；有有效紀錄時回傳 true。</summary>
        public bool TryConsumeSkinAcquireReturn(out SkinAcquireReturnInfo info)
        {
            info = SkinAcquireReturn;
            // The record is cleared whether or not it was valid, so a second call returns false;
            // info still holds the values that were read, even when the result is false.
            SkinAcquireReturn = default(SkinAcquireReturnInfo);
            return info.IsValid;
        }

        /// <summary>切往非大廳、非目的地（商城目的地時亦非商城頁）的頁面時清除返回紀錄。</summary>
        public void DropSkinAcquireReturnIfLeft(LobbyTarget target)
        {
            // With no valid record there is nothing to drop, and moving to None or Lobby always
            // keeps the record.
            if (!SkinAcquireReturn.IsValid || target == LobbyTarget.None || target == LobbyTarget.Lobby)
                return;

            var destination = SkinAcquireReturn.Destination;
            if (target == destination)
                return;
            // Example: with destination Shop, a Shop target returns at the equality check, another
            // target that MallRoom.IsMallTarget accepts returns here, and any other target falls
            // through and clears.
            if (destination == LobbyTarget.Shop && MallRoom.IsMallTarget(target))
                return;

            ClearSkinAcquireReturn();
        }

        /// <summary>放棄前往指定目的地時清除返回紀錄（已在目的地時保留）。</summary>
        public void AbandonSkinAcquireReturn(LobbyTarget destination)
        {
            // Only acts when the abandoned destination is the recorded one; abandoning any other
            // destination leaves the record alone.
            if (!SkinAcquireReturn.IsValid || SkinAcquireReturn.Destination != destination)
                return;

            // For a Shop destination, any mall page counts as being there, which is the same rule
            // DropSkinAcquireReturnIfLeft applies.
            bool atDestination = destination == LobbyTarget.Shop
                ? MallRoom.IsMallTarget(NowLobbyTarget)
                : NowLobbyTarget == destination;
            if (atDestination)
                return;

            ClearSkinAcquireReturn();
        }

        public void ResetGoing()
        {
            GoLogin = false;
            GoLobby = false;
            GoGameNormal = false;
        }

        /// <summary>
        /// 刷新本局遊戲的暫存狀態與封包暫存欄位，並清除分析服務的帳號資訊。
        /// 用於登出與重連復原。
        /// </summary>
        public void ResetSessionData()
        {
            // Both flags are raised before the clearing steps; ResetData and ResetPacketData touch
            // neither, so both stay true afterwards.
            GoLogin = true;
            IsLogOut = true;
            ResetData();
            ResetPacketData();
            // Account flags and identity are cleared only when the service locator has an
            // AnalyticsService; otherwise this step is skipped without error.
            if (GeneralServiceLocator.Inst.TryGetService<AnalyticsService>(out var analytics))
            {
                analytics.ResetAccountFlags();
                analytics.ClearAccountIdentity(); // 登出/重連：清本帳號身分
            }
        }

        /// <summary>
        /// 只清除「本局遊戲」相關的暫存狀態（紅點、試玩、引導、房間與商圈旗標等）。
        /// 由 <see cref="ResetSessionData"/>（登出／重連復原）呼叫。
        /// </summary>
        public void ResetData()
        {
            //player卡片紅點
            MainChapterRed = false;
            // The red point key sets and the progress map are emptied in place, not replaced.
            MainChapterRedKeys.Clear();
            MainChapterDoneKeys.Clear();
            MainChapterProgress.Clear();
            CharacterChapterRed = false;
            BattlePassRedPoint = false;

            //是否為回試玩介面
            IsEnterTryFight = false;
            SkillDeckRepaired = false;
            PendingGetCharacterGiftId = 0;
            PendingBattleGetCharacterIds.Clear();
            IsFriendFight = false;
            // -1 marks that there was no previous card game, which is also the field's initial
            // value.
            PrevCardGameType = -1;
            BeforeGameState = 0;
            WebSocketToken = null;
            NowLobbyTarget = LobbyTarget.None;
            StepTarget = new List<LobbyTarget>();
            NowCardGameScore = 0;
            IsOpenMenuList = false;
            EditorModel = false;
            QuitRoomType = QUAMEDOR.QuitRoomType.Null;
            EnterRecord = false;
            RecordTryFightCharacter = 0;
            IsEnterSkinTryFight = false;
            TrialSkinID = 0;
            // Clearing through ClearSkinAcquireReturn leaves the record invalid, so the next
            // TryConsumeSkinAcquireReturn returns false.
            ClearSkinAcquireReturn();
            NowCardGameType = 0;
            BeforeLobbyTarget = LobbyTarget.None;
            EditorModelSkillID = 0;
            IsGuideRunning = false;
            GuideStatePoint = 0;
            GuideLockMapToFirstStage = false;
            PendingGuideRestore = false;
            IsGuideGachaSpin = false;
            PendingGachaEnter = false;
            InGachaRoom = false;
            PendingStoreEnter = false;
            InStoreRoom = false;
            StoreInformationPlayers = null;
            CardRedeemDeadline = 0f;
            isCheckDelete = false;
            #region 登出時重置商城商品房旗標
            // The regions from here on reset static state held in other classes, such as mall,
            // club, season and shop services, which CacheData's own fields do not hold.
            MallRoom.ResetForLogout();
            #endregion
            #region 登出時重置商圈流程旗標
            Lobby.SocietiesRoom.ResetForLogout();
            #endregion
            #region 登出時重置商圈相關旗標
            PendingClubEnter = false;
            PendingFriendFightObs = false;
            ClubObsLateAckDeadline = 0f;
            MyClubID = 0;
            InClubRoom = false;
            ClubObsTableID = 0;
            ReturnToSocietiesDailyBoss = false;
            ReturnToSocietiesWeekBoss = false;
            ReturnToSocietiesDispatch = false;
            ReturnToSocietiesRaceGroup = false;
            RaceGroupMatchFromSocieties = false;
            ClubMembers.Clear();
            Lobby.SocietiesReportShareState.Clear();
            #endregion
            #region 登出時清商圈的記憶體快取
            Lobby.SocietiesCache.Clear();
            #endregion
            #region 登出時重置 player 本地時間快照
            SeasonTime.ResetPlayerNow();
            #endregion
            #region 登出重置「小遊戲」快照
            ThemeSeasonNet.MiniGameService.Reset();
            #endregion
            #region 登出重置主題賽季「活動」服務
            ThemeSeasonNet.EventService.ResetAdvances();
            ThemeSeasonNet.EventService.ResetPending();
            ThemeSeasonNet.PlatformService.ResetPending();
            ThemeSeasonNet.ShopService.ResetPending();
            #endregion
            #region 登出重置團戰限時購物狀態
            TeamVsShop.ResetPending();
            #endregion
            #region 登出重置本局結算快照
            SeasonSettlementBuffer.Reset();
            #endregion
            #region 登出清公告橫幅靜態快取
            Lobby.AnnouncementItem.ClearBannerCache();
            #endregion
            #region 登出清排行榜徽章靜態快取
            Lobby.RankingItemActor.ClearRankIconCache();
            #endregion
            #region 登出清角色排行榜徽章快取
            Lobby.CharacterRankingItemActor.ClearRankIconCache();
            #endregion
            #region 登出重置骰子地圖商店狀態 + 本地次數表
            DiceMapShop.ResetPending();
            DiceMapNet.ResetPending();
            #endregion
            #region 重置進通行證介面時玩家所看的通行證ID
            Lobby.PassTicketInfoListComment.ViewPassTicketID = 0;
            #endregion
            #region 重置可領取的記憶體快照
            ThemeSeasonNet.ResetClaimable();
            #endregion
            #region 登出時重置學院相關佇列
            // The null-conditional calls skip the academy resets when those static instances are
            // null.
            Lobby.AcademyInfo.Packet?.ResetPending();
            Lobby.AcademyTitle.Service?.Reset();
            #endregion
            #region 登出重置新手劇情 session
            // TutorialStoryCache holds the values behind the tutorial and story properties further
            // down, so resetting it here affects what those properties return after logout.
            Utility.Singleton.Singleton<TutorialStoryCache>.Inst.Reset();
            #endregion
        }

        /// <summary>只重置由伺服器封包帶來的玩家資訊暫存欄位（登入/重連用）。</summary>
        private void ResetPacketData()
        {
            FriendListInfo = null;
            Lobby.CanvasFriendList.ClearPendingAccepts(); // 好友接受懸置旗標屬本次登錄：重登清掉
            BlackList = null;
            InviteInfo = null;
            Lobby.InviteRedPoint.Clear();
            Utility.AccountUpLvPrizeInfo.ClearJustRedeemed(); // 快照屬本次登錄
            this.AccountUpLvPrizeInfo = null;
            this.AccountExp = null;
            this.SelfInfo = null;
            // This clears ItemTool's record list; the itemRecordInfos property below forwards to
            // StoreGachaCache, which is a different singleton.
            Utility.Singleton.Singleton<ItemTool>.Inst.itemRecordInfos.Clear();
            this.SelfVersionInfo = null;
            this.ChatUnreadInfo = null;
            SystemConditionInfo_Before = null;
            SystemConditionInfo_After = null;
            this.ReconnectInfo = null;
            //牌桌進行中的資訊，切帳號/重連復原前必清
            RoomNormalMatch = null;
            RoomGroupMatch = null;
            TableAnimation = null;
            this.ClubRaceGroupResult = null;
            _acceptedClubRaceGroupResultIDs.Clear();
            ClubRaceGroupBattleStarted = false;
            // BindListInfo = 綁定管理是否有待處理
            this.BindListInfo = null;
            // These two singletons hold the values behind the catalog and store properties further
            // down.
            Utility.Singleton.Singleton<StoreGachaCache>.Inst.Reset();       // 商城/扭蛋（集卡/卡牌商城/扭蛋情報/補給商店/收藏）
            Utility.Singleton.Singleton<CharacterCatalogCache>.Inst.Reset(); // 角色/技能/皮膚
        }

        /// <summary>
        /// Keeps no state in CacheData: each get and set goes straight to the TutorialStoryCache
        /// singleton, as do the story properties that follow.
        /// </summary>
        public int TutorialPart2Status
        {
            get => Singleton<TutorialStoryCache>.Inst.TutorialPart2Status;
            set => Singleton<TutorialStoryCache>.Inst.TutorialPart2Status = value;
        }

        public int SeasonID
        {
            get => Singleton<TutorialStoryCache>.Inst.SeasonID;
            set => Singleton<TutorialStoryCache>.Inst.SeasonID = value;
        }

        public string LastMainStoryChapterKey
        {
            get => Singleton<TutorialStoryCache>.Inst.LastMainStoryChapterKey;
            set => Singleton<TutorialStoryCache>.Inst.LastMainStoryChapterKey = value;
        }

        public int LastMainStorySceneIndex
        {
            get => Singleton<TutorialStoryCache>.Inst.LastMainStorySceneIndex;
            set => Singleton<TutorialStoryCache>.Inst.LastMainStorySceneIndex = value;
        }

        public string LastCharacterPlotKey
        {
            get => Singleton<TutorialStoryCache>.Inst.LastCharacterPlotKey;
            set => Singleton<TutorialStoryCache>.Inst.LastCharacterPlotKey = value;
        }

        public int LastCharacterPlotCharacterId
        {
            get => Singleton<TutorialStoryCache>.Inst.LastCharacterPlotCharacterId;
            set => Singleton<TutorialStoryCache>.Inst.LastCharacterPlotCharacterId = value;
        }

        public bool IsTestToolNickname
        {
            get => Singleton<TutorialStoryCache>.Inst.IsTestToolNickname;
            set => Singleton<TutorialStoryCache>.Inst.IsTestToolNickname = value;
        }

        /// <summary>設定新手任務階段並同時交給 UserEditorHandler。</summary>
        public void SetTutorialStatus(int status)
        {
            // The write goes through TutorialPart2Status, so the value lands in
            // TutorialStoryCache, and the same status is then passed to UserEditorHandler.
            TutorialPart2Status = status;
            Singleton<UserEditorHandler>.Inst.SetTutorialStatus(status);
        }

        public void SetCardGameType(int status)
        {
            NowCardGameType = status;
        }

        public int GetCardGameType()
        {
            return NowCardGameType;
        }

        public int GetBeforeGameState()
        {
            return BeforeGameState;
        }

        /// <summary>
        /// 接受詳細結算時的結果快取。
        /// 同一個 ResultID 只有第一份結果能成為結算基準；後續重複封包由呼叫端直接略過。
        /// </summary>
        public bool TryAcceptClubRaceGroupResult(ClubRaceGroupResult result)
        {
            // HashSet.Add returns false for a ResultID seen before. The set is cleared by
            // ResetPacketData, so an ID accepted before logout or reconnect is accepted again
            // afterwards.
            if (!_acceptedClubRaceGroupResultIDs.Add(result.ResultID))
                return false;

            // A later result with a different ResultID still overwrites this field; only a
            // repeated ID is refused.
            ClubRaceGroupResult = result;
            return true;
        }

        /// <summary>取得指定角色的技能資料；沒有技能清單時回傳新的空物件。</summary>
        public SkillsObj GetSkillObj(int characterID)
        {
            SkillsObj skillsObj = new SkillsObj();
            if (SkillListInfo != null && SkillListInfo.Skills != null)
            {
                // When SkillListInfo or its Skills list is null, the new empty object is returned;
                // when the list exists but has no entry for characterID, Find returns
                // default(SkillsObj), which replaces the new object.
                skillsObj = SkillListInfo.Skills.Find(x => x.CharacterID == characterID);
            }
            return skillsObj;
        }

        /// <summary>以 SHA256 雜湊玩家 ID，產生混淆後的帳號 ID（小寫十六進位）。</summary>
        public string SetObfuscatedAccountID()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // The player ID is formatted with a fixed suffix and UTF-8 encoded before hashing,
                // so the same ID always gives the same result.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(string.Format("{0}_SALT_PLACEHOLDER", SelfInfo.ID)));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                // Each of the 32 SHA256 bytes becomes two lowercase hex digits, so the result is
                // always 64 characters long.
                foreach (byte b in hash)
                {
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// From here, the catalog properties forward to CharacterCatalogCache and the ones from
        /// CollectListInfo on forward to StoreGachaCache, so their values are stored in those
        /// singletons and not in CacheData.
        /// </summary>
        public CharacterListInfo CharacterListInfo
        {
            get => Singleton<CharacterCatalogCache>.Inst.CharacterListInfo;
            set => Singleton<CharacterCatalogCache>.Inst.CharacterListInfo = value;
        }
        public SkinListInfo SkinListInfo
        {
            get => Singleton<CharacterCatalogCache>.Inst.SkinListInfo;
            set => Singleton<CharacterCatalogCache>.Inst.SkinListInfo = value;
        }
        public CardListInfo CardListInfo
        {
            get => Singleton<CharacterCatalogCache>.Inst.CardListInfo;
            set => Singleton<CharacterCatalogCache>.Inst.CardListInfo = value;
        }
        public SkillListInfo SkillListInfo  // 技能牌組
        {
            get => Singleton<CharacterCatalogCache>.Inst.SkillListInfo;
            set => Singleton<CharacterCatalogCache>.Inst.SkillListInfo = value;
        }
        public IconListInfo IconListInfo  // 頭貼目錄
        {
            get => Singleton<CharacterCatalogCache>.Inst.IconListInfo;
            set => Singleton<CharacterCatalogCache>.Inst.IconListInfo = value;
        }
        public List<DailyRandomSkill> DailyRandomSkills  // 每日亂數資訊
        {
            get => Singleton<CharacterCatalogCache>.Inst.DailyRandomSkills;
            set => Singleton<CharacterCatalogCache>.Inst.DailyRandomSkills = value;
        }
        public int SelectSkillGroupIndex
        {
            get => Singleton<CharacterCatalogCache>.Inst.SelectSkillGroupIndex;
            set => Singleton<CharacterCatalogCache>.Inst.SelectSkillGroupIndex = value;
        }
        public CollectListInfo CollectListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.CollectListInfo;
            set => Singleton<StoreGachaCache>.Inst.CollectListInfo = value;
        } // 包含集卡、卡牌商城
        public CardGameListInfo CardGameListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.CardGameListInfo;
            set => Singleton<StoreGachaCache>.Inst.CardGameListInfo = value;
        }
        public GachaInformationInfo GachaInformationInfo // 扭蛋情報
        {
            get => Singleton<StoreGachaCache>.Inst.GachaInformationInfo;
            set => Singleton<StoreGachaCache>.Inst.GachaInformationInfo = value;
        }
        public SkilletherExchangelistnfo SkilletherExchangelistnfo
        {
            get => Singleton<StoreGachaCache>.Inst.SkilletherExchangelistnfo;
            set => Singleton<StoreGachaCache>.Inst.SkilletherExchangelistnfo = value;
        }
        public List<ItemRecordInfo> itemRecordInfos
        {
            get => Singleton<StoreGachaCache>.Inst.itemRecordInfos;
            set => Singleton<StoreGachaCache>.Inst.itemRecordInfos = value;
        }
        public EmojiDataInfo EmojiListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.EmojiListInfo;
            set => Singleton<StoreGachaCache>.Inst.EmojiListInfo = value;
        }
        public GroupRankPrizeListInfo GroupRankPrizeListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.GroupRankPrizeListInfo;
            set => Singleton<StoreGachaCache>.Inst.GroupRankPrizeListInfo = value;
        }
        public Lobby.StoreNewbieInfo StoreNewbie
        {
            get => Singleton<StoreGachaCache>.Inst.StoreNewbie;
            set => Singleton<StoreGachaCache>.Inst.StoreNewbie = value;
        }
        public MissionCollectListInfo MissionCollectListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.MissionCollectListInfo;
            set => Singleton<StoreGachaCache>.Inst.MissionCollectListInfo = value;
        }
        public StorePurchaseListInfo Character_StorePurchaseListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.Character_StorePurchaseListInfo;
            set => Singleton<StoreGachaCache>.Inst.Character_StorePurchaseListInfo = value;
        }
        public ActivityListInfo ActivityListInfo
        {
            get => Singleton<StoreGachaCache>.Inst.ActivityListInfo;
            set => Singleton<StoreGachaCache>.Inst.ActivityListInfo = value;
        }

        /// <summary>
        /// ResetPacketData nulls both condition snapshots.
        /// </summary>
        public SystemConditionInfo SystemConditionInfo_Before;
        public SystemConditionInfo SystemConditionInfo_After;
        /// <summary>
        /// SkillTest is cleared by neither reset method.
        /// </summary>
        public bool SkillTest;
        /// <summary>
        /// ResetData lowers MainChapterRed, CharacterChapterRed and BattlePassRedPoint and empties
        /// the three chapter collections.
        /// </summary>
        public bool MainChapterRed;  // 主線劇情大選關紅點
        public HashSet<string> MainChapterRedKeys = new HashSet<string>();  // 已亮過的「ChapterID+用戶名」→ 同一使用者同一選關只亮一次
        public HashSet<string> MainChapterDoneKeys = new HashSet<string>();  // 已領過獎勵的「ChapterID+用戶名」→ 不再亮
        public Dictionary<string, ChapterMainStory> MainChapterProgress = new Dictionary<string, ChapterMainStory>();  // 「ChapterID+用戶名」=> 最新主線進度快照
        public bool CharacterChapterRed;  // 角色劇情入口紅點
        public bool BattlePassRedPoint;  // 通行證面板紅點
        public string URL_TERMS_PRIVACY = "https://legal.example/games/legal";      // 遊戲條款
        public string URL_PRIVACY_POLICY = "https://legal.example/games/privacy";   // 隱私政策
        public string URL_TERMS_OF_SERVICE = "https://legal.example/games/terms";  // 服務條款
        public VersionData VersionData = new VersionData();
        public int PrevCardGameType = -1; // 上一場牌局類型，-1 = 無
    }

    /// <summary>
    /// Notification payload that carries only a CacheEventType.
    /// </summary>
    public struct CacheEvent
    {
        public CacheEventType Type;
        /// <summary>
        /// One static instance is reused for all notifications: Trigger overwrites its Type before
        /// each send.
        /// </summary>
        static CacheEvent _event;
        public static void Trigger(CacheEventType type)
        {
            _event.Type = type;
            Utility.Event.EventMGR.SendNotify<CacheEvent>(_event);
        }

    }
}
