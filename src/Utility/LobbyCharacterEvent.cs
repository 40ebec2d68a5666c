/*
 * Carries every lobby, character-selection and loadout event in one struct type. Trigger writes
 * each of its arguments into a single static instance and sends it through EventMGR.SendNotify.
 * All 23 fields are assigned on each call, so a field an event does not use holds its Trigger
 * default rather than a value left over from an earlier event. Listeners read only the fields that
 * matter for the event Type.
 */
using UnityEngine;
using Spine.Unity;

namespace Utility
{
    /// <summary>
    /// 大廳/角色選擇/配置系統統一事件
    /// </summary>
    public struct LobbyCharacterEvent
    {
        public LobbyCharacterEventType Type;
        public int SkillID;
        public int SkillLevel;
        public CharacterListInfo CharacterListInfo;
        public SkillListInfo SkillListInfo;
        public SkinListInfo SkinListInfo;
        public SkillUpLvInfo SkillUpLvInfo;
        public int CharacterID;
        public int CharacterSkin;
        public int IsUsingIndex;
        public global::SkillEditorType SkillEditorType;
        public SkeletonDataAsset SkeletonDataAsset;
        public bool IsAddSkill;
        public bool HideActionButtons;
        public Utility.CharacterMode CharacterMode;
        public bool IsBackCharacterInfo;
        public string LanguageKey;
        public Sprite Sprite;
        /// <summary>
        /// The array reference is stored as given, so later changes to the caller's array show
        /// through this field.
        /// </summary>
        public int[] SelectedCharacterIDs;
        public int CurrentSelectingSlot;
        public RectTransform AnchorTarget;
        public string AnimationName;
        public string LoopAnimationName;

        /// <summary>
        /// A reused instance; each Trigger overwrites every field before sending.
        /// </summary>
        private static LobbyCharacterEvent _event;

        /// <summary>
        /// 發送角色/技能相關事件
        /// </summary>
        public static void Trigger(LobbyCharacterEventType type, int skillID = 0, int skillLevel = 0, CharacterListInfo characterList = null, SkillListInfo skillListInfo = null, SkinListInfo skinListInfo = null, SkillUpLvInfo skillUpLvInfo = null, int characterID = 0, int characterSkin = 0, Utility.CharacterMode characterMode = Utility.CharacterMode.None, int isUsingIndex = 0, global::SkillEditorType skillEditorType = global::SkillEditorType.TrailEditor, bool isAddSkill = false, bool hideActionButtons = false, bool isBackCharacterInfo = false, SkeletonDataAsset skeletonDataAsset = null, string languageKey = null, Sprite sprite = null, int[] selectedCharacterIDs = null, int currentSelectingSlot = 0, RectTransform anchorTarget = null, string animationName = null, string loopAnimationName = null)
        {
            // The parameter order differs from the field order (characterMode comes before
            // isUsingIndex), so positional callers must follow the parameter list.
            _event.Type = type;
            _event.SkillID = skillID;
            _event.SkillLevel = skillLevel;
            _event.CharacterListInfo = characterList;
            _event.SkillListInfo = skillListInfo;
            _event.SkinListInfo = skinListInfo;
            _event.SkillUpLvInfo = skillUpLvInfo;
            _event.CharacterID = characterID;
            _event.CharacterSkin = characterSkin;
            _event.CharacterMode = characterMode;
            _event.IsUsingIndex = isUsingIndex;
            _event.SkillEditorType = skillEditorType;
            _event.IsAddSkill = isAddSkill;
            _event.HideActionButtons = hideActionButtons;
            _event.IsBackCharacterInfo = isBackCharacterInfo;
            _event.SkeletonDataAsset = skeletonDataAsset;
            _event.LanguageKey = languageKey;
            _event.Sprite = sprite;
            _event.SelectedCharacterIDs = selectedCharacterIDs;
            _event.CurrentSelectingSlot = currentSelectingSlot;
            _event.AnchorTarget = anchorTarget;
            _event.AnimationName = animationName;
            _event.LoopAnimationName = loopAnimationName;
            Utility.Event.EventMGR.SendNotify<LobbyCharacterEvent>(_event);
        }
    }
}
