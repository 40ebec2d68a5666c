/*
 * Serializable data shapes for the invite responses. InviteInfo holds the invite state plus
 * one-off bind and redeem results, and the nested classes describe tiers, bound state, invitees
 * and award results. Two helpers scan the tier lists for the redeemable badge and the welcome
 * gift.
 */
using System.Collections.Generic;

namespace Lobby
{
    // 邀請碼系統資料——欄位名對應伺服 JSON，勿改名
    // 邀請碼資訊回應共用的 payload（e / s 由 ClientLogic 補上；其餘為伺服欄位）
    [System.Serializable]
    public class InviteInfo
    {
        public int e;                       // 0=成功 otherwise error code
        public string s;
        public string ErrString = "";
        /// <summary>邀請碼系統開關；false 時整個系統不開放</summary>
        public bool Enable;
        /// <summary>server 現在時間（unix sec）：倒數全用它算，勿用 client 時鐘</summary>
        public long ServerTime;
        /// <summary>我的專屬邀請碼</summary>
        public string MyCode;
        /// <summary>積分門檻</summary>
        public int Threshold;
        /// <summary>可填碼的時數</summary>
        public int BindHours;
        /// <summary>可否再綁別人碼</summary>
        public bool CanBind;
        /// <summary>填碼截止時間（unix sec）</summary>
        public long BindDeadline;
        /// <summary>被綁狀態；未被綁為 null</summary>
        public InviteBound Bound;
        /// <summary>被綁者的各階獎勵</summary>
        public List<InviteTier> InviteeTiers;
        /// <summary>綁定者的各階獎勵</summary>
        public List<InviteTier> InviterTiers;
        /// <summary>綁定我邀請碼的人數</summary>
        public int BindCount;
        /// <summary>其中積分達標的人數</summary>
        public int ValidCount;
        /// <summary>重複邀請達標數量獎勵</summary>
        public InviteEachReward EachReward;
        /// <summary>綁定我邀請碼的玩家（含未達積分者）</summary>
        public List<InviteeData> Invitees;
        /// <summary>分享用 URL</summary>
        public string ShareUrl;
        /// <summary>badge 用：任一綁定者階可領</summary>
        public bool HasRedeemableTier()
        {
            // Only InviterTiers is scanned. A null list or null entries count as nothing
            // redeemable, so an empty list returns false.
            if (InviterTiers == null) return false;
            for (var i = 0; i < InviterTiers.Count; i++)
                if (InviterTiers[i] != null && InviterTiers[i].State == InviteTierState.Redeemable)
                    return true;
            return false;
        }

        /// <summary>第一層綁定區塊的 welcome gift（Count==0 的被綁階）</summary>
        public InviteTier FindWelcomeGift()
        {
            // Returns the first InviteeTiers entry whose Count is 0, or null when the list is
            // missing or nothing matches; any later zero-count entries are ignored.
            if (InviteeTiers == null) return null;
            for (var i = 0; i < InviteeTiers.Count; i++)
                if (InviteeTiers[i] != null && InviteeTiers[i].Count == 0)
                    return InviteeTiers[i];
            return null;
        }

        // ---- 一次性附帶事件（非 payload 本體）----
        /// <summary>綁碼成功回應時附帶（可為 null）</summary>
        public InviteBindResult Bind;
        /// <summary>領獎成功回應時附帶</summary>
        public InviteRedeemResult Redeem;
    }

    [System.Serializable]
    public class InviteBound
    {
        public string InviterAccount;
        public string InviterName;
        public string InviterCode;
        public long BindTime;
        public int MyScore;
        public bool Valid;
        public long ValidTime;
    }

    /// <summary>
    /// HasRedeemableTier compares State with InviteTierState.Redeemable, and FindWelcomeGift treats
    /// Count 0 as the welcome-gift tier.
    /// </summary>
    [System.Serializable]
    public class InviteTier
    {
        public int Lv;
        public int Count;
        public int PrizeID;
        public int State;
    }

    /// <summary>
    /// Count fills the title template, ReceivedCount is clamped at 0 when shown, and PrizeID
    /// selects the icon through its first setting.
    /// </summary>
    [System.Serializable]
    public class InviteEachReward
    {
        public int Count;
        public int PrizeID;
        public int ReceivedCount;
    }

    [System.Serializable]
    public class InviteeData
    {
        public int PlayerID;
        public string Account;
        public string NickName;
        public int Icon;
        public int IconFrame;
        public string AvatarUrl;
        public long BindTime;
        public int Score;
        public bool Valid;
        public long ValidTime;
    }

    // 綁定成功的結果：邀請人、獎勵內容與好友互加狀態
    [System.Serializable]
    public class InviteBindResult
    {
        public string InviterName;
        /// <summary>
        /// Awards goes to InviteAwardPlayer.Play; FriendFailReason SelfFull or OtherFull adds the
        /// friend-list-full tip.
        /// </summary>
        public List<InviteAward> Awards;
        public bool FriendAdded;        // 好友互加是否實際成功
        /// <summary>已綁成功但未加成好友的原因 code；0=已加成好友或這則不是綁定結果</summary>
        public int FriendFailReason;
        public bool Valid;
    }

    /// <summary>領獎成功回應</summary>
    [System.Serializable]
    public class InviteRedeemResult
    {
        public int Lv;                  // 這次領的檔
        public List<InviteAward> Awards; // 獎勵內容
    }
}
