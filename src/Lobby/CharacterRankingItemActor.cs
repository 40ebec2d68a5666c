/*
 * Shows one row of the character ranking: nickname, score, rank number, avatar and rank icon. Rows
 * are reused from a pool, so each ConfigureCell fully rebinds the row. The avatar loads
 * asynchronously and is applied only if the row still holds the same data. Rank icon sprites are
 * shared by all rows through a static cache. A click either runs an assigned override or requests
 * the player's details.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// 角色排名分頁的列表項（回收池中的一個項目）。
    /// 顯示 OverallRankItemInfo 的暱稱、積分、名次、頭像與排名圖示。
    /// </summary>
    public class CharacterRankingItemActor : MonoBehaviour, PolyAndCode.UI.ICell, IOverallRankingItem
    {
        #region 欄位宣告
        // 角色名稱
        public Text txt_NickName;

        // 角色積分
        public Text txt_Score;

        // 角色排名（數底）
        public Text txt_Ranking;

        // 圖像按鈕的觸碰範圍
        public Button btn_Touch;

        // 可外部覆寫的點擊行為（自己的列表項改為滾動到自己的排名位置）
        [NonSerialized] public Action ClickOverride;
        #endregion

        #region 欄位宣告
        // 玩家圖示
        public Image img_Icon;

        // 排名圖示（無圖示時隱藏）
        public Image img_RankIcon;
        #endregion

        // 目前綁定的資料
        private OverallRankItemInfo _info;

        // 排名圖示快取（key: RankIcon）
        private static readonly Dictionary<string, Sprite> RankIconCache = new Dictionary<string, Sprite>();

        // 表格數據
        public void Initialize(LoopScrollRect parentScrollRect)
        {
            // 由 CharacterRankingView 管理資料綁定
        }

        // 清除排名圖示快取
        public static void ClearRankIconCache()
        {
            // The cache is static, so clearing it affects every row; the next ConfigureCell loads
            // icons again.
            foreach (Sprite sprite in RankIconCache.Values)
            {
                if (sprite != null)
                {
                    UnityEngine.Object.Destroy(sprite);
                }
            }

            RankIconCache.Clear();
        }

        // 表格數據初始化
        public void ConfigureCell(OverallRankItemInfo info, int cellIndex)
        {
            _info = info;

            // Listeners are reset because pooled rows are configured many times; otherwise each
            // reuse would add another OnClick.
            btn_Touch.onClick.RemoveAllListeners();
            btn_Touch.onClick.AddListener(OnClick);

            txt_NickName.text = info.NickName;
            txt_Score.text = OverallRankingFormat.Score(info.Score);
            // A rank of 0 or below is shown as "-".
            txt_Ranking.text = info.Ranking > 0 ? info.Ranking.ToString() : "-";

            // The bound data is captured so a late avatar callback can tell whether the row was
            // destroyed or reused for another entry before the sprite arrived.
            OverallRankItemInfo owner = info;
            ResourceService.Inst.GetAvatarSprite($"{info.Icon}", (Sprite sprite) =>
            {
                if (this == null || _info != owner) return;
                img_Icon.sprite = sprite;
            });

            // 排名圖示：從資源載入並快取
            Sprite rankSprite = null;
            if (!string.IsNullOrEmpty(info.RankIcon))
            {
                // Missing or null cache entries are reloaded; failed loads are not cached, so they
                // are tried again on later binds.
                if (!RankIconCache.TryGetValue(info.RankIcon, out rankSprite) || rankSprite == null)
                {
                    rankSprite = ResourceService.Inst.GetScoreIcon(info.RankIcon);
                    if (rankSprite != null) RankIconCache[info.RankIcon] = rankSprite;
                }
            }
            // With no RankIcon key, or a failed load, the icon image is disabled rather than
            // keeping a sprite from the row's previous data.
            img_RankIcon.enabled = rankSprite != null;
            if (rankSprite != null) img_RankIcon.sprite = rankSprite;
        }

        // 點擊角色排名列表項目 → 複製玩家資料介面後向伺服器請求所選玩家詳細資料（外部覆寫則改為執行覆寫行為）
        private void OnClick()
        {
            // An assigned override replaces the detail request entirely.
            if (ClickOverride != null)
            {
                ClickOverride();
                return;
            }
            if (_info == null) return;
            // The account is copied before the asynchronous clone, so reusing the row meanwhile
            // cannot change which player is requested.
            string account = _info.Account;
            LobbyCreate.Inst.CloneUserProfile(() =>
            {
                ClientSend.Inst.ResultStatistics(account, 0, "OverallRanking");
            });
        }
    }
}
