/*
 * Processes the player's self-info packet. It first handles replies to special requests, keyed by
 * the s field: a failed club battle recheck reports failure, and a ClientLog reply only toggles
 * client logging. Other errors are logged and stop processing. A successful packet updates four
 * wallet items, caches the info, sets logging and notifies analytics. After that, some request
 * keys stop processing or signal their caller. The remaining packets update the season ID, and
 * only during login do they also save the account and confirm the login.
 */
using BaseService;
using Cysharp.Threading.Tasks;
using Lobby;
using Login;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class SelfInfoComment : IPacketHandler
    {
        /// <summary>
        /// These are passed as the slot (TargetID) to ItemTool.SetItem. Both GammaCoin entries
        /// share a name but use different slots, and SkinTicket reuses slot "0" under its own name.
        /// </summary>
        private const string ItemSlotGoldCoin  = "0";
        private const string ItemSlotGammaCoin = "1";
        private const string ItemSlotGammaFree = "2";
        private const string SelfInfoClientLogKey = "ClientLog";
        public void Process(JObject data)
        {
            string dataStr = data.ToString();
            SelfInfo info = JsonUtility.FromJson<SelfInfo>(dataStr);

            // Checked before the general error branch, so a failed battle recheck reports failure
            // with club ID 0 instead of being logged.
            if (info.s == "ClubBattleRecheck" && info.e != 0)
            {
                Lobby.SocietiesRoom.OnBattleRecheckDone(false, 0);
                return;
            }

            // ClientLog 專用回應：只更新啟用狀態，不落 SelfInfoData / 不更新餘額
            if (info.s == SelfInfoClientLogKey)
            {
                // An error reply is ignored and leaves the logging state as it was.
                if (info.e == 0)
                {
                    Singleton<WriteLog>.Inst.SetClientLogEnabled(info.ClientLog);
                }
                return;
            }

            // Either a nonzero e or a non-empty ErrString counts as failure; nothing is cached or
            // credited.
            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogError($"[SelfInfo] self|info error s:{info.s} e:{info.e} ErrString:{info.ErrString}");
                if (info.s == "ClubRecheck")
                {
                    SocietiesEvent.Trigger(SocietiesEventType.ClubRecheckDone);
                }
                return;
            }

            // 設定道具
            Singleton<ItemTool>.Inst.SetItem("GoldCoin", ItemSlotGoldCoin, info.GoldCoin);
            Singleton<ItemTool>.Inst.SetItem("GammaCoin", ItemSlotGammaCoin, info.GammaCoin);
            Singleton<ItemTool>.Inst.SetItem("GammaCoin", ItemSlotGammaFree, info.GammaFree);
            Singleton<ItemTool>.Inst.SetItem("SkinTicket", ItemSlotGoldCoin, info.SkinTicket);
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
            
            // Cached before the key-based returns below, so every successful packet replaces
            // SelfInfo, including QA and MainDone replies.
            Singleton<CacheData>.Inst.SelfInfo = info;

            Singleton<WriteLog>.Inst.SetClientLogEnabled(info.ClientLog);

            if (GeneralServiceLocator.Inst.TryGetService<AnalyticsService>(out AnalyticsService analytics))
            {
                analytics.OnSelfInfoReceived(info.ID);
            }

            // These keys stop after the balance and cache update, leaving the season ID and the
            // login account untouched.
            if (info.s == "QA")
            {
                return;
            }
            if (info.s == "MainDone")
            {
                return;
            }
            if (info.s == "GuideGacha")
            {
                return;
            }
            if (info.s == "StudentSkillReconnect")
            {
                 return;
            }
            if (info.s == "ClubRecheck")
            {
                 SocietiesEvent.Trigger(SocietiesEventType.ClubRecheckDone);
                 return;
            }
            if (info.s == "ClubBattleRecheck")
            {
                 Lobby.SocietiesRoom.OnBattleRecheckDone(true, info.ClubID);
                 return;
            }
            
            // The season is stored as a positive number: SeasonID -12 becomes 12, and 12 stays 12.
            if(info.SeasonID < 0)
            {
                Singleton<CacheData>.Inst.SeasonID = info.SeasonID * -1;
            }else{
                Singleton<CacheData>.Inst.SeasonID = info.SeasonID;
            }
            
            // The account steps below run only while the state is Login.
            if (Singleton<CacheData>.Inst.NowState != BaseServiceState.Login) 
                return;

            //確認新打帳號 設置帳號
            Singleton<LocalConfig>.Inst.GetData().Account = info.Account;
            // The config is saved before LoadAccount runs for this ID, so the new account name is
            // already written when the account is loaded.
            Singleton<LocalConfig>.Inst.SaveConfig();
            Singleton<LocalConfig>.Inst.LoadAccount(info.ID);
            CanvasLoginEvent.Trigger(CanvasLoginEventType.LoginPacketCheck ,LoginEventType.Agree, LoginEventType.Agree);
        }
    }

    /// <summary>
    /// JsonUtility fills these fields by name. Fields absent from a packet keep their defaults,
    /// such as "" for the initialized strings.
    /// </summary>
    [System.Serializable]
    public class SelfInfo
    {
        public int e;
        public string ErrString="";
        public string s="";
        public int ID;
        public string Account="";
        public string NickName="";
        public string AvatarUrl="";
        public int Icon;
        public int IconFrame;
        public long GoldCoin;
        public long GammaCoin;
        public long GammaFree;
        public long SkinTicket;
        public int Exp;
        public int Level;
        public long ClubID;
        public long AccountDelTimeup;
        public int RankScore;
        public string LeagueName;
        public bool FirstRecharged;
        public ChapterMain ChapterMain;
        public SystemCondition SystemCondition;
        public int SeasonID;
        public bool ClientLog;
        public int NickNameChangeCount;
        public int NickNameChangeCost;
    }

    [System.Serializable]
    public class ChapterMain
    {
        public ChapterMainInfo MaxLast;
        public ChapterMainInfo TimeLast;
    }

    [System.Serializable]
    public class ChapterMainInfo
    {
        public string ChapterMainKey;
        public int ChapterSceneID;
    }

    [System.Serializable]
    public class SystemCondition
    {
        public GroupRank GroupRank;
    }

    [System.Serializable]
    public class GroupRank
    {
        public int Characters;
        public int GameScore;
    }
}
