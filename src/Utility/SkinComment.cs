/*
 * Handles the three skin server responses: a purchase result, the owned-skin list and an equip
 * result. Each is parsed from the packet's JSON with Unity's JsonUtility into a serializable info
 * class. A response counts as successful only when e is 0 and ErrString is empty, and equip also
 * needs IsOK. A successful purchase updates item and wallet state for each award and then shows a
 * get-item popup; a failed one raises a store fail event and a localized message box. The list and
 * equip handlers write to CacheData and raise lobby character events so the character views
 * reload.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Lobby;
using Utility.Localization;

namespace Utility
{
    /// <summary>
    /// 購買造型
    /// </summary>
    public class SkinBuyComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            // The JObject is turned back into JSON text so JsonUtility can fill SkinBuyInfo's
            // public fields by name; an int field missing from the packet stays 0, so a packet
            // without e takes the success path if ErrString is empty.
            var m_packet = JsonUtility.FromJson<SkinBuyInfo>(data.ToString());
            if(m_packet.e == 0 && string.IsNullOrEmpty(m_packet.ErrString))
            {
                if (m_packet.Awards != null)
                {
                    List<GetItemInfo> getItemInfoLst = new List<GetItemInfo>();
                    for (int j = 0; j < m_packet.Awards.Count; j++)
                    {
                        // Only awards that carry an order ID and are not characters go into the
                        // popup list; character awards are shown by the character screen opened
                        // further down instead.
                        if (!string.IsNullOrEmpty(m_packet.Awards[j].Args.OrderID) && m_packet.Awards[j].PrizeType != "CharacterID")
                        {
                            GetItemInfo getItemInfo = new GetItemInfo();
                            getItemInfo.PrizeID = 0;
                            getItemInfo.PrizeType = m_packet.Awards[j].PrizeType;
                            getItemInfo.TargetID = m_packet.Awards[j].TargetID;
                            getItemInfo.Amount = m_packet.Awards[j].Amount;
                            getItemInfoLst.Add(getItemInfo);
                        }

                        var prizeType = m_packet.Awards[j].PrizeType;
                        var targetID = m_packet.Awards[j].TargetID;

                        // Every award, including those left out of the popup list, is granted
                        // locally, gets its post-grant amount stored and raises its own wallet
                        // update, so three awards fire three wallet update events.
                        ItemTool.Inst.GetItem(prizeType, targetID);
                        PrizeGrantHelper.SetAfterAmount(prizeType, targetID, m_packet.Awards[j].After.AfterAmount);
                        WalletEvent.Trigger(WalletEventType.WalletUpdate);

                        // Character awards open the character screen with TargetID parsed as an
                        // integer, e.g. TargetID "12" opens character 12.
                        if (prizeType == "CharacterID")
                        {
                            UICreationService.Inst.OpenGetCharacter(int.Parse(targetID));
                        }
                    }

                    // Runs once after the loop: the skin ticket count is overwritten with the
                    // packet's Amount cut toward zero, e.g. 37.9 becomes 37.
                    ItemTool.Inst.SetItem("SkinTicket", "0", (int)System.Math.Truncate(m_packet.Amount));
                    PrizeGrantHelper.ResyncWallet();

                    // The popup event is deferred to the CloneGetItem callback; the list can be
                    // empty when every award was a character or had no order ID.
                    BaseCreate.Inst.CloneGetItem(() =>
                    {
                        ItemEvent.Trigger(ItemEventType.GetItemEvent, 0, null, getItemInfoLst, false, false, false);
                    });
                }
                else
                    Debug.LogWarning($"[SkinBuyComment] e=0 但 Awards 為 null s={m_packet.s}");

                // The finish event fires on every success, even when Awards is null, and carries
                // the raw award list rather than the filtered popup list.
                StoreEvent.Trigger(StoreType.SkinBuyFinish, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, m_packet.Awards);
            }
            else
            {
                // Raised for every failing code, before the matching message box is chosen below.
                StoreEvent.Trigger(StoreType.SkinBuyFail, null, null, null, 0, 0, 0, 0, 0, null, null, null, null, null);

                switch (m_packet.e)
                {
                    case 922:
                        ErrorMessageAsync(163).Forget();        // 點數不足或版本不符
                        break;
                    case 1003:
                        ErrorMessageAsync(164).Forget();        // 已經持有該造型
                        break;
                    default:
                        // 未處理的錯誤碼 - 記錄詳細資訊
                        Debug.LogError($"[SkinBuyComment] 未處理的錯誤碼 e={m_packet.e} ErrString={m_packet.ErrString}");

                        ErrorMessageAsync(162).Forget();        // 通用錯誤訊息
                        break;
                }
            }
        }
        
        /// <summary>
        /// Looks up the localized string whose key is the message ID written as text, e.g. 164
        /// becomes "164", and shows it in an OK box with an empty title; callers discard the task
        /// with Forget, so Process returns without waiting for the dialog.
        /// </summary>
        private async UniTaskVoid ErrorMessageAsync(int messageID = 0)
        {
            string messageStr = LocalizationMGR.Inst.GetLocalizedString(string.Format("{0}", messageID));

            await BaseServiceLocator.Inst.GetService<CanvasMessageBox>().ShowOKWindowResult("", messageStr);
        }
    }

    /// <summary>
    /// 購買造型回傳
    /// </summary>
    [System.Serializable]
    public class SkinBuyInfo
    {
        public int e;
        public string s;
        public bool IsOK;
        public List<StoreuserCheckoutAwards> Awards;
        public float Amount;
        public string ErrString = "";
    }

    /// <summary>
    /// 持有造型請求
    /// </summary>
    public class SkinListComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SkinListInfo m_packet = JsonUtility.FromJson<SkinListInfo>(data.ToString());
            if (m_packet.e == 0 && string.IsNullOrEmpty(m_packet.ErrString))
            {
                CacheData.Inst.SkinListInfo = new SkinListInfo();
                // On success the cached list is replaced by the parsed packet; on failure nothing
                // is cached and no reload event fires.
                CacheData.Inst.SkinListInfo = m_packet;

                // Each owned skin is recorded with a count of 1 under its ID; this loop does not
                // touch skins missing from the response.
                foreach (var skin in m_packet.Skins)
                    ItemTool.Inst.SetItem("SkinID", string.Format("{0}", skin.ID), 1);

                LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterSkin);
            }
        }
    }

    /// <summary>
    /// 持有造型回傳
    /// </summary>
    [System.Serializable]
    public class SkinListInfo
    {
        public int e;
        public string s;
        public List<SkinsInfo> Skins;
        public string ErrString = "";
    }

    [System.Serializable]
    public class SkinsInfo
    {
        public int ID;
    }

    /// <summary>
    /// 設定造型
    /// </summary>
    public class SkinSetComment : IPacketHandler
    {
        public void Process(JObject data)
        {
            SetSkinInfo m_packet = JsonUtility.FromJson<SetSkinInfo>(data.ToString());
            if (m_packet.e == 0 && string.IsNullOrEmpty(m_packet.ErrString) && m_packet.IsOK)
            {
                // Every cached character whose ID matches receives the new skin ID; if none
                // matches, the cache is unchanged.
                foreach (var character in CacheData.Inst.CharacterListInfo.Characters)
                {
                    if (character.CharacterID == m_packet.CharacterID)
                    {
                        character.SkinID = m_packet.SkinID;
                    }
                }
            }
            else
            {
                Debug.LogWarning($"[SkinSet] 穿戴失敗 character={m_packet.CharacterID} skin={m_packet.SkinID} e={m_packet.e} err={m_packet.ErrString}");
                // Failure shows a fade tip built from message key 14038 and the inline texts
                // passed with it.
                TipEvent.Trigger(TipEventType.Fade, FallbackText.Get("14038", "設定失敗，請稍後再試", "设定失败，请稍后再试", "Failed to update. Please try again later."));
            }

            // Both outcomes end the waiting state and ask the lobby to reload the character list
            // with the requested character and skin IDs, so the view refreshes even after a
            // failure.
            WaitingEvent.Trigger(WaitingEventType.EndWaiting, false);
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.ReloadCharacterList, 0, 0, null, null, null, null, m_packet.CharacterID, m_packet.SkinID);
        }
    }

    /// <summary>
    /// 設定造型回傳
    /// </summary>
    [System.Serializable]
    public class SetSkinInfo
    {
        public int e;
        public string s;
        public int CharacterID;
        public int SkinID;
        public bool IsOK;
        public string ErrString = "";
    }
}
