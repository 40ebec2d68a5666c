/*
 * Handles one character entry in the target strip. Setup resets the icon, asks ResourceService for
 * the avatar of the character's first skin, and binds the button. SetSelected swaps the disc
 * sprite, scales the disc and toggles both selection objects. Items are reused by a pool, so Setup
 * can run many times on one object while earlier icon loads are still pending.
 */
using DG.Tweening;
using UnityEngine;
using Utility;
using Utility.Singleton;
using UnityEngine.UI;
using System;

namespace Lobby
{
    public class CharacterTargetItem : MonoBehaviour
    {
        public Image img_Icon;
        public GameObject obj_select;
        public GameObject obj_selectFront;
        public Image img_Disc;
        public Sprite spr_DiscNormal;
        public Sprite spr_DiscSelected;
        /// <summary>
        /// Disc scale while selected; the unselected scale is 1.
        /// </summary>
        public float SelectedScale = 1.217f;

        public int CharacterID => _characterID;
        private int _characterID;
        private Action<int> _onSelectCallback;
        /// <summary>
        /// Counts Setup calls so a late icon callback can tell whether it belongs to an earlier
        /// Setup.
        /// </summary>
        private int _iconRequestId;

        public void Setup(int characterID, Action<int> onSelect)
        {
            _characterID = characterID;
            _onSelectCallback = onSelect;
            int requestId = ++_iconRequestId;

            if (img_Icon != null)
            {
                img_Icon.sprite = null;
                // The icon stays hidden until a sprite arrives, so a reused item never shows the
                // previous character's icon.
                img_Icon.enabled = false;
            }

            Utility.CharacterClass data = Utility.Singleton.Singleton<Utility.CharacterTable>.Inst.FindDataByID(characterID);
            if (data != null && data.CHARACTERS_SKINS != null && data.CHARACTERS_SKINS.Count > 0)
            {
                int skinId = data.CHARACTERS_SKINS[0];
                Utility.Singleton.Singleton<Utility.ResourceService>.Inst.GetAvatarSprite($"{skinId}", sprite =>
                {
                    // Drops the result if the object was destroyed or Setup has run again since.
                    // For example, Setup(5) then Setup(7) raises the counter to 2, so the callback
                    // from the first call, holding 1, returns.
                    if (this == null || img_Icon == null || requestId != _iconRequestId || characterID != _characterID)
                        return;
                    // A failed load leaves the icon hidden rather than showing an empty image.
                    if (sprite == null)
                        return;
                    img_Icon.sprite = sprite;
                    img_Icon.enabled = true;
                });
            }

            SetSelected(false);

            Button button = GetComponent<Button>();
            if (button != null)
            {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(OnClick);
            }
        }

        public void SetSelected(bool isSelected)
        {
            if (obj_select != null)
                obj_select.SetActive(isSelected);
            if (obj_selectFront != null)
                obj_selectFront.SetActive(isSelected);

            if (img_Disc != null)
            {
                Sprite targetDisc = isSelected ? spr_DiscSelected : spr_DiscNormal;
                // A missing sprite keeps the current one, but the scale still changes.
                if (targetDisc != null)
                    img_Disc.sprite = targetDisc;
                img_Disc.rectTransform.localScale = Vector3.one * (isSelected ? SelectedScale : 1f);
            }
        }

        public void OnClick()
        {
            _onSelectCallback?.Invoke(_characterID);
        }
    }
}
