/*
 * Fills one player's qualifying-match result panel. It swaps the info box and title sprites by
 * result type, shows a negative-battle verdict for non-friend ties, passes points to the point
 * animator, starts up to three character end-screen Spine animations and toggles the points row.
 * Initialization binds children by name and calls Reset. Callers then use SetData, Refresh for
 * text and layout, and SetCallback to hand the finish callbacks to the point and exp animators.
 */
using System;
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace QUAMEDOR
{
    /// <summary>
    /// ResetModule calls Reset only once InitializeUI has bound txt_CharacterMaxLevel.
    /// </summary>
    public class QualifyingResultFractionModule : CharacterModule
    {
        [Header("結算框底色：依結果切換 sprite，未設則保持原圖")]
        [SerializeField] private Image _imgInfoBox;
        [SerializeField] private Image _imgOverTitleTxt;

        [SerializeField] private Sprite _spriteInfoBoxVictory;
        [SerializeField] private Sprite _spriteInfoBoxDefeat;
        [SerializeField] private Sprite _spriteInfoBoxTie;

        /// <summary>
        /// Title-text sprites for _imgOverTitleTxt, chosen alongside the box sprite; an unassigned
        /// entry leaves the current title image.
        /// </summary>
        [SerializeField] private Sprite _spriteInfoBoxVictoryText;
        [SerializeField] private Sprite _spriteInfoBoxDefeatText;
        [SerializeField] private Sprite _spriteInfoBoxTieText;

        /// <summary>
        /// Reset fades all three groups to alpha 0; nothing in this class shows them again.
        /// </summary>
        public CanvasGroup canvasGroup;
        public CanvasGroup canvasGroup2;

        public CanvasGroup canvasGroup3;

        private GameObject _objPoints;

        public UnityEngine.U2D.SpriteAtlas spriteAtlas_CharacterName;
        
        private Text _txtNickName;

        private Text _txtTitlePoints;
        private Text _txtResultVerdict;
        public RunPointActionActor runPointActionActor;
        public RunExpActionActor runExpActionActor;

        private Image _txtCharacterUser;

        private GameObject txt_CharacterMaxLevel;
        //新增判斷是那個人物頭像結算動畫可以播放
        public SkeletonGraphic spine_Icon0;
        public SkeletonGraphic spine_Icon1;
        public SkeletonGraphic spine_Icon2;

        /// <summary>
        /// Expected resultType values; they also form the Spine clip names, such as
        /// end_game_screen_victory.
        /// </summary>
        private const string RESULT_TYPE_VICTORY = "victory";
        private const string RESULT_TYPE_DEFEAT = "defeat";
        private const string RESULT_TYPE_TIE = "tie";

        

        private string _nickName;

        private int _characterID;

        private string _characterName;
        
        /// <summary>
        /// Stored here and only copied into the animators by SetCallback, so assign both before
        /// calling it.
        /// </summary>
        public Action pointFinishCallback;
        
        public Action expFinishCallback;

        /// <summary>
        /// Moved to (0, 25, 0) on every SetData.
        /// </summary>
        [SerializeField] private RectTransform _rect;

        public override void Initialization()
        {
            base.Initialization();
            this.InitializeUI();
            Reset();
        }
        public void SetData(string nickName = "", Sprite level = null, Sprite levelafter = null, Sprite icon = null, int beforePoint = 0, int afterPoint = 0, bool isWin = false, List<SkeletonDataAsset> characterSkillInfos = null, string characterName = "", int characterID = 0, string resultType = null, float expBonus = 0f, float scoreState = 0, float scoreBonus = 0, bool isAwards = false)
        {
            // Box sprites, position and verdict are applied before the early return, so friend PK
            // and card game types 4 and 41 get only those and nothing after.
            UpdateInfoBoxByResult(resultType);
            _rect.localPosition = new Vector3(0, 25, 0);
            // Verdict text appears only for a tie outside friend PK when ResultVerdict judges the
            // table results negative; otherwise it is cleared. A null TableFinishInfo passes null
            // results through ?. .
            bool isTiePK = resultType == RESULT_TYPE_TIE
                && !GameData.Inst.IsFriendPK
                && ResultVerdict.IsNegativeBattleMatch(GameData.Inst.TableFinishInfo?.TableResults);
            ResultVerdict.Apply(_txtResultVerdict, isTiePK ? ResultVerdict.GetNegativeBattle() : string.Empty);
            if (GameData.Inst.IsFriendPK || CacheData.Inst.GetCardGameType() == 4 || CacheData.Inst.GetCardGameType() == 41)
            {
                return;
            }
            // Receives the points, level sprites and score values as passed in.
            runPointActionActor.SetData(beforePoint, afterPoint, level, levelafter, scoreState, scoreBonus);
            if (CacheData.Inst.GetCardGameType() == 2)
            {
                beforePoint = 0;
                afterPoint = 0;
            }

            _nickName = nickName;
            _characterID = characterID;
            _characterName = characterName;
            // Each of up to three slots takes the matching skeleton from characterSkillInfos; for
            // example, a list of two fills spine_Icon0 and spine_Icon1 and leaves spine_Icon2
            // untouched. Each plays end_game_screen_<resultType> once, then loops
            // end_game_screen_<resultType>_loop.
            if (spine_Icon0 != null && characterSkillInfos != null && characterSkillInfos.Count > 0)
            {
                spine_Icon0.skeletonDataAsset = characterSkillInfos[0];
                spine_Icon0.Initialize(true);
                spine_Icon0.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += (v) =>
                {
                    spine_Icon0.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true);
                };
            }

            if (spine_Icon1 != null && characterSkillInfos != null && characterSkillInfos.Count > 1)
            {
                spine_Icon1.skeletonDataAsset = characterSkillInfos[1];
                spine_Icon1.Initialize(true);
                spine_Icon1.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += (v) =>
                {
                    spine_Icon1.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true);
                };
            }

            if (spine_Icon2 != null && characterSkillInfos != null && characterSkillInfos.Count > 2)
            {
                spine_Icon2.skeletonDataAsset = characterSkillInfos[2];
                spine_Icon2.Initialize(true);
                spine_Icon2.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += (v) =>
                {
                    spine_Icon2.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true);
                };
            }

            txt_CharacterMaxLevel.SetActive(false);
            CharacterLevelTable.Inst.FindMaxLevel(GameData.Inst.UserPlayerData.CharacterID);

            // The points row is hidden for card game type 2 and shown otherwise.
            if (CacheData.Inst.GetCardGameType() == 2 || GameData.Inst.IsFriendPK)
            {
                _objPoints.SetActive(false);
            }
            else
            {
                _objPoints.SetActive(true);
            }
        }

        public void Refresh()
        {
            if (_txtTitlePoints != null)
            {
                // Fallback text is set first and replaced by the localized string for key 8232
                // when that string is non-empty.
                _txtTitlePoints.text = "積分：";
                string localized = LocalizationMGR.Inst.GetLocalizedString("8232");
                if (!string.IsNullOrEmpty(localized))
                {
                    _txtTitlePoints.text = localized;
                }
            }
            // The name is written only when non-empty, so after Reset the label keeps whatever
            // text it last showed.
            if (_nickName != null && _nickName != "")
            {
                _txtNickName.text = _nickName.ToString();
            }

            // The layout is rebuilt only while the points row is active in the hierarchy, so sizes
            // match the new text.
            if (_objPoints != null && _objPoints.activeInHierarchy)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_objPoints.GetComponent<RectTransform>());
            }
        }


        public override void ResetModule()
        {
            if (txt_CharacterMaxLevel != null)
            {
                Reset();
            }

            base.ResetModule();
        }

        public void SetCallback()
        {
            // Copies the current delegates; reassigning pointFinishCallback or expFinishCallback
            // later needs another SetCallback call.
            runPointActionActor.PointFinishCallback = pointFinishCallback;
            runExpActionActor.ExpFinishCallback = expFinishCallback;
        }

        public void Reset()
        {
            // Hides all three groups, clears the stored nickname and verdict, and resets both
            // animators; it needs InitializeUI to have bound txt_CharacterMaxLevel.
            canvasGroup.alpha = 0;
            canvasGroup2.alpha = 0;
            canvasGroup3.alpha = 0;

            _nickName = "";


            txt_CharacterMaxLevel.SetActive(false);

            ResultVerdict.Apply(_txtResultVerdict, string.Empty);

            runExpActionActor.Reset();
            runPointActionActor.Reset();
        }

        private void InitializeUI()
        {
            _objPoints = Utilities.Select(NodeCache, transform, "Points");
            _txtNickName = Utilities.Select(NodeCache, transform, "txt_NickName").GetComponent<Text>();
            // The title, verdict and character lookups tolerate a missing node through ?. ;
            // Refresh checks the title before use.
            _txtTitlePoints = Utilities.Select(NodeCache, transform, "txt_TitlePoints")?.GetComponent<Text>();
            _txtResultVerdict = Utilities.Select(NodeCache, transform, "txt_ResultVerdict")?.GetComponent<Text>();

            _txtCharacterUser = Utilities.Select(NodeCache, transform, "txt_CharacterUser")?.GetComponent<Image>();
            txt_CharacterMaxLevel = Utilities.Select(NodeCache, transform, "txt_CharacterMaxLevel");
        }

        private void UpdateInfoBoxByResult(string resultType)
        {
            if (_imgInfoBox == null)
            {
                return;
            }

            // An unknown or null resultType, or an unassigned sprite, leaves the box image
            // unchanged.
            Sprite sprite = resultType switch
            {
                RESULT_TYPE_VICTORY => _spriteInfoBoxVictory,
                RESULT_TYPE_DEFEAT => _spriteInfoBoxDefeat,
                RESULT_TYPE_TIE => _spriteInfoBoxTie,
                _ => null
            };

            if (sprite != null)
            {
                _imgInfoBox.sprite = sprite;
            }
            
            Sprite titleSprite = resultType switch
            {
                RESULT_TYPE_VICTORY => _spriteInfoBoxVictoryText,
                RESULT_TYPE_DEFEAT => _spriteInfoBoxDefeatText,
                RESULT_TYPE_TIE => _spriteInfoBoxTieText,
                _ => null
            };

            // _imgOverTitleTxt is not null-checked, so it must be assigned whenever a title sprite
            // can be found.
            if (titleSprite != null)
            {
                _imgOverTitleTxt.sprite = titleSprite;
            }
        }
    }
}
