/*
 * Displays one review row in a recycled scroll list. It shows the title, score and description
 * text, fills the bar to the row's Rate, and picks card, icon and bar sprites by the cell's
 * position. Each sprite array comes from the Inspector and is indexed by cellIndex, clamped at
 * both ends. A list longer than an array therefore repeats that array's last sprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    public class SocietiesReviewItemActor : MonoBehaviour, PolyAndCode.UI.ICell
    {
        [SerializeField] private Text _txtTitle = null;
        [SerializeField] private Text _txtScore = null;
        [SerializeField] private Image _imgBarValue = null;
        [SerializeField] private Text _txtDesc = null;
        [SerializeField] private Image _imgCard = null;
        [SerializeField] private Image _imgIcon = null;

        // 依 cellIndex 套用的卡片 / 圖示 / 進度條 sprite（Inspector 指派）。
        [SerializeField] private Sprite[] _cardSprites = null;
        [SerializeField] private Sprite[] _iconSprites = null;
        [SerializeField] private Sprite[] _barSprites = null;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
        }

        public void ConfigureCell(SocietiesReviewRow row, int cellIndex)
        {
            // A null row leaves the previous content on screen.
            if (row == null) return;
            SetText(_txtTitle, row.TitleText);
            SetText(_txtScore, row.ScoreText);
            SetText(_txtDesc, row.Desc);
            // Rate is already clamped to 0..1, so it maps directly to fillAmount.
            if (_imgBarValue != null) _imgBarValue.fillAmount = row.Rate;
            ApplySkin(_imgCard, _cardSprites, cellIndex);
            ApplySkin(_imgIcon, _iconSprites, cellIndex);
            ApplySkin(_imgBarValue, _barSprites, cellIndex);
        }

        /// <summary>依索引套用 sprite（超出範圍取最後一張）。target 為 null 或 sprites 為空則不改圖</summary>
        private static void ApplySkin(Image target, Sprite[] sprites, int index)
        {
            if (target == null || sprites == null || sprites.Length == 0) return;
            // Out-of-range indices clamp: with 3 sprites, index 5 uses the third and a negative
            // index uses the first. A null entry keeps the current sprite.
            Sprite spr = sprites[Mathf.Clamp(index, 0, sprites.Length - 1)];
            if (spr != null) target.sprite = spr;
        }

        private static void SetText(Text target, string value)
        {
            if (target != null) target.text = value;
        }
    }
}
