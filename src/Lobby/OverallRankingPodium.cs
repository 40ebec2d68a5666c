/*
 * Shows the top three ranking cards. SetData places each row in a fixed slot by its Ranking, Bind
 * fills or hides each card, and a card click opens that player's profile and requests their
 * statistics. Avatar and account icon loads are asynchronous, so each callback checks that its
 * slot still holds the same row before writing. Initialize wires the buttons and must run before
 * clicks are expected.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 排行榜前三名卡片。
    /// 卡片結構：外觀、頭像、暱稱、分數、顯示等級/積分圖示，可選 BtnTouch。
    /// </summary>
    public class OverallRankingPodium : MonoBehaviour
    {
        private const int SlotCount = 3;

        /// <summary>
        /// 前三名插槽：0＝冠軍、1＝亞軍、2＝季軍。
        /// </summary>
        public Slot[] Slots = new Slot[SlotCount];

        [Serializable]
        public class Slot
        {
            /// <summary>
            /// 單張卡片根（未上榜時整個關掉）。
            /// </summary>
            public GameObject obj_Content;
            public Image img_Icon;
            public Text txt_NickName;
            public Text txt_Score;
            public Image img_RankIcon;
            /// <summary>
            /// 卡片點擊（查看玩家），可選。
            /// </summary>
            public Button btn_Touch;
        }

        /// <summary>
        /// 帳號等級排行預設 true；角色積分排行請設 false，改用每筆資料上的 RankIcon（積分圖示表）。
        /// </summary>
        public bool UseAccountScoreIcon = true;

        /// <summary>
        /// Row currently shown in each slot, at index Ranking minus 1; read by click handlers and
        /// by async callbacks.
        /// </summary>
        private readonly OverallRankItemInfo[] _infos = new OverallRankItemInfo[SlotCount];

        public void Initialize()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                // Copied so each lambda captures its own slot index instead of the shared loop
                // variable.
                int index = i;
                Slot slot = Slots[i];
                // Missing slots, and slots without a button, get no click handler.
                if (slot?.btn_Touch == null)
                    continue;
                slot.btn_Touch.onClick.RemoveAllListeners();
                slot.btn_Touch.onClick.AddListener(() => OnClickSlot(index));
            }
        }

        /// <summary>
        /// top 須已依 Ranking 分成 1～3 名；缺人則該格隱藏。
        /// </summary>
        public void SetData(System.Collections.Generic.List<OverallRankItemInfo> top)
        {
            for (int i = 0; i < SlotCount; i++)
                _infos[i] = null;

            if (top != null)
            {
                foreach (OverallRankItemInfo item in top)
                {
                    // Rows outside 1 to 3 are ignored, and a later row with the same rank replaces
                    // an earlier one.
                    if (item == null || item.Ranking < 1 || item.Ranking > SlotCount)
                        continue;
                    _infos[item.Ranking - 1] = item;
                }
            }

            for (int i = 0; i < SlotCount; i++)
                Bind(Slots[i], _infos[i]);
        }

        private void Bind(Slot slot, OverallRankItemInfo info)
        {
            if (slot == null)
                return;

            if (slot.obj_Content != null)
                slot.obj_Content.SetActive(info != null);

            if (slot.btn_Touch != null)
                slot.btn_Touch.interactable = info != null;

            // The avatar image is hidden for empty slots; the card root and button are handled the
            // same way when assigned.
            slot.img_Icon.enabled = info != null;
            if (info == null)
                return;

            LegacyTextSingleLine.Set(slot.txt_NickName, info.NickName, 22);
            slot.txt_Score.text = OverallRankingFormat.Score(info.Score);
            OverallRankItemInfo owner = info;
            int index = info.Ranking - 1;
            ResourceService.Inst.GetAvatarSprite($"{info.Icon}", sprite =>
            {
                // A newer SetData may have replaced the row, or the component may have been
                // destroyed, before the sprite arrives; the stale result is then dropped.
                if (this == null || _infos[index] != owner)
                    return;
                slot.img_Icon.sprite = sprite;
            });

            // The icon stays hidden until one is found, so an empty path or a failed lookup leaves
            // no icon.
            slot.img_RankIcon.enabled = false;
            if (UseAccountScoreIcon)
            {
                // Account rankings derive the icon from the score through AccountUpLvTable and
                // return here, never reading RankIcon.
                string path = AccountUpLvTable.Inst.FindScoreIcon(info.Score);
                if (string.IsNullOrEmpty(path))
                    return;
                TextureCacheData.Inst.LoadData(path,
                    sprite =>
                    {
                        if (this == null || _infos[index] != owner)
                            return;
                        slot.img_RankIcon.sprite = sprite;
                        slot.img_RankIcon.enabled = sprite != null;
                    },
                    true);
                return;
            }

            if (!string.IsNullOrEmpty(info.RankIcon))
            {
                // Character rankings load the icon synchronously by the RankIcon key carried on
                // the row.
                Sprite scoreSprite = ResourceService.Inst.GetScoreIcon(info.RankIcon);
                slot.img_RankIcon.enabled = scoreSprite != null;
                if (scoreSprite != null)
                    slot.img_RankIcon.sprite = scoreSprite;
            }
        }

        private void OnClickSlot(int index)
        {
            OverallRankItemInfo info = _infos[index];
            if (info == null)
                return;
            // The account is read now, so the request uses this row even if the slot changes
            // before the profile callback runs.
            string account = info.Account;
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(account, 0, "OverallRanking");
            });
        }
    }
}
