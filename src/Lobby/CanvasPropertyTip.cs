/*
 * Drives a popup tip panel that lists pairs of localized strings, each with a sprite. InitializeUI
 * caches the Character, the background-close actor and the PropertyTipItem children under Content,
 * in hierarchy order. InitializeData then hides the panel. ShowCanvas fills the items and plays
 * the scale-in, and a tap on the background calls HideCanvas through the close callback.
 * ShowCanvas and HideCanvas read _character, so InitializeUI must run before either one is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using Utility;
using Utility.Other;
using Utility.Extensions;
using Utility.Localization;
using Utility.Singleton;
using Object = UnityEngine.Object;

namespace Lobby
{
    public class CanvasPropertyTip : BaseUIController
    {
        // --- UI Path Constants ---
        private const string UI_BACKGROUND_CLOSE = "BackgroundCloseFullScreenScaler";
        /// <summary>
        /// Both names are child objects found by Utilities.Select through RootTransformCache.
        /// </summary>
        private const string UI_CONTENT = "Content";

        // --- Property Index Mapping (0-based) ---
        private static readonly (string attributeId, string evolutionId)[] PROPERTY_ENTRIES =
        {
            ("310", "373"),
            ("311", "374"),
            ("312", "375"),
            ("313", "376"),
            ("314", "377"),
            ("315", "378"),
        };

        // --- Text Formatting ---
        private const string TAG_TEXT_FORMAT_CJK = "{0}：{1}";
        private const string TAG_TEXT_FORMAT_LATIN = "{0}: {1}";

        // =========================================================
        // Serialized Fields
        // =========================================================
        [SerializeField] private SpriteAtlas _spriteAtlasAttribute;

        // =========================================================
        // Private Fields
        // =========================================================
        private readonly List<PropertyTipItem> _items = new();
        private Character _character;
        private BackgroundCloseActor _backgroundCloseActor;

        // =========================================================
        // Public Methods
        // =========================================================

        public override void ShowCanvas()
        {
            base.ShowCanvas();

            // Scale-in animation
            foreach (var scale in _character.FindModules<CharacterScale>())
            {
                scale.DoScale();
            }

            // Populate items with localized text and sprites
            int maxItems = Mathf.Min(PROPERTY_ENTRIES.Length, _items.Count);
            for (int i = 0; i < maxItems; i++)
            {
                var (attributeId, evolutionId) = PROPERTY_ENTRIES[i];
                // CJK locales use a full-width colon with no space, and other locales use a colon
                // followed by a space.
                string text = string.Format(
                    LocalizationMGR.IsCjkLocale ? TAG_TEXT_FORMAT_CJK : TAG_TEXT_FORMAT_LATIN,
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(attributeId),
                    MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(evolutionId)
                );

                // The attribute id is both a localization key and the sprite name. Without an
                // atlas the sprite is null, so SetData returns early and the item keeps its
                // previous content.
                _items[i].SetData(
                    _spriteAtlasAttribute != null ? _spriteAtlasAttribute.GetSprite(attributeId) : null,
                    text
                );
            }

            _backgroundCloseActor.OpenBackgroundClose();
        }

        public override void HideCanvas()
        {
            base.HideCanvas();

            foreach (var scale in _character.FindModules<CharacterScale>())
            {
                scale.DoScaleOut();
            }
        }

        protected override void InitializeUI()
        {
            _character = GetComponent<Character>();
            _character.Initialization();

            // GetOrAddComponent adds the actor if the object lacks it, so the later calls never
            // find it missing.
            _backgroundCloseActor = Utilities.Select(RootTransformCache, transform, UI_BACKGROUND_CLOSE).GetOrAddComponent<BackgroundCloseActor>();
            _backgroundCloseActor.InitializeUI();

            Transform content = Utilities.Select(RootTransformCache, transform, UI_CONTENT).transform;
            for (int i = 0; i < content.childCount; i++)
            {
                var tagItem = content.GetChild(i).GetComponent<PropertyTipItem>();
                // Children without a PropertyTipItem are skipped. Item i is the i-th valid child,
                // not the i-th child.
                if (tagItem == null)
                {
                    continue;
                }

                tagItem.Initialize();
                _items.Add(tagItem);
            }
        }

        protected override void InitializeUIClickEvent()
        {
            base.InitializeUIClickEvent();
            // A tap on the background goes through HideCanvas, so the scale-out plays.
            _backgroundCloseActor.CloseCallback = HideCanvas;
        }

        protected override void InitializeData()
        {
            base.InitializeData();

            // The panel starts hidden, and the scale-out runs once during setup as well.
            HideCanvas();
        }
    }
}
