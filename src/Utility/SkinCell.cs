using Utility.Singleton;
using Utility.Localization;
using FancyScrollView;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Utility
{
    /// <summary>
    /// Scroll cell for one skin. It greys unowned icons, loads the full-body sprite asynchronously,
    /// and marks the selected cell through its background sprites.
    /// </summary>
    public class SkinCell : FancyCell<SkinItemData, Context>
    {
        /// <summary>
        /// Image color multiplies the sprite, so 140/255 (about 0.55) on each RGB channel draws
        /// unowned icons at roughly half brightness.
        /// </summary>
        readonly static Color NotOwnedTintColor = new Color(140f / 255f, 140f / 255f, 140f / 255f, 1f);

        static class AnimatorHash
        {
            public static readonly int Scroll = Animator.StringToHash("skinAnimation");
        }

        [SerializeField] private Animator _animator = null;
        [SerializeField] private Text _message = default;
        [SerializeField] private Image _image = default;
        [SerializeField] private GameObject _imageNoHaving = default;
        [SerializeField] private Button _button = default;
        [SerializeField] private Image _imgSkinSelect = default;
        [SerializeField] private Image _imgSkinIcon = default;
        [SerializeField] private List<Sprite> _spritesBG = new List<Sprite>();
        [SerializeField] private LobbySkinCell _lobbySkinCell = default;
        float _currentPosition = 0;
        private int _currentFullBodyRequestId = 0;

        public override void Initialize()
        {
            // Index is read when the click happens, so the listener stays correct after the cell
            // is recycled to another index.
            _button.onClick.AddListener(() => Context.OnCellClicked?.Invoke(Index));
        }

        public override void UpdateContent(SkinItemData itemData)
        {
            _message.text = "";
            _imageNoHaving.SetActive(false == itemData.Having);

            // skin not owned -> gray tint via Sprite Color multiply
            if (null != _imgSkinIcon)
            {
                _imgSkinIcon.color = itemData.Having ? Color.white : NotOwnedTintColor;
            }
            // Cleared so the previous skin's image isn't shown while the new sprite loads.
            _imgSkinIcon.sprite = null;
            int requestId = ++_currentFullBodyRequestId;
            Singleton.Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{itemData.SkinID}", (sprite) =>
            {
                // Guard against stale load callbacks: this FancyScrollView cell is recycled
                // across multiple skins, and the addressable load for an earlier skin may
                // return AFTER the cell has been re-bound to a newer skin. Discard any
                // response that does not correspond to the most recent UpdateContent call.
                if (requestId != _currentFullBodyRequestId)
                {
                    return;
                }
                _imgSkinIcon.sprite = sprite;
            });

            var characterItem = Singleton.Singleton<ResourceService>.Inst.GetCharacterItem(itemData.CharacterID);
            _imgSkinIcon.GetComponent<RectTransform>().localPosition = new Vector3(characterItem.AvatarCenterX, characterItem.AvatarCenterY, 0);

            var data = Singleton.Singleton<SkinTable>.Inst.FindDataByID($"{itemData.SkinID}");
            if (null != data)
            {
                _message.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{data.SKIN_LANGUAGE_ID}");
            }

            var isSelect = Context.SelectedIndex == Index;
            // _spritesBG needs at least two entries: index 1 for the selected cell, index 0
            // otherwise.
            _imgSkinSelect.sprite = isSelect ? _spritesBG[1] : _spritesBG[0];

            if (null != _lobbySkinCell)
            {
                _lobbySkinCell.Select(isSelect);
            }
        }

        // FancyCell의 위치를 갱신합니다
        public override void UpdatePosition(float position)
        {
            _currentPosition = position;

            // 애니메이션의 NormalizedTime 에 position을 할당하는 것으로
            // 애니메이션 상태를 변경합니다
            if (_animator.isActiveAndEnabled)
            {
                _animator.Play(AnimatorHash.Scroll, -1, position);
            }
            // 애니메이션 자체는 업데이트하지 않고 위에서 설정한 시간에 애니메이션을 고정시킵니다
            _animator.speed = 0;
        }

        /// <summary>
        /// Play is skipped while the animator is inactive, so the last position is reapplied when
        /// the cell is enabled again.
        /// </summary>
        void OnEnable() => UpdatePosition(_currentPosition);
    }
}
