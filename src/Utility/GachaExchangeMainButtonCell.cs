/*
 * Shows one character button in the exchange main list: lock state, selection highlight, portrait,
 * localized name, level and experience bar. Cells coordinate through GachaEvent. A click raises
 * OnExchangeSwitchMain with this cell's character ID, and each subscribed cell lights its
 * highlight only when the ID matches its own. Initialize hooks the button and subscribes once per
 * instance, and OnDestroy unsubscribes. ConfigureCell can run many times as the scroll view reuses
 * the cell for other characters.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using PolyAndCode.UI;
using Spine.Unity;

namespace Utility
{
    public class GachaExchangeMainButtonCell : MonoBehaviour, ICell, IEventListener<GachaEvent>
    {
        [SerializeField] private GameObject img_lock;
        [SerializeField] private GameObject img_select;
        [SerializeField] private Image img_exp_mask;
        [SerializeField] private Text txt_name;
        [SerializeField] private Text txt_Level;
        [SerializeField] private Image img_icon;
        [SerializeField] private Button btn_Click;

        [SerializeField] private SkeletonGraphic character_selection_exp_max_middle_Spine;
        [SerializeField] private SkeletonGraphic character_selection_bottom_Spine;

        /// <summary>
        /// Holds the character currently shown. ConfigureCell sets it, SelectCharacter compares
        /// against it, and OnClick sends it.
        /// </summary>
        private int _characterID;
        /// <summary>
        /// Keeps a reused cell from adding a second click listener or subscribing a second time.
        /// </summary>
        private bool _isInitialized = false;

        public void OnEventTrigger(GachaEvent events)
        {
            if(events.Type == GachaEventType.OnExchangeSwitchMain)
            {
                SelectCharacter(events.ExchangeSwitchMainID);
            }
        }

        public void Initialize(LoopScrollRect parentScrollRect)
        {
            if (_isInitialized)
            {
                return;
            }
            _isInitialized = true;

            btn_Click.onClick.AddListener(OnClick);

            EventMGR.Subscribe<GachaEvent>(this);
        }

        private void OnDestroy()
        {
            EventMGR.UnSubscribe<GachaEvent>(this);
        }

        public void ConfigureCell(GachaExchangeMainButton contactInfo, int cellIndex)
        {
            _characterID = contactInfo.ID;

            // The lock is hidden only when the cached character list holds an entry with this ID.
            if (Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == _characterID) != null)
            {
                img_lock.SetActive(false);
            }
            else
            {
                img_lock.SetActive(true);
            }

            // The initial highlight follows the stored fight character; later changes arrive
            // through OnEventTrigger.
            img_select.SetActive(_characterID == Singleton<UserEditorHandler>.Inst.FightCharacterID);

            var item = Singleton<ResourceService>.Inst.GetCharacterItem(_characterID);
            img_icon.GetComponent<RectTransform>().localPosition = new Vector3(item.AvatarCenterX, item.AvatarCenterY);

            CharacterClass character = Singleton<CharacterTable>.Inst.FindDataByID(_characterID);
            // The first skin in CHARACTERS_SKINS is used, and its sprite is assigned in a
            // callback, which can run after ConfigureCell returns.
            Singleton<ResourceService>.Inst.GetSkinFullBodySprite($"{character.CHARACTERS_SKINS[0]}", sprite =>
            {
                img_icon.sprite = sprite;
            });

            txt_name.text = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString($"{character.CHARACTERS_NAME_ID}");

            // These are reset before the lookup, so a reused cell that last showed a listed
            // character does not keep its level text, bar fill or max effect.
            txt_Level.text = string.Empty;
            img_exp_mask.fillAmount = 0;

            character_selection_exp_max_middle_Spine.gameObject.SetActive(false);

            var characterData = Singleton<CacheData>.Inst.CharacterListInfo.Characters.Find(x => x.CharacterID == _characterID);

            if (characterData != null)
            {
                txt_Level.text = $"Lv.{characterData.Level}";

                CharacterLevelClass levelClass = Singleton<CharacterLevelTable>.Inst.FindDataByID(_characterID, characterData.Level);

                // The fill is the current exp over the exp needed at this level, clamped to 0..1
                // and then rounded to two places. For example, 100 / 300 gives 0.33, and 500 / 400
                // = 1.25 is clamped to 1.
                var percentage = (float)characterData.Exp / (float)levelClass.EXP;
                percentage = Mathf.Clamp(percentage, 0, 1f);

                img_exp_mask.fillAmount = (float)Math.Round(percentage, 2);

                // Because of the clamp, this lights exactly when the exp has reached or passed the
                // level's requirement.
                character_selection_exp_max_middle_Spine.gameObject.SetActive(percentage >= 1f);
            }
        }

        public void RegisterEvent(Action<GachaExchangeMainButton, Transform> detial)
        {
        }

        public void SelectCharacter(int id)
        {
            // Runs for each OnExchangeSwitchMain event. Non-matching cells turn their highlight
            // off, so only the chosen ID stays lit.
            img_select.SetActive(id == _characterID);
        }

        private void OnClick()
        {
            // The highlight is not changed here; it changes when OnEventTrigger handles the event
            // raised by this call.
            GachaEvent.Trigger(GachaEventType.OnExchangeSwitchMain, null, null, null, _characterID);
        }
    }
}
