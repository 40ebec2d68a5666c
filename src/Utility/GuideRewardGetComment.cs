/*
 * Handles the guide reward packet: parses it into GuideRewardGetInfo, converts each non-null award
 * into a GetItemInfo, and, for an s of "guide" or "ester", clones the matching guide canvas and
 * then the get-item UI before firing GetItemEvent with the items. The confirm flag is read inside
 * the clone callback, once the guide service exists. A character skill request follows for every
 * OK packet, whatever s holds.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Utility.Singleton;

namespace Utility
{
    public class GuideRewardGetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // JsonUtility fills fields by matching JSON key names; missing keys keep the class
            // defaults.
            var info = JsonUtility.FromJson<GuideRewardGetInfo>(data.ToString());
            // A failed or unparsable packet returns before any UI or skill request.
            if (info == null || !info.IsOK)
            {
                return;
            }

            var infos = new List<GetItemInfo>();
            if (info.Awards != null)
            {
                foreach (var award in info.Awards)
                {
                    if (award == null)
                    {
                        continue;
                    }

                    // PrizeID is always 0 here; only type, target and amount come from the award.
                    infos.Add(new GetItemInfo
                    {
                        PrizeID = 0,
                        PrizeType = award.PrizeType,
                        TargetID = award.TargetID,
                        Amount = award.Amount,
                    });
                }
            }

            // Written inside the clone callback, so its value is meaningful only for the event
            // fired from that callback.
            bool showConfirm = false;
            if (info.s == "guide")
            {
                BaseCreate.Inst.CloneGuide(() =>
                {
                    // 가이드 생성 직후 보상 확인 표시 여부를 가져온다
                    var guide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>();
                    showConfirm = guide != null && guide.ConsumeRewardConfirm();
                    // The get-item UI is cloned only after the guide clone completes, so the event
                    // fires after both exist.
                    BaseCreate.Inst.CloneGetItem(() =>
                    {
                        ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, infos, false, true, showConfirm);
                    });
                });
            }
            // Any other s value skips the UI entirely but still reaches the skill request below.
            if (info.s == "ester")
            {
                BaseCreate.Inst.CloneEsterGuide(() =>
                {
                    var esterGuide = MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasEsterGuide>();
                    showConfirm = esterGuide != null && esterGuide.ConsumeRewardConfirm();
                    BaseCreate.Inst.CloneGetItem(() =>
                    {
                        ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, infos, false, true, showConfirm);
                    });
                });
            }

            // Issued in this call, independently of the clone callbacks above.
            ClientSend.Inst.GetCharacterSkill(new System.Collections.Generic.List<int>() { 100001, 100002, 100003, 100004, 100007, 100009 }, "GuideReward");
        }
    }

    /// <summary>
    /// Field names must match the packet's JSON keys for JsonUtility to fill them.
    /// </summary>
    [System.Serializable]
    public class GuideRewardGetInfo
    {
        public int e = 0;
        public bool IsOK = false;
        public string ErrString = "";
        public string s = "";
        public List<GuideRewardGetAward> Awards = new List<GuideRewardGetAward>();
    }

    /// <summary>
    /// Per-award payload copied field by field into GetItemInfo.
    /// </summary>
    [System.Serializable]
    public class GuideRewardGetAward
    {
        public string PrizeType;
        public string TargetID;
        public long Amount;
    }
}
