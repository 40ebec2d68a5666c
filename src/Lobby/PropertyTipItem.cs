using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;

namespace Lobby
{
    public class PropertyTipItem : MonoBehaviour
    {
        // UI Path Constants
        private const string UI_TXT_TAG = "txt_Tag";
        private const string UI_IMG_TAG = "img_Tag";

        // Cache
        private readonly Dictionary<string, GameObject> _findCache = new();

        // UI Components
        private Text _txtTag;
        private Image _imgTag;

        /// <summary>
        /// Initializes UI component references.
        /// </summary>
        public void Initialize()
        {
            // A missing child leaves its field null, and SetData then skips only that part.
            _txtTag = Utilities.Select(_findCache, transform, UI_TXT_TAG)?.GetComponent<Text>();
            _imgTag = Utilities.Select(_findCache, transform, UI_IMG_TAG)?.GetComponent<Image>();
        }

        /// <summary>
        /// Sets the sprite and localized text for this item.
        /// If either parameter is invalid, the item is left unchanged.
        /// </summary>
        public void SetData(Sprite sprite, string text)
        {
            // Both values are required. If either is missing, the previous text and sprite stay as
            // they were.
            if (string.IsNullOrEmpty(text) || sprite == null)
            {
                return;
            }

            if (_txtTag != null)
            {
                _txtTag.text = text;
            }

            if (_imgTag != null)
            {
                _imgTag.sprite = sprite;
            }
        }
    }
}
