/*
 * Handles one character tab button. Setup stores the ID and select callback, loads the icon of the
 * character's first skin, clears the highlight and rebinds the button so a click reports the ID to
 * the callback.
 */
using DG.Tweening;
using UnityEngine;
using Utility.Singleton;
using UnityEngine.UI;
using System;

namespace Lobby
{
    public class CharacterTabItem : MonoBehaviour
    {
        public Image img_CharacterIcon;
        public Image img_Selected;

        public int CharacterID => _characterID;
        private int _characterID;
        private Action<int> _onSelectCallback;

        public void Setup(int characterID, Action<int> onSelect)
        {
            _characterID = characterID;
            _onSelectCallback = onSelect;

            // Load Icon from CharacterTable
            Utility.CharacterClass data = Utility.Singleton.Singleton<Utility.CharacterTable>.Inst.FindDataByID(characterID);
            // Characters missing from the table or without skins keep whatever sprite the image
            // already had.
            if (data != null && data.CHARACTERS_SKINS.Count > 0)
            {
                int skinId = data.CHARACTERS_SKINS[0];
                Utility.Singleton.Singleton<Utility.ResourceService>.Inst.GetSkinIconSprite(skinId, sprite =>
                {
                    img_CharacterIcon.sprite = sprite;
                });
            }

            // Every Setup starts unselected; the owner highlights the chosen tab afterwards
            // through SetSelected.
            SetSelected(false);

            // Remove existing listeners to prevent duplicates
            GetComponent<Button>().onClick.RemoveAllListeners();
            GetComponent<Button>().onClick.AddListener(OnClick);
        }

        public void SetSelected(bool isSelected)
        {
            // img_Selected is optional; without it, selection has no visual effect.
            if (img_Selected != null)
            {
                img_Selected.enabled = isSelected;
            }
        }
        
        private void OnClick()
        {
            // Clicks before Setup, or with a null callback, do nothing.
            _onSelectCallback?.Invoke(_characterID);
        }
    }
}
