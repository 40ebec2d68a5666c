/*
 * Describes one club member as received from the server, plus four client-side relationship flags.
 * SocietiesFriendState.Apply fills those flags, and [NonSerialized] keeps them out of
 * serialization. Derived properties supply default character and skin IDs, the first character of
 * the nickname, and the role as an enum and as localized text. Static helpers convert between the
 * server's Power strings and SocietiesRole in both directions and sort a member list for display.
 */
using System;
using System.Collections.Generic;

namespace Lobby
{
    /// <summary>
    /// 社團會員資料 (成員/狀態/等級/積分查詢 的 members 項目)
    /// </summary>
    [Serializable]
    public class SocietiesMemberInfo
    {
        /// <summary>玩家ID</summary>
        public long PlayerID;
        /// <summary>登入帳號</summary>
        public string Account;
        /// <summary>暱稱</summary>
        public string NickName;
        /// <summary>頭像URL</summary>
        public string AvatarUrl;
        /// <summary>頭像 (舊欄位，優先使用 AvatarUrl)</summary>
        public int Icon;
        /// <summary>角色編號</summary>
        public int CharacterID;
        /// <summary>角色服装编号</summary>
        public int CharacterSkinID;
        /// <summary>头像框</summary>
        public int IconFrame;
        /// <summary>等級</summary>
        public int Level;
        /// <summary>職位：Master 會長 / Vice 副會長 / Manager 管理 / Normal 成員</summary>
        public string Power;
        /// <summary>狀態</summary>
        public string Status;
        /// <summary>遊戲積分</summary>
        public long GameScore;
        /// <summary>貢獻度</summary>
        public long Contribution;
        /// <summary>社團活跃天数</summary>
        public long ActiveDays;
        /// <summary>是否在線</summary>
        public bool IsOnline;
        /// <summary>是否战斗中</summary>
        public bool IsFighting;
        /// <summary>上線時間 (時間戳記)</summary>
        public long OnlineTime;
        /// <summary>離線時間 (時間戳記)</summary>
        public long OfflineTime;
        /// <summary>加入時間 (時間戳記)</summary>
        public long JoinTime;

        /// <summary>
        /// Used when CharacterID is 0, so a member without a character still shows a head.
        /// </summary>
        public const int DefaultCharacterID = 100001;
        public const int DefaultCharacterSkinID = 100101;

        /// <summary>
        /// 段位 (rankTier)
        /// </summary>
        public string RankTier;
        /// <summary>是否為本地好友 (由本端套用，非伺服器欄位)</summary>
        [NonSerialized]
        public bool IsFriend;

        /// <summary>是否為本地黑名單</summary>
        [NonSerialized]
        public bool IsBlacklisted;

        /// <summary>本端收到的好友申請中 (ToBeConfirmendList)</summary>
        [NonSerialized]
        public bool HasIncomingRequest;

        /// <summary>本端已送出好友申請中 (ApplyingList)</summary>
        [NonSerialized]
        public bool FriendApplySent;

        /// <summary>Head 角色解析值；為 0 時使用 DefaultCharacterID</summary>
        public int DisplayCharacterID
        {
            // For example, a CharacterID of 0 displays as 100001, while any nonzero ID is passed
            // through unchanged.
            get { return CharacterID == 0 ? DefaultCharacterID : CharacterID; }
        }

        /// <summary>Head 角色皮膚解析值；為 0 時使用 DefaultCharacterSkinID</summary>
        public int DisplaySkinID
        {
            get { return CharacterSkinID == 0 ? DefaultCharacterSkinID : CharacterSkinID; }
        }

        /// <summary>職位列舉 Master 會長</summary>
        public const string PowerMaster = "Master";
        /// <summary>職位列舉 Vice 副會長</summary>
        public const string PowerVice = "Vice";
        /// <summary>職位列舉 Manager 管理</summary>
        public const string PowerManager = "Manager";
        /// <summary>職位列舉 Normal 成員</summary>
        public const string PowerNormal = "Normal";

        /// <summary>職位列舉值</summary>
        public SocietiesRole RoleValue
        {
            // Power is parsed on every read, so changing it updates the role immediately.
            get { return ParsePower(Power); }
        }

        /// <summary>職位顯示文字</summary>
        public string RoleText
        {
            // The text is looked up through LocalizationMGR on every read.
            get { return RoleToText(RoleValue); }
        }

        /// <summary>頭像圈字 (取名稱首字)</summary>
        public string Initial
        {
            // A null or empty nickname shows "?"; otherwise the first UTF-16 character is used.
            get { return string.IsNullOrEmpty(NickName) ? "?" : NickName.Substring(0, 1); }
        }

        /// <summary>
        /// 將伺服器職位字串轉換為流程用列舉
        /// </summary>
        public static SocietiesRole ParsePower(string power)
        {
            // The comparison ignores case, so "master" and "MASTER" both map to Leader. Null,
            // empty or unknown strings become Member.
            if (string.Equals(power, PowerMaster, StringComparison.OrdinalIgnoreCase))
            {
                return SocietiesRole.Leader;
            }

            if (string.Equals(power, PowerVice, StringComparison.OrdinalIgnoreCase))
            {
                return SocietiesRole.ViceLeader;
            }

            if (string.Equals(power, PowerManager, StringComparison.OrdinalIgnoreCase))
            {
                return SocietiesRole.Cadre;
            }

            return SocietiesRole.Member;
        }

        /// <summary>
        /// 將職位列舉轉換為伺服器職位字串
        /// </summary>
        public static string ToPower(SocietiesRole role)
        {
            // This is the inverse of ParsePower for the four roles, so "vice" parses to ViceLeader
            // and comes back as "Vice". Any other role value maps to "Normal".
            switch (role)
            {
                case SocietiesRole.Leader:
                    return PowerMaster;
                case SocietiesRole.ViceLeader:
                    return PowerVice;
                case SocietiesRole.Cadre:
                    return PowerManager;
                default:
                    return PowerNormal;
            }
        }

        /// <summary>
        /// 職位列舉轉在地化文字
        /// </summary>
        public static string RoleToText(SocietiesRole role)
        {
            // Any role other than Leader, ViceLeader or Cadre gets the plain member text.
            switch (role)
            {
                case SocietiesRole.Leader:
                    return Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("659");
                case SocietiesRole.ViceLeader:
                    return Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("660");
                case SocietiesRole.Cadre:
                    return Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("661");
                default:
                    return Utility.Singleton.MonoSingleton<Utility.Localization.LocalizationMGR>.Inst.GetLocalizedString("662");
            }
        }

        /// <summary>
        /// 會員排序: 線上優先，同狀態內依加入時間由舊到新。
        /// </summary>
        public static void Sort(List<SocietiesMemberInfo> list)
        {
            // A null list is ignored; otherwise the list is sorted in place.
            if (list == null)
            {
                return;
            }

            list.Sort(delegate (SocietiesMemberInfo a, SocietiesMemberInfo b)
            {
                // Fighting counts as online, so a fighting member sorts with the online ones even
                // if IsOnline is false.
                bool aOnline = a.IsOnline || a.IsFighting;
                bool bOnline = b.IsOnline || b.IsFighting;

                if (aOnline != bOnline)
                {
                    return aOnline ? -1 : 1;
                }

                // Ties are broken by JoinTime ascending, so the earliest joiner comes first.
                // List.Sort is not stable, so members with equal JoinTime may come out in any
                // order. For example, online A (joined 500), offline B (joined 100) and online C
                // (joined 300) sort as C, A, B.
                return a.JoinTime.CompareTo(b.JoinTime);
            });
        }
    }
}
