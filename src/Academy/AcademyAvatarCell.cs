using System;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Singleton;
using Utility.UI;

namespace Academy
{
    // One character portrait on the Academy avatar picker. Per-instance state lives on
    // the component; a recycled cell is rebound to the character it now shows.
    public class AcademyAvatarCell : MonoBehaviour
    {
        // GameObject state toggles found from the prefab layout:
        // base face, its on-overlay, and the check mark.
        private GameObject _face;
        private GameObject _faceOn;
        private GameObject _check;
        private Image _portrait;
        private Text _name;
        private ClickEvent _click;
        /// <summary>
        /// Starts at 0. A first Bind with id 0 still loads, because the portrait sprite is null.
        /// </summary>
        private int _id;
        private Action<int> _onPick;
        private bool _hasReferences;

        /// <summary>
        /// Called again whenever a recycled cell is reused. The pick callback and highlight update
        /// on every call, even for the same id.
        /// </summary>
        public void Bind(int id, bool picked, Action<int> onPick)
        {
            EnsureReferences();
            _onPick = onPick;
            SetPicked(picked);

            // Already bound to this character; nothing to refresh.
            if (_id == id && _portrait.sprite != null)
                return;

            _id = id;
            name = id.ToString();

            // Avatar sprites load asynchronously. A recycled cell may resolve the
            // previous character's sprite late; blank the portrait and ignore a
            // resolution that no longer matches the character this cell shows.
            _portrait.sprite = null;
            _portrait.enabled = false;
            _name.text = CharacterName(id);
            Singleton<ResourceService>.Inst.GetAvatarSprite(id.ToString(), sprite =>
            {
                // Unity's overloaded == makes this null once the cell is destroyed, so a late load
                // does nothing then.
                if (this == null || _id != id) return;
                _portrait.sprite = sprite;
                // A null sprite leaves the portrait hidden.
                _portrait.enabled = sprite != null;
            });
        }

        // Highlights the cell when its character is an equipped avatar.
        public void SetPicked(bool picked)
        {
            _face.SetActive(!picked);
            _faceOn.SetActive(picked);
            _check.SetActive(picked);
        }

        private void EnsureReferences()
        {
            if (_hasReferences) return;
            _hasReferences = true;
            _face = transform.Find("img_Face").gameObject;
            _faceOn = transform.Find("img_FaceOn").gameObject;
            _check = transform.Find("img_Check").gameObject;
            _portrait = transform.Find("img_Portrait").GetComponent<Image>();
            _name = transform.Find("txt_Name").GetComponent<Text>();
            _click = GetComponent<ClickEvent>();
            // Reads _id and _onPick at click time, so a handler set once follows every rebinding.
            _click.OnClickCall = () => _onPick?.Invoke(_id);
        }

        private static string CharacterName(int skinId)
        {
            // The argument is a skin id, mapped to its character row before the name lookup.
            var data = Singleton<CharacterTable>.Inst.FindDataByID(Singleton<CharacterTable>.Inst.FindSkinByID(skinId));
            // Missing data or a name ID of 0 or below shows an empty name instead of a lookup.
            if (data == null || data.CHARACTERS_NAME_ID <= 0) return string.Empty;
            return MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(data.CHARACTERS_NAME_ID.ToString());
        }
    }
}
