/*
 * Shows one character portrait in a recycled horizontal list that serves either the decomposition
 * tab or the exchange tab, depending on the bound data's IsDecomposition flag. A click, or
 * configuring the cell at index 0 with a real character, broadcasts the matching character-select
 * event. Every enabled cell listens for it, highlighting itself when the ID matches and
 * unhighlighting otherwise, so each mode keeps one highlighted cell. Subscription lasts only while
 * the object is enabled, and the list calls Initialize before ConfigureCell.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Extensions;
using Lobby;

namespace Utility
{
    public class EtherCharacterCell : MonoBehaviour, PolyAndCode.UI.ICell, IEventListener<EtherWorkshopEvent>
    {
        public Image Img_Icon;
        public GameObject Img_Select;
        
        public Button Img_BG;
        private EtherCharacterClass etherCharacterClass = null;

        /// <summary>
        /// Scale applied to the selected cell's background motion, icon parent and frame;
        /// unselected cells return to 1.
        /// </summary>
        [SerializeField] private float _selectedScale = 1.25f;
        private EtherUIMotion _bgMotion;

        private void OnEnable()
        {
            EventMGR.Subscribe<EtherWorkshopEvent>(this);
        }

        private void OnDisable()
        {
            EventMGR.UnSubscribe<EtherWorkshopEvent>(this);
        }

        /// <summary>
        /// Pooled cells may carry state from an earlier row, so this replaces the click listener,
        /// caches the motion component and clears selection.
        /// </summary>
        public void Initialize()
        {
            Img_BG.onClick.RemoveAllListeners();
            Img_BG.onClick.AddListener(OnClickCharacter);
            _bgMotion = Img_BG.gameObject.GetOrAddComponent<EtherUIMotion>();
            Reset();
        }

        public void ConfigureCell(EtherCharacterClass info, int cellIndex)
        {
            this.etherCharacterClass = info;

            // 角色它有可能是配置不足的名額
            if (info.CharacterID > 0)
            {
                // The portrait is fetched by the character's first default skill ID, not by the
                // character ID; slots with an ID of 0 or less keep their previous icon.
                var skillID = CharacterTable.Inst.FindDataByID(info.CharacterID).CHARACTERS_DEFAULT_SKILLS[0];

                ResourceService.Inst.GetAvatarSprite($"{skillID}", (sprite) =>
                {
                    Img_Icon.sprite = sprite;
                });

                // 第一個自動被選擇
                if (cellIndex == 0)
                {
                    // Auto-selecting index 0 raises the event for the cell's mode, which
                    // highlights this cell through OnEventTrigger while it is subscribed.
                    if (info.IsDecomposition)
                    {
                        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionCharacterSelect, 0,
                            info.CharacterID);
                    }
                    else
                    {
                        EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeCharacterSelect, 0, info.CharacterID);
                    }
                }
            }
        }

        public void RegisterEvent(Action<EtherCharacterClass, Transform> detial)
        {
        }

        public void Reset()
        {
            SetSelected(false);
        }

        /// <summary>
        /// Events for the other mode are ignored, so the decomposition and exchange lists keep
        /// separate highlights.
        /// </summary>
        public void OnEventTrigger(EtherWorkshopEvent events)
        {
            switch (events.Type)
            {
                case EtherWorkshopEventType.DecompositionCharacterSelect:
                    if (etherCharacterClass.IsDecomposition)
                    {
                        if (events.CharacterID == etherCharacterClass.CharacterID)
                        {
                            SetSelected(true);
                        }
                        else
                        {
                            Reset();
                        }
                    }

                    break;
                case EtherWorkshopEventType.ExchangeCharacterSelect:
                    if (!etherCharacterClass.IsDecomposition)
                    {
                        if (events.CharacterID == etherCharacterClass.CharacterID)
                        {
                            SetSelected(true);
                        }
                        else
                        {
                            Reset();
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Uses the viewport, or the content's parent when none is set, and gives every child
        /// graphic, inactive ones included, the controller's fade material; nothing changes when
        /// the controller or material is absent.
        /// </summary>
        public void ApplyScrollFade(ScrollRect scrollRect)
        {
            var viewport = scrollRect.viewport != null ? scrollRect.viewport : scrollRect.content.parent as RectTransform;
            if (viewport == null) return;

            var fade = viewport.GetComponent<ScrollFadeControllerHorizontal>();
            if (fade == null || fade.FadeMaterial == null) return;

            foreach (var g in GetComponentsInChildren<Graphic>(true))
            {
                g.material = fade.FadeMaterial;
            }
        }

        private void SetSelected(bool isSelected)
        {
            Img_Select.SetActive(isSelected);
            // For example, 1.25 gives (1.25, 1.25, 1) on the icon's parent and the frame, and 1.25
            // as the motion's base scale.
            var scale = isSelected
                ? new Vector3(_selectedScale, _selectedScale, 1f)
                : Vector3.one;
            
            // Fetched on demand if Initialize has not cached it yet.
            if (_bgMotion == null)
            {
                _bgMotion = Img_BG.gameObject.GetOrAddComponent<EtherUIMotion>();
            }
            _bgMotion.SetBaseScale(scale.x);
            // 放大背景與圖示
            Img_Icon.transform.parent.localScale = scale;
            Img_Select.transform.localScale = scale;
        }

        private void OnClickCharacter()
        {
            // Plays the button sound before broadcasting the select event for the cell's mode.
            SoundEvent.Trigger(SoundEventType.PlaySound, SceneType.Lobby, SoundStateType.Button, "select_button", false,
                false, 0f, 0f, false, null, false, null, true);
            if (etherCharacterClass.IsDecomposition)
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.DecompositionCharacterSelect, 0,
                    etherCharacterClass.CharacterID);
            else
                EtherWorkshopEvent.Trigger(EtherWorkshopEventType.ExchangeCharacterSelect, 0,
                    etherCharacterClass.CharacterID);
        }
    }
}
