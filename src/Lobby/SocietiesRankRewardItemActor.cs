/*
 * Displays one tier of the ranking reward list. ConfigureCell writes the tier range and award
 * text, and tints the background pale cream when the player's own rank falls in that tier.
 */
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// 經營競賽獎勵排名榜的子物件
    /// </summary>
    public class SocietiesRankRewardItemActor : MonoBehaviour, ICell
    {
        [SerializeField] private Image _imgBg;      // 列底圖（自己列淡色）
        [SerializeField] private Text _txtTier;     // 排名區間文字
        [SerializeField] private Text _txtAward;    // 獎勵文字

        private static readonly Color BgNormal = Color.white;
        private static readonly Color BgMine = new Color32(0xFF, 0xF8, 0xDD, 0xFF);     // 淡米色

        /// <summary>
        /// Left empty; the reward list's controller still calls it before each ConfigureCell, and
        /// this row has no scroll fade.
        /// </summary>
        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        /// <summary>綁定單列資料</summary>
        public void ConfigureCell(SocietiesRankRewardRow row, int cellIndex)
        {
            if (row == null) return;

            SetText(_txtTier, row.Tier);
            SetText(_txtAward, row.Award);
            if (_imgBg != null) _imgBg.color = row.IsMine ? BgMine : BgNormal;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }
    }
}
