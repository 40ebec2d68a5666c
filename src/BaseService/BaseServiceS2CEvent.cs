namespace BaseService
{
    /// <summary>
    /// 伺服器下發指令常數的總表。
    /// </summary>
    public class BaseServiceS2CEvent
    {
        /// <summary>
        /// Values are compile-time constants, so they are copied into calling assemblies. Changing
        /// one requires rebuilding its users, and it does not change routing in
        /// BaseServicePacketHandler, which uses its own string literals.
        /// </summary>
        public const string MarqueeBroadcast = "marquee|broadcast"; // 客戶端走馬燈廣播 | MarqueeBroadcastComment
        public const string MarqueeMaintainBroadcast = "marquee|maintainBroadcast"; // 系統維護公告 | MarqueeMaintainBroadcastComment
        /// <summary>
        /// No handler is registered for this key in BaseServicePacketHandler, so Handle drops it.
        /// </summary>
        public const string SpecList = "spec|list"; // 公測名額資訊 | SpecListComment
        public const string KickCustomer = "kick|customer"; // 踢出客戶端訊息 | KickCustomerComment

        public const string SkillList = "skill|list"; // 技能列表 | SkillListComment
        public const string CharacterList = "character|list"; // 角色列表 | CharacterListComment

        public const string RemarkUserGet = "remark|userget"; // 客戶端玩家備註_取 | RemarkUserGetComment
        public const string RemarkUserSet = "remark|userset"; // 客戶端玩家備註_存 | RemarkUserSetComment
        public const string RemarkCharacterGet = "remark|characterget"; // 客戶端角色備註_取 | RemarkCharacterGetComment
        public const string RemarkCharacterSet = "remark|characterset"; // 客戶端角色備註_存 | RemarkCharacterSetComment

        public const string RoomReconnect = "room|reconnect"; // 斷線回傳房間資訊 | ReconnectComment
        public const string RoomNormalMatch = "room|normalMatch"; // 一般模式配對 | RoomNormalMatchComment
        public const string RoomGroupMatch = "room|groupMatch"; // 團體模式配對 | RoomGroupMatchComment
        /// <summary>
        /// Matching is exact and case-sensitive, so "cRG" must keep this casing.
        /// </summary>
        public const string RoomClubRaceGroup = "room|cRG"; // 社團對戰配對 | RoomClubRaceGroupComment
        public const string UserNormalMatchCancel = "user|normalMatchCancel"; // 取消配對成功通知 | UserNormalMatchCancelComment
        public const string TableInit = "table|init"; // 對局開始逾時，初始化遊戲 | TableInitComment
        public const string UserReadyGroup = "user|readyGroup"; // 取得對手資訊(團體_雙方玩家已配對) | UserReadyGroupComment
        public const string UserGroupMatchCancel = "user|groupMatchCancel"; // 透過房號加入/取消團體遊戲 | UserGroupMatchCancelComment
        public const string TableAnimation = "table|animation"; // 客戶端自爆訊息 | TableAnimationComment
        public const string CharacterDefaultVersion = "character|defaultVersion"; // 角色預設機體 | CharacterDefaultVersionComment
        public const string SystemTime = "system|time"; // 伺服器系統時間 | SystemTimeComment
        public const string SystemCondition = "system|condition"; // 客戶端系統數據 | SystemConditionComment
        /// <summary>
        /// The mixed case "pVE" is part of the key and must match the server exactly.
        /// </summary>
        public const string RoomPVE = "room|pVE"; // 競技場PVE配對模式回傳房間資訊 | RoomPVEComment
        public const string RoomMonsterTest = "room|monsterTest"; // 怪物實戰測試回傳房間資訊 | RoomMonsterTestComment
        /// <summary>
        /// The trailing "無" means no handler class; Handle drops this message.
        /// </summary>
        public const string InviteFriendPK = "room|inviteFriendPK"; // 客戶端邀請對戰 | 無
        public const string FriendFightInvite = "friendFight|invite"; // 邀請好友對戰 | FriendFightInviteComment
        public const string FriendFightInviteNotify = "friendFight|inviteNotify"; // 對戰邀請通知(被邀請者) | FriendFightInviteNotifyComment
        public const string FriendFightAnswer = "friendFight|inviteAnswer"; // 對戰邀請-接受或拒絕 | FriendFightAnswerComment
        public const string RoomObs = "room|obs"; // OBS 房間資料 | RoomObsComment
        
        public const string TableWaitMatchSet = "table|waitMatchSet"; // 打擊對手者配對傳送遊戲對象 
        public const string TableSeasonactivityMissionSettlement = "table|seasonactivityMissionsettlement"; // 結算界面(賽季任務PVP、打擊對手者)
        public const string UserGroupMatchSet = "user|groupMatchSet"; // PVP及DBH單人結算暨任務
        public const string UserNormalMatchSet = "user|normalMatchSet"; // Vs AI單人PVE結算暨任務
        
        public const string ChatUnread = "chat|unread"; // 聊天室未讀訊息
        public const string ActivityList = "activity|list"; // 批量回傳新活動或活動更新訊息
        public const string SelfInfo = "self|info"; // 批量回傳userinfo表所有欄位

        public const string GuideRewardGet = "guide|rewardget"; // 自由酬賓步驟狀態更新
        /// <summary>
        /// Unlike GuideRewardGet, this key has no registered handler.
        /// </summary>
        public const string GuideGachaspin = "guide|gachaspin"; // 自由酬賓抽獎
        public const string UserQuit = "user|quit"; // 客戶端離開遊戲
        
        
    }
}
