/*
 * Turns a guide gacha spin reply into client state and events. A failed reply, where IsOK is
 * missing or false, is logged and its error code is passed to CanvasGuide. A successful reply
 * walks the nested SpinAwards arrays and, for each award, updates a local item count or requests
 * the character and icon lists. It then requests self info and raises wallet, prize and
 * spin-result events in that order. Every follow-up request carries SelfInfoRefreshKey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Newtonsoft.Json.Linq;

namespace Utility
{
    /// <summary>
    /// Handles guide-gacha spin results (guide_gachaspin) and feeds them into the
    /// shared gacha spin result flow.
    /// </summary>
    public class GuideGachaspinComment : IPacketHandler
    {
        /// <summary>
        /// Refresh key passed with the requests issued after a guide spin.
        /// </summary>
        public const string SelfInfoRefreshKey = "GuideGacha";

        public void Process(JObject data)
        {
            if (data["IsOK"] == null || !(bool)data["IsOK"])
            {
                // The code is used only when e is an integer token; otherwise 0 is reported.
                var errCode = data["e"] != null && data["e"].Type == JTokenType.Integer ? (int)data["e"] : 0;
                Debug.LogWarning(string.Format("[GuideGachaspinComment] e:{0} ErrString:{1}", errCode, data["ErrString"]));
                var canvas = Utility.Singleton.MonoSingleton<BaseServiceLocator>.Inst.GetService<CanvasGuide>();
                if (canvas != null)
                {
                    canvas.OnGachaspinFailed(errCode);
                }
                return;
            }

            var info = new GachaUserSpinInfo();

            // SpinAwards is an array of arrays: each outer entry becomes one list in
            // info.SpinAwards, keeping the server's grouping, and a missing array yields an info
            // with no groups.
            var arraySpin = data["SpinAwards"];
            if (arraySpin != null)
            {
                foreach (JToken server in arraySpin)
                {
                    List<GachaUserSpinAwardsSkillInfo> list = new List<GachaUserSpinAwardsSkillInfo>();
                    foreach (JToken child in server)
                    {
                        string type = (string)child["PrizeType"];
                        string totalID = (string)child["TargetID"];
                        // A missing Count, After or IsNew defaults to 0, 0 and false.
                        GachaUserSpinAwardsSkillInfo gachaUserSpin = new GachaUserSpinAwardsSkillInfo()
                        {
                            PrizeType = type,
                            TargetID = ParseLeadingInt(totalID),
                            Count = child["Count"] != null ? (int)child["Count"] : 0,
                            After = child["After"] != null ? (int)child["After"] : 0,
                            IsNew = child["IsNew"] != null && (bool)child["IsNew"]
                        };
                        // CharacterID awards request the updated character and icon lists,
                        // SkillEther sets the single SkillEther item to its After total, and any
                        // other type is stored as a skill currency keyed "TargetID-skillIndex".
                        if (type == "CharacterID")
                        {
                            Utility.Singleton.Singleton<ClientSend>.Inst.GetCharacterList(string.Format("{0}", gachaUserSpin.TargetID), SelfInfoRefreshKey);
                            Utility.Singleton.Singleton<ClientSend>.Inst.IconList(string.Format("{0}", gachaUserSpin.TargetID), SelfInfoRefreshKey);
                        }
                        else if (type == "SkillEther")
                        {
                            Utility.Singleton.Singleton<ItemTool>.Inst.SetItem("SkillEther", "0", gachaUserSpin.After);
                        }
                        else
                        {
                            var skillIndex = Utility.Singleton.Singleton<CharacterTable>.Inst.FindSkillByID(gachaUserSpin.TargetID);
                            Utility.Singleton.Singleton<ItemTool>.Inst.SetItem("SkillCurrency", string.Format("{0}-{1}", gachaUserSpin.TargetID, skillIndex), gachaUserSpin.After);
                        }
                        list.Add(gachaUserSpin);
                    }
                    info.SpinAwards.Add(list);
                }
            }
            // These calls run only after every award has been applied, so each event fires once
            // for the whole spin.
            Utility.Singleton.Singleton<ClientSend>.Inst.SelfInfo(SelfInfoRefreshKey);
            WalletEvent.Trigger(WalletEventType.WalletUpdate);
            // OnPrizeUpdate carries no payload here; the spin result is raised last, with the
            // built info.
            GachaEvent.Trigger(GachaEventType.OnPrizeUpdate, null, null, null, 0, null, null, null, null, 0, 0, null, 0);
            GachaEvent.Trigger(GachaEventType.SpinResult, info);
        }

        /// <summary>
        /// Returns the integer before the first '-', or 0 for null, empty or unparsable input:
        /// "1203-2" and "1203" give 1203, while "-5" gives 0 because the prefix before the dash is
        /// empty.
        /// </summary>
        private static int ParseLeadingInt(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            int dash = value.IndexOf('-');
            int parsed;
            return int.TryParse(dash >= 0 ? value.Substring(0, dash) : value, out parsed) ? parsed : 0;
        }
    }
}
