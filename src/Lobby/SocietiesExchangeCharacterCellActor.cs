/*
 * Shows one entry of the exchange character list: its name, a skin icon loaded asynchronously,
 * picked overlays, and a separate look for the entry whose CharacterID is -1. Child nodes are
 * resolved by name once, from either Initialize or ConfigureCell. Clicking anywhere on the cell
 * sends that entry's character ID through OnPickCall.
 */
using System;
using PolyAndCode.UI;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// 兌換角色清單的格子元件：點擊整格選取角色。
    /// </summary>
    public class SocietiesExchangeCharacterCellActor : MonoBehaviour, ICell
    {
        private Image _icon;
        private Text _name;
        private Image _picked;
        private GameObject _pickedDim;
        private GameObject _pickedBadge;
        // CharacterID 為 -1 的「全部」格專用標示
        private GameObject _all;
        private ClickEventWithSound _click;
        private bool _resolved;

        public Action<long> OnPickCall;

        /// <summary>
        /// ID of the entry currently shown. An icon callback applies its sprite only if this still
        /// equals the ID it was requested for, so a cell recycled from character 12 to the -1 entry
        /// ignores 12's late icon.
        /// </summary>
        private long _characterID;

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            Resolve();
        }

        public void ConfigureCell(SocietiesExchangeCharacterEntry data, int cellIndex)
        {
            Resolve();
            if (data == null)
                return;

            _characterID = data.CharacterID;

            if (_name != null)
                _name.text = data.Name;

            // 已選取時顯示遮罩與徽章
            if (_picked != null)
                _picked.gameObject.SetActive(false);
            if (_pickedDim != null)
                _pickedDim.SetActive(data.Picked);
            if (_pickedBadge != null)
                _pickedBadge.SetActive(data.Picked);

            bool isAll = data.CharacterID == -1L;
            if (_all != null)
                _all.SetActive(isAll);
            if (isAll)
            {
                // 「全部」格不顯示角色圖示
                if (_icon != null)
                    _icon.enabled = false;
            }
            else
                ApplyIcon(data.SkinID, data.CharacterID);

            if (_click != null)
            {
                long id = data.CharacterID;
                // The ID is copied into a local so the closure keeps this entry's value, while
                // OnPickCall itself is read at click time.
                _click.OnClickCall = () => OnPickCall?.Invoke(id);
            }
        }

        private void Resolve()
        {
            if (_resolved)
                return;
            _resolved = true;

            _icon = FindComponent<Image>("img_ExCharacterIcon");
            _name = FindComponent<Text>("txt_ExCharacterName");
            _picked = FindComponent<Image>("img_ExCharacterPicked");
            var badge = FindComponent<Transform>("img_ExCharacterPickedBadge");
            _pickedBadge = badge != null ? badge.gameObject : null;
            var pickedDim = FindComponent<Transform>("img_ExCharacterPickedDim");
            _pickedDim = pickedDim != null ? pickedDim.gameObject : null;

            var all = FindComponent<Transform>("img_ExCharacterAll");
            _all = all != null ? all.gameObject : null;

            // Reuses or adds the click component and sets its sound once, during resolve.
            _click = GetComponent<ClickEventWithSound>();
            if (_click == null)
                _click = gameObject.AddComponent<ClickEventWithSound>();
            _click.SoundType = SoundType.ButtonClick;
        }

        private void ApplyIcon(int skinID, long characterID)
        {
            if (_icon == null)
                return;

            // A skin ID of 0 or less hides the icon without starting a load.
            if (skinID <= 0)
            {
                _icon.enabled = false;
                return;
            }

            ResourceService.Inst.GetSkinIconSprite(skinID, (sprite) =>
            {
                // this == null is Unity's destroyed-object check, so a callback arriving after the
                // cell is destroyed does nothing.
                if (this == null || _icon == null || _characterID != characterID)
                    return;
                _icon.sprite = sprite;
                _icon.enabled = sprite != null;
            });
        }

        /// <summary>
        /// Returns the component on the first descendant with that name, inactive ones included, or
        /// null if none is found.
        /// </summary>
        private T FindComponent<T>(string nodeName) where T : Component
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == nodeName)
                    return t.GetComponent<T>();
            }

            return null;
        }
    }
}
