/*
 * Displays one avatar icon cell. SetIcon shows the box, loads the sprite asynchronously and marks
 * the cell picked when its ID matches. It greys out and disables icons the user does not have, and
 * resets the cell to hidden when the ID has no skin.
 */
using System;
using Utility.Extensions;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class EditorIconItem : UnityEngine.MonoBehaviour
    {
        [UnityEngine.Serialization.FormerlySerializedAs("btn_Click")] [UnityEngine.SerializeField]
        private UnityEngine.UI.Button _btnClick;

        [UnityEngine.Serialization.FormerlySerializedAs("img_Icon")] [UnityEngine.SerializeField]
        private UnityEngine.UI.Image _imgIcon;

        [UnityEngine.Serialization.FormerlySerializedAs("img_box")] [UnityEngine.SerializeField]
        private UnityEngine.GameObject _imgBox;

        [UnityEngine.Serialization.FormerlySerializedAs("img_pick")] [UnityEngine.SerializeField]
        private UnityEngine.GameObject _imgPick;

        public Action<int> IconCallback;
        private int _iconId;

        /// <summary>
        /// Returns the cell to its empty state with _iconId 0, so late sprite callbacks and IsPick
        /// calls for the old ID are ignored.
        /// </summary>
        public void Reset()
        {
            Unpick();
            _imgBox.gameObject.SetActive(false);
            _imgIcon.gameObject.SetActive(false);
            _btnClick.enabled = false;
            _iconId = 0;
        }

        public void Unpick()
        {
            _imgPick.SetActive(false);
        }

        public void SetIcon(IconEdit info, int pickedId)
        {
            var result = Singleton<CharacterTable>.Inst.FindSkinByID(info.ID);
            if (result != 0)
            {
                _iconId = info.ID;
                _imgBox.gameObject.SetActive(true);
                _imgIcon.gameObject.SetActive(true);
                // The ID is captured per request. If the cell is destroyed or reassigned before
                // the sprite arrives (for example, requested for 5 and reused for 7), the late
                // sprite is dropped.
                var requestId = _iconId;
                Singleton<ResourceService>.Inst.GetAvatarSprite(requestId.ToString(), (sprite) =>
                {
                    if (this == null || _iconId != requestId) return;
                    _imgIcon.sprite = sprite;
                });
                _imgPick.SetActive(_iconId == pickedId);
                if (info.Having)
                {
                    _imgIcon.color = UnityEngine.Color.white;
                    _btnClick.enabled = true;
                }
                else
                {
                    _imgIcon.color = UnityEngine.Color.gray;
                    _btnClick.enabled = false;
                }
            }
            else
            {
                Reset();
            }
        }

        /// <summary>
        /// This only turns the pick mark on, and only for a visible cell with a matching ID; Unpick
        /// is what turns marks off.
        /// </summary>
        public void IsPick(int id)
        {
            if (_iconId == id && _imgBox.activeSelf)
            {
                _imgPick.SetActive(true);
            }
        }

        private void OnClick()
        {
            IconCallback.Invoke(_iconId);
        }
    }
}
