/*
 * Handles invite notifications and discards null or error-coded payloads. It copies the bind and
 * valid counts into the cached invite info when one exists, then passes the redeemable flag to the
 * red point. Depending on the type, it refreshes the friend list or shows a fade tip and resyncs
 * reward items. Every accepted notification ends with a Notify event carrying its type.
 */
using System.Collections.Generic;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Newtonsoft.Json.Linq;

namespace Lobby
{
    // 邀請通知：新好友綁定（type=1）/ 寄情有效（type=2）
    public class InviteNotifyComment : IPacketHandler
    {
        /// <summary>
        /// Localization format key for the fade tip; the notifier's nickname fills its placeholder.
        /// </summary>
        private const string KEY_VALID_TIP = "9076";

        public void Process(JObject data)
        {
            InviteNotifyInfo info = data.ToObject<InviteNotifyInfo>();
            if (info == null || info.e != 0)
            {
                return;
            }

            // Counts are patched only when info is already cached. Without cached info, IsRedPoint
            // returns false, and a null EachReward reaches the resync.
            InviteInfo cache = CacheData.Inst.InviteInfo;
            if (cache != null)
            {
                cache.BindCount = info.BindCount;
                cache.ValidCount = info.ValidCount;
            }

            InviteRedPoint.OnNotify(info.HasRedeemable);

            if (info.Type == 1)
            {
                FriendListRefresher.Request();
            }

            if (info.Type == InviteNotifyType.ValidIncreased)
            {
                TipEvent.Trigger(TipEventType.Fade,
                    LocalizationMGR.Inst.GetLocalizedStringFormat(KEY_VALID_TIP, info.NickName));
                ResyncEachRewardItems(cache?.EachReward);
            }

            InviteEvent.Trigger(InviteEventType.Notify, "", info.Type);
        }

        /// <summary>
        /// Fetches the self prize type list for the current time and appends each type and target
        /// pair from the each-reward prize that is not already in it, then sends the list. A null
        /// reward or unknown prize still sends the fetched list. Each distinct pair's owned list is
        /// refreshed once, keyed like "SkinID|12". If any refresh reports a change, one owned skill
        /// list request follows the send.
        /// </summary>
        private static void ResyncEachRewardItems(InviteEachReward each)
        {
            List<PrizesTypeItemInput> items = PrizeTable.Inst.GetSelfPrizeTypes(SeasonTime.NowMs());
            PrizeInfo prize = each != null ? PrizeTable.Inst.FindDataByID(each.PrizeID) : null;
            var refreshedTypes = new HashSet<string>();
            var changed = false;

            if (prize?.PRIZE_SETTING != null)
            {
                for (int i = 0; i < prize.PRIZE_SETTING.Count; i++)
                {
                    PrizeSetting setting = prize.PRIZE_SETTING[i];
                    if (setting == null ||
                        string.IsNullOrEmpty(setting.PRIZE_TYPE) ||
                        string.IsNullOrEmpty(setting.TARGET_ID))
                    {
                        continue;
                    }

                    string key = setting.PRIZE_TYPE + "|" + setting.TARGET_ID;
                    if (refreshedTypes.Add(key) &&
                        PrizeGrantHelper.RefreshOwnedList(setting.PRIZE_TYPE, setting.TARGET_ID))
                    {
                        changed = true;
                    }

                    // The Exists check stops a pair from being appended twice when the prize
                    // repeats it.
                    if (!items.Exists(x => x.PrizeType == setting.PRIZE_TYPE && x.TargetID == setting.TARGET_ID))
                    {
                        items.Add(new PrizesTypeItemInput
                        {
                            PrizeType = setting.PRIZE_TYPE,
                            TargetID = setting.TARGET_ID,
                        });
                    }
                }
            }

            ClientSend.Inst.SelfPrizeType(items);
            if (changed)
            {
                PrizeGrantHelper.RequestOwnedSkillList();
            }
        }
    }
}
