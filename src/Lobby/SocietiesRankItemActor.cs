/*
 * Renders one row of the competition leaderboard inside a recycling scroll list. The list calls
 * Initialize and then ConfigureCell every time a cell is reused. ConfigureCell fills the texts and
 * lays out the name. It then shows either the player's avatar or a club badge, and colours the
 * background, rank badge and rank text. If a normal background sprite is assigned, the skinned
 * path swaps sprites and medals; otherwise fixed tints are used. Because cells are reused,
 * _boundID records which player the cell currently shows, so an avatar that arrives late for an
 * earlier row is dropped.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    /// <summary>
    /// 經營型態競賽榜的列數據 子物件
    /// </summary>
    public class SocietiesRankItemActor : MonoBehaviour, ICell
    {
        [SerializeField] private Image _imgBg;           // 列底圖
        [SerializeField] private Image _imgRankBadge;    // 前三名名次徽章
        [SerializeField] private Text _txtRank;          // 名次文字
        [SerializeField] private Image _imgFlag;         // 隊徽圖
        [SerializeField] private Text _txtFlag;                // 隊徽文字
        [SerializeField] private GameObject _objFlagFrame;     // 隊徽外框
        private bool _flagBound;                               // 隊徽子件是否已綁定元件（只做一次）
        private long _boundID;                                 // 當下綁定的玩家ID
        [SerializeField] private Text _txtName;          // 名稱
        [SerializeField] private Text _txtSubInfo;       // 副資訊（等級）
        [SerializeField] private Text _txtScore;         // 成績
        [SerializeField] private Sprite _bgNormal;       // 底圖 一般/自己
        [SerializeField] private Sprite _bgMine;
        [SerializeField] private Sprite[] _medals;       // 實際徽章圖（依前三名名次）
        private readonly SocietiesFlagImage _flag = new SocietiesFlagImage();   // 隊徽顯示元件
        private bool _scrollFadeApplied;                 // 捲動淡出是否已套用
        private float _nameY;                            // 名稱無副標時置中用的基準座標
        private bool _nameYCached;
        public const int NameMinFontSize = 22;            // 名稱字最小字級
        private static readonly Color RankTextSkin           // 名次文字顏色（排位)（皮膚模式）
            = new Color32(0x52, 0x7F, 0x8E, 0xFF);
        private static readonly Color BgNormal = Color.white;
        private static readonly Color BgMine = new Color32(0xFF, 0xF8, 0xDD, 0xFF);          // 自己的列（淡米色）
        /// <summary>
        /// Indexed by Rank - 1 and read only when the rank is 1 to 3.
        /// </summary>
        private static readonly Color[] TopBadgeColors =
        {
            new Color32(0xFF, 0xD4, 0x00, 0xFF),   // 1 金
            new Color32(0xC8, 0xCC, 0xD6, 0xFF),   // 2 銀
            new Color32(0xE0, 0x97, 0x5A, 0xFF),   // 3 銅
        };

        private static readonly Color BadgeNormal = new Color32(0xD6, 0x1F, 0x28, 0xFF);     // 4 名起平常紅徽章
        private static readonly Color RankTextTop = new Color32(0x12, 0x12, 0x12, 0xFF);     // 前三名名次文字黑
        private static readonly Color RankTextNormal = Color.white;      // 平常白

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            // Initialize runs on every reuse, so the ApplyTo result is stored to attach the fade
            // only once per cell; a false result lets a later call try again.
            if (_scrollFadeApplied || parentScrollRect == null) return;
            _scrollFadeApplied = ScrollFadeController.ApplyTo(parentScrollRect.viewport, this);
        }

        public void ConfigureCell(SocietiesRankRow row, int cellIndex)
        {
            // A null row leaves the cell showing whatever it showed before.
            if (row == null) return;

            SetText(_txtRank, row.Rank.ToString());
            Utility.LegacyTextSingleLine.Set(_txtName, row.Name, NameMinFontSize);
            SetText(_txtSubInfo, row.Sub);
            SetText(_txtScore, row.Value);
            // An empty sub line centres the name and hides the sub text.
            LayoutName(string.IsNullOrEmpty(row.Sub));

            if (!_flagBound)
            {
                _flag.Bind(_imgFlag, _txtFlag);
                _flagBound = true;
            }
            // 本人列有隊徽外框；玩家圖另外覆蓋成自身圖像
            if (_objFlagFrame != null)
                _objFlagFrame.SetActive(row.IsPlayer);
            if (row.IsPlayer)
            {
                // A local copy is captured so the closure compares against this call's ID. For
                // example, a cell configured for player 7 and reused for player 9 before the
                // sprite arrives sees 9 != 7 and drops the old sprite.
                long boundID = row.ID;
                _boundID = boundID;
                SocietiesRankAvatar.Apply(_flag, _imgFlag, row.Icon, () => _boundID == boundID);
            }
            else
            {
                _boundID = long.MinValue;   // 重置 防快速捲動仍綁到玩家
                _flag.Apply(SocietiesFlagDefine.IndexOf(row.BadgeID));
            }

            bool top = row.HasTopBadge;
            // 有底圖就用底圖受皮膚影響反之走舊著色
            if (_bgNormal != null)
            {
                ApplySkin(row, top);
                return;
            }
            if (_imgBg != null) _imgBg.color = row.IsMine ? BgMine : BgNormal;
            if (_imgRankBadge != null)
                _imgRankBadge.color = top ? TopBadgeColors[row.Rank - 1] : BadgeNormal;
            if (_txtRank != null)
                _txtRank.color = top ? RankTextTop : RankTextNormal;
        }

        /// <summary>有底圖時套皮膚 底圖換前三名金銀銅徽章改色 名次改色</summary>
        private void ApplySkin(SocietiesRankRow row, bool top)
        {
            if (_imgBg != null) _imgBg.sprite = row.IsMine && _bgMine != null ? _bgMine : _bgNormal;

            // A medal is used only when the rank fits the array. With three medals, rank 2 shows
            // _medals[1]. A rank past the array length, or any rank from 4, hides the badge and
            // shows the number instead.
            bool useMedal = top && _medals != null && row.Rank >= 1 && row.Rank <= _medals.Length;
            if (_imgRankBadge != null)
            {
                _imgRankBadge.enabled = useMedal;
                if (useMedal) _imgRankBadge.sprite = _medals[row.Rank - 1];
            }
            if (_txtRank != null)
            {
                _txtRank.enabled = !useMedal;                 // 贏成徽章取代數字
                // The skin colour is applied whatever the rank, since top ranks hide the text
                // anyway.
                _txtRank.color = RankTextSkin;   // 4名起 深青灰
            }
        }

        /// <summary>無副標題時視窗內置中有則原位不動</summary>
        private void LayoutName(bool noSub)
        {
            if (_txtName == null) return;
            var rt = _txtName.rectTransform;
            // The first y seen is cached as the position used when a sub line is present; later
            // calls switch between 0 and that value.
            if (!_nameYCached) { _nameY = rt.anchoredPosition.y; _nameYCached = true; }
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, noSub ? 0 : _nameY);
            if (_txtSubInfo != null) _txtSubInfo.gameObject.SetActive(!noSub);
        }

        /// <summary>
        /// Null targets are skipped, so prefabs may leave any text slot unassigned.
        /// </summary>
        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }
    }
}
