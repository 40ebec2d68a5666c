/*
 * Turns pass ticket info replies into battle pass screen data and red point state. Process routes
 * by the s field. ThemeSeasonPass replies go to ThemeSeasonNet, errors either clear the red point
 * or show a message, and good replies go to SetData. SetData picks the ticket to show (the one in
 * ViewPassTicketID, or else the normal pass) and looks up its PassTicketConf. It then builds title
 * data plus one item entry per display level, each with free and paid award entries, and fires a
 * BattlePassEvent; for the normal pass it also updates the red point. ViewPassTicketID is static
 * state shared with IsPassItem and reset when an open fails.
 */
using Cysharp.Threading.Tasks;
using Utility;
using Utility.Singleton;
using System;
using System.Collections.Generic;
using System.Linq;
using Utility.Localization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Lobby
{
    public class PassTicketInfoListComment : IPacketHandler
    {
        private const string LocalizationKeyDay = "118";
        private const string LocalizationKeyHour = "119";
        private const string LangNotFound = "641";
        /// <summary>
        /// Index in a level's BUY list that the PassTicketRankBuy rank unlocks;
        /// PassTicketRankBuyHigh unlocks every index.
        /// </summary>
        private const int BuyIndexBasic = 0;

        /// <summary>
        /// Static and shared by every instance: read by IsPassItem and SetData, and put back to 0
        /// by ResetViewIfOpenFailed.
        /// </summary>
        public static int ViewPassTicketID; // 0 = 不指定，用一般通行證

        public static bool IsPassItem(string itemName, string normalItemName)
        {
            // With no specific pass chosen, only an exact name match counts.
            if (ViewPassTicketID <= 0) return itemName == normalItemName;

            if (string.IsNullOrEmpty(itemName) || string.IsNullOrEmpty(normalItemName)) return false;

            // With a specific pass chosen, an item matches when it is a SeasonPassTicket prize
            // whose TARGET_ID equals the normal item's; an equal name alone is not enough, and a
            // name missing from ItemTable gives false.
            var normalItemClass = Singleton<ItemTable>.Inst.FindDataByName(normalItemName);
            var itemClass = Singleton<ItemTable>.Inst.FindDataByName(itemName);
            return normalItemClass != null && itemClass != null &&
                   itemClass.PRIZE_TYPE == "SeasonPassTicket" &&
                   itemClass.TARGET_ID == normalItemClass.TARGET_ID;
        }

        public void Process(JObject data)
        {
            var info = JsonUtility.FromJson<PassTicketInfo>(data.ToString());

            // ThemeSeasonPass replies are handed off before the error check and without ending the
            // waiting state, so their error fields are not checked here.
            if (info.s == "ThemeSeasonPass")
            {
                ThemeSeasonNet.PlatformService.OnPassInfo(info);
                return;
            }

            if (info.e != 0 || !string.IsNullOrEmpty(info.ErrString))
            {
                Debug.LogWarning($"[PassTicketInfoListComment] e:{info.e} ErrString:{info.ErrString}");

                // A failed RedPoint refresh only clears the red point and returns without ending
                // the waiting state.
                if (info.s == "RedPoint")
                {
                    Singleton<CacheData>.Inst.BattlePassRedPoint = false;
                    RedPointEvent.Trigger(RedPointEventType.BattlePass_RedPoint, false);
                    return;
                }
                else
                {
                    // For other failures the view selection is reset (only when s is empty), and
                    // the error code is shown as a localized string keyed by the code number
                    // itself.
                    ResetViewIfOpenFailed(info);

                    var msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{info.e}");
                    Unaware(msg).Forget();
                }
            }
            else
            {
                SetData(info);

                // RedPoint replies return before EndWaiting; every other error or success path
                // reaches it.
                if (info.s == "RedPoint")
                {
                    return;
                }
            }
            WaitingEvent.Trigger(WaitingEventType.EndWaiting);
        }

        private async UniTaskVoid Unaware(string msg)
        {
            await MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", msg);
        }

        private void SetData(PassTicketInfo info)
        {
            // The normal pass is the first ticket whose type is empty or NormalPassTicket; a null
            // PassTickets list leaves both lookups null.
            var normalPass = info.PassTickets?.Find(ticket =>
                string.IsNullOrEmpty(ticket.PassTicketType) || ticket.PassTicketType == "NormalPassTicket");
            // RedPoint replies always use the normal pass even while a specific pass is viewed, so
            // red point state reflects only the normal pass.
            var passTicket = ViewPassTicketID > 0 && info.s != "RedPoint"
                ? info.PassTickets?.Find(ticket => ticket.PassTicketID == ViewPassTicketID)
                : normalPass;
            if (passTicket == null)
            {
                ResetViewIfOpenFailed(info);
                // The red point is cleared only when no normal pass exists at all; a missing
                // viewed pass alone leaves it as it is.
                if (normalPass == null)
                {
                    Singleton<CacheData>.Inst.BattlePassRedPoint = false;
                    RedPointEvent.Trigger(RedPointEventType.BattlePass_RedPoint, false);
                }
                return;
            }
            var passTicketId = passTicket.PassTicketID;
            var passTicketConf = Singleton<PassTicketsTable>.Inst.FindDataByID(passTicketId);
            if (passTicketConf != null)
            {
                var maxLevel = passTicketConf.MaxValidLevel;
                var displayLevels = passTicketConf.GetDisplayLevels();
                var titleData = CreateTitleData(passTicket, passTicketConf.END_TIME, displayLevels, maxLevel);
                var itemInfos = CreateItemInfos(passTicket, passTicketConf, displayLevels, maxLevel);
                var battlePassInfo = new BattlePassInfo()
                {
                    Type = info.s,
                    Rank = passTicket.Rank,
                    PassTicketConf = passTicketConf,
                    BattlePassTitleData = titleData,
                    BattlePassItemInfos = itemInfos
                };

                // Reference comparison: the red point follows only the normal pass, so showing
                // another pass does not change it.
                if (passTicket == normalPass)
                {
                    RedPoint(battlePassInfo);
                }

                // StopRefresh makes the open screen reload, other non-RedPoint types set the info
                // fresh, and RedPoint fires no battle pass event.
                if (info.s == "StopRefresh")
                {
                    BattlePassEvent.Trigger(BattlePassType.Reload, battlePassInfo);
                }
                else if (info.s != "RedPoint")
                {
                    BattlePassEvent.Trigger(BattlePassType.SetBattlePassInfo, battlePassInfo);
                }
            }
            else
            {
                // No config for the ticket ID: a RedPoint refresh just clears the red point;
                // otherwise the view is reset and a fade tip with the not-found string is shown.
                if (info.s == "RedPoint")
                {
                    Singleton<CacheData>.Inst.BattlePassRedPoint = false;
                    RedPointEvent.Trigger(RedPointEventType.BattlePass_RedPoint, false);
                    return;
                }

                ResetViewIfOpenFailed(info);

                var msg = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LangNotFound);
                TipEvent.Trigger(TipEventType.Fade, msg);
            }
        }

        private static void ResetViewIfOpenFailed(PassTicketInfo info)
        {
            // Only acts when s is null or empty, so typed replies such as RedPoint or StopRefresh
            // keep ViewPassTicketID and the pending skin-acquire return.
            if (!string.IsNullOrEmpty(info.s)) return;
            ViewPassTicketID = 0;
            Singleton<CacheData>.Inst.AbandonSkinAcquireReturn(LobbyTarget.BattlePass);
        }

        private void RedPoint(BattlePassInfo info)
        {
            bool hasClaimable = HasAnyClaimable(info);
            Singleton<CacheData>.Inst.BattlePassRedPoint = hasClaimable;
            RedPointEvent.Trigger(RedPointEventType.BattlePass_RedPoint, hasClaimable);
        }

        private bool HasAnyClaimable(BattlePassInfo info)
        {
            // A level is claimable when its free award is reached and not received, or a paid
            // award is reached, not received and unlocked by rank (IsLicense); unlicensed paid
            // awards never light the red point.
            if (info?.BattlePassItemInfos == null) return false;
            foreach (var itemInfo in info.BattlePassItemInfos)
            {
                if (itemInfo == null) continue;
                if (IsClaimable(itemInfo.FreeGitItemInfo)) return true;
                if (itemInfo.BuyGitItemInfos == null) continue;
                foreach (var buyItem in itemInfo.BuyGitItemInfos)
                {
                    if (buyItem != null && buyItem.IsLicense && IsClaimable(buyItem)) return true;
                }
            }
            return false;
        }

        private bool IsClaimable(BattlePassAwardItemInfo award)
        {
            return award != null && award.IsAtOrBelowCurrentLevel && !award.IsReceived;
        }

        private BattlePassTitleData CreateTitleData(PassTicket passTicket, long endTime, List<PassTicketConfLevel> displayLevels, int maxLevel)
        {
            var titleData = new BattlePassTitleData
            {
                Level = $"{Mathf.Min(passTicket.CurrentLevel, maxLevel)}",
                OriginalLevel = passTicket.CurrentLevel,
                MaxLevel = maxLevel,
                CurrentExperience = passTicket.CurrentExp,
                Time = GetRemainingTime(endTime,
                    passTicket.PassTicketType == "SeasonPassTicket" ? SeasonTime.NowMs() : Singleton<ServerSchedule>.Inst.ServerNow)
            };

            // TotalExperience comes from the display entry for the current level, then the
            // maxLevel entry, then 0; requiring a positive LEVEL keeps a negative entry from ever
            // being taken as the current level.
            var currentLevel = displayLevels.FirstOrDefault(x => x.LEVEL > 0 && x.LEVEL == passTicket.CurrentLevel);
            var maxLevelConf = displayLevels.FirstOrDefault(x => x.LEVEL == maxLevel);
            titleData.TotalExperience = currentLevel != null ? currentLevel.NEXT_LV_EXP : (maxLevelConf != null ? maxLevelConf.NEXT_LV_EXP : 0);

            // Past the cap the bar shows full, because current experience is set equal to the
            // total.
            if (passTicket.CurrentLevel > maxLevel)
            {
                titleData.CurrentExperience = titleData.TotalExperience;
            }

            return titleData;
        }

        private List<BattlePassItemInfo> CreateItemInfos(PassTicket passTicket, PassTicketConf conf, List<PassTicketConfLevel> displayLevels, int maxLevel)
        {
            var itemInfos = new List<BattlePassItemInfo>();
            // Same current-level lookup as CreateTitleData, but falling back to 0 rather than to
            // the maxLevel entry.
            var currentLevel = displayLevels.FirstOrDefault(x => x.LEVEL > 0 && x.LEVEL == passTicket.CurrentLevel);
            var currentLevelNeedExp = currentLevel?.NEXT_LV_EXP ?? 0;

            // One BattlePassItemInfo per display level in GetDisplayLevels order; TotalLevel is
            // counted from this list, not taken from maxLevel.
            foreach (var level in displayLevels)
            {
                var itemInfo = new BattlePassItemInfo()
                {
                    SelfLevel = level.LEVEL,
                    PassTicketID = passTicket.PassTicketID,
                    CurrentLevel = passTicket.CurrentLevel,
                    TotalLevel = displayLevels.Count,
                    MaxLevel = maxLevel,
                    CurrentExp = passTicket.CurrentExp,
                    TotalExp = level.NEXT_LV_EXP,
                    CurrentLevelNeedExp = currentLevelNeedExp,
                    BuyPassExp = conf.BUY_PASS_EXP,
                    BuyPassLv = conf.BUY_PASS_LV,
                    BuyGitItemInfos = new List<BattlePassAwardItemInfo>(),
                    IsLicense = passTicket.Rank == "PassTicketRankBuy" || passTicket.Rank == "PassTicketRankBuyHigh"
                };

                // A negative LEVEL marks the entry that stands for levels past maxLevel; it
                // carries every redeem record above maxLevel.
                if (level.LEVEL < 0)
                {
                    itemInfo.LoopLevelsRedeem =
                        passTicket.LevelsRedeem.Where(x => x.Level > maxLevel).ToList();
                }

                // A level with no FREE rewards leaves FreeGitItemInfo null, as does a reward whose
                // table lookup fails.
                if (level.FREE.Count > 0)
                {
                    itemInfo.FreeGitItemInfo = CreateFreeAwardItem(level, passTicket, maxLevel, itemInfo);
                }

                for (int i = 0; i < level.BUY.Count; i++)
                {
                    // i is the position in level.BUY and is passed on for the license check; null
                    // results are dropped, so positions in BuyGitItemInfos can differ from i.
                    var buyItem = CreateBuyAwardItem(level.BUY[i], i, itemInfo, passTicket, maxLevel);
                    if (buyItem != null)
                    {
                        itemInfo.BuyGitItemInfos.Add(buyItem);
                    }
                }

                itemInfos.Add(itemInfo);
            }
            return itemInfos;
        }

        private BattlePassAwardItemInfo CreateFreeAwardItem(PassTicketConfLevel level, PassTicket passTicket, int maxLevel, BattlePassItemInfo parent)
        {
            // Only the first FREE reward is used. ITEM takes priority over PRIZE_ID; an empty ITEM
            // with PRIZE_ID 0, or a failed lookup, returns null.
            var passTicketReward = level.FREE[0];
            var giftItemInfo = new BattlePassAwardItemInfo();

            if (passTicketReward.ITEM != "")
            {
                var itemClass = Singleton<ItemTable>.Inst.FindDataByName(passTicketReward.ITEM);
                if (itemClass == null) return null;

                giftItemInfo.PassTicketID = passTicket.PassTicketID;
                giftItemInfo.Level = parent.SelfLevel;
                giftItemInfo.ItemClass = itemClass;
                giftItemInfo.SpriteLevelIcon = GetItemSprite(itemClass);
                giftItemInfo.LevelAmonut = $"{passTicketReward.COUNT}";
                giftItemInfo.IsReceived = passTicket.LevelsRedeem.Any(x => x.Level == parent.SelfLevel && x.Free);
                // A normal level is reached when SelfLevel <= CurrentLevel (level 10 with
                // CurrentLevel 12 is reached); the negative past-max entry is reached once
                // CurrentLevel exceeds maxLevel.
                giftItemInfo.IsAtOrBelowCurrentLevel = parent.SelfLevel > 0 ? parent.SelfLevel <= parent.CurrentLevel : parent.CurrentLevel > maxLevel;
            }
            else if (passTicketReward.PRIZE_ID != 0)
            {
                var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(passTicketReward.PRIZE_ID);
                if (prizeInfo == null) return null;

                giftItemInfo.PassTicketID = passTicket.PassTicketID;
                giftItemInfo.Level = parent.SelfLevel;
                giftItemInfo.PrizeInfo = prizeInfo;
                giftItemInfo.SpriteLevelIcon = GetPrizeSprite(prizeInfo);
                giftItemInfo.LevelAmonut = $"{passTicketReward.COUNT}";
                giftItemInfo.IsReceived = passTicket.LevelsRedeem.Any(x => x.Level == parent.SelfLevel && x.Free);
                giftItemInfo.IsAtOrBelowCurrentLevel = parent.SelfLevel > 0 ? parent.SelfLevel <= parent.CurrentLevel : parent.CurrentLevel > maxLevel;
            }
            else
            {
                return null;
            }

            // For the past-max entry, LevelsRedeem lists records above maxLevel whose free reward
            // is unclaimed, and MaxAwardCount is their count. IsReceived becomes true only if some
            // record lies above maxLevel and all such records have Free set. E.g. records 51
            // (Free) and 52 (not Free) give a count of 1 and keep IsReceived.
            if (level.LEVEL < 0)
            {
                giftItemInfo.LevelsRedeem = passTicket.LevelsRedeem.Where(x => x.Level > maxLevel && !x.Free).ToList();
                var redeemed = passTicket.LevelsRedeem.Where(x => x.Level > maxLevel).ToList();
                if (redeemed.Count > 0)
                {
                    if (redeemed.All(x => x.Free))
                    {
                        giftItemInfo.IsReceived = true;
                    }
                }
                giftItemInfo.MaxAwardCount = $"{giftItemInfo.LevelsRedeem.Count}";
            }
            return giftItemInfo;
        }

        private BattlePassAwardItemInfo CreateBuyAwardItem(PassTicketConfReward buy, int buyIndex, BattlePassItemInfo parent, PassTicket passTicket, int maxLevel)
        {
            // Mirrors CreateFreeAwardItem but reads the Buy flag of redeem records, checks the
            // negative level on parent.SelfLevel, and also sets IsLicense.
            var buyItemInfo = new BattlePassAwardItemInfo();

            if (buy.ITEM != "")
            {
                var itemClass = Singleton<ItemTable>.Inst.FindDataByName(buy.ITEM);
                if (itemClass == null) return null;

                buyItemInfo.PassTicketID = passTicket.PassTicketID;
                buyItemInfo.Level = parent.SelfLevel;
                buyItemInfo.ItemClass = itemClass;
                buyItemInfo.SpriteLevelIcon = GetItemSprite(itemClass);
                buyItemInfo.LevelAmonut = $"{buy.COUNT}";
                buyItemInfo.IsReceived = passTicket.LevelsRedeem.Any(x => x.Level == parent.SelfLevel && x.Buy);
                buyItemInfo.IsAtOrBelowCurrentLevel = parent.SelfLevel > 0 ? parent.SelfLevel <= parent.CurrentLevel : parent.CurrentLevel > maxLevel;
            }
            else if (buy.PRIZE_ID != 0)
            {
                var prizeInfo = Singleton<PrizeTable>.Inst.FindDataByID(buy.PRIZE_ID);
                if (prizeInfo == null) return null;

                buyItemInfo.PassTicketID = passTicket.PassTicketID;
                buyItemInfo.Level = parent.SelfLevel;
                buyItemInfo.PrizeInfo = prizeInfo;
                buyItemInfo.SpriteLevelIcon = GetPrizeSprite(prizeInfo);
                buyItemInfo.LevelAmonut = $"{buy.COUNT}";
                buyItemInfo.IsReceived = passTicket.LevelsRedeem.Any(x => x.Level == parent.SelfLevel && x.Buy);
                buyItemInfo.IsAtOrBelowCurrentLevel = parent.SelfLevel > 0 ? parent.SelfLevel <= parent.CurrentLevel : parent.CurrentLevel > maxLevel;
            }
            else
            {
                return null;
            }
            if (parent.SelfLevel < 0)
            {
                buyItemInfo.LevelsRedeem = passTicket.LevelsRedeem.Where(x => x.Level > maxLevel && !x.Buy).ToList();
                var redeemed = passTicket.LevelsRedeem.Where(x => x.Level > maxLevel).ToList();
                if (redeemed.Count > 0)
                {
                    if (redeemed.All(x => x.Buy))
                    {
                        buyItemInfo.IsReceived = true;
                    }
                }
                buyItemInfo.MaxAwardCount = $"{buyItemInfo.LevelsRedeem.Count}";
            }

            // With two BUY rewards and rank PassTicketRankBuy, slot 0 is licensed and slot 1 is
            // not; PassTicketRankBuyHigh licenses both.
            buyItemInfo.IsLicense = passTicket.Rank == "PassTicketRankBuyHigh" || (passTicket.Rank == "PassTicketRankBuy" && buyIndex == BuyIndexBasic);
            return buyItemInfo;
        }

        private Sprite GetItemSprite(ItemClass itemClass)
        {
            var icon = BattlePassItem.GetPassItemIcon(itemClass.PRIZE_TYPE, itemClass.TARGET_ID);
            // Items whose PRIZE_TYPE matches the paid diamond prize type get the icon for the paid
            // diamond TargetID instead, whatever their own TARGET_ID.
            if (itemClass.PRIZE_TYPE == Singleton<ItemTable>.Inst.DiamondPaid.PrizeType)
            {
                icon = Singleton<ResourceService>.Inst.GetItem(itemClass.PRIZE_TYPE, Singleton<ItemTable>.Inst.DiamondPaid.TargetID);
            }
            return icon;
        }

        private Sprite GetPrizeSprite(PrizeInfo prizeInfo)
        {
            return BattlePassItem.GetPassPrizeIcon(prizeInfo.PRIZE_ID);
        }

        private string GetRemainingTime(long timeup, long nowMs)
        {
            // Once the end time has passed, a fixed localized string replaces the countdown.
            var diff = timeup - nowMs;
            if (diff < 0)
            {
                return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("7208");
            }

            var ts = TimeSpan.FromMilliseconds(diff);
            // A day or more shows whole days rounded down: 2 days 23 hours shows 2 days.
            if (ts.Days >= 1)
            {
                var unit = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyDay);
                return $"{ts.Days}{unit}";
            }

            // Under a day, hours round up and never go below 1: 90 minutes shows 2 hours, and a
            // difference of exactly 0 shows 1 hour.
            var hours = (int)Math.Ceiling(ts.TotalHours);
            var hUnit = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(LocalizationKeyHour);
            return $"{Math.Max(1, hours)}{hUnit}";
        }
    }
}
