/*
 * Fills one player's end-of-game result panel: a Spine character animation, box and verdict
 * sprites that match the result, the nickname, a max-level badge and the verdict text. The exp and
 * point numbers go to two child actors through their SetData. SetData is the main entry. It may
 * queue a level-up popup, applies the trial-room override, passes the numbers to the actors,
 * stores the name and ID, and then sets the result visuals and verdict. Initialization must run
 * first, because it looks up the child nodes that SetData, Reset and Refresh use.
 */
using System;
using UnityEngine;
using Utility.Singleton;
using Utility.Other;
using DG.Tweening;
using Spine;
using Spine.Unity;
using Utility;
using UnityEngine.UI;
using UnityEngine.U2D;
using Utility.Localization;

namespace QUAMEDOR
{
    public class ResultFractionModule : CharacterModule
    {
        // 結算動畫與資源命名常數
        private const string SPINE_ANIM_END_GAME_PREFIX = "end_game_screen_";
        private const string SPINE_ANIM_LOOP_SUFFIX     = "_loop";
        private const string CHARACTER_NAME_SPRITE_PREFIX = "skill_set_name_";
        private const string RESULT_TYPE_VICTORY = "victory";
        private const string RESULT_TYPE_DEFEAT  = "defeat";
        private const string RESULT_TYPE_TIE     = "tie";

        // 角色編號與排版常數
        private const int    CHARACTER_ID_MODULO   = 1000;
        private const string CHARACTER_ID_FORMAT   = "D3";
        private const float  CHARACTER_NAME_HEIGHT = 48f;

        // 試煉賽規則：強制 Lv.12 且不發獎
        private const int TRIAL_FORCED_LEVEL = 12;

        [SerializeField] private SpriteAtlas _spriteAtlasCharacterName;
        [SerializeField] private RunPointActionActor _runPointActionActor;
        [SerializeField] private RunExpActionActor _runExpActionActor;
        [SerializeField] private SkeletonGraphic _spineIcon;
        [Header("結算框底色：依結果切換 sprite，未設則保持原圖")]
        [SerializeField] private Image _imgInfoBox;
        [SerializeField] private Image _imgOverTitleTxt;
        /// <summary>
        /// Sprites are paired per result. The first three replace _imgInfoBox and the three *Text
        /// sprites replace _imgOverTitleTxt. A null sprite leaves that image as it is.
        /// </summary>
        [SerializeField] private Sprite _spriteInfoBoxVictory;
        [SerializeField] private Sprite _spriteInfoBoxDefeat;
        [SerializeField] private Sprite _spriteInfoBoxTie;
        [SerializeField] private Sprite _spriteInfoBoxVictoryText;
        [SerializeField] private Sprite _spriteInfoBoxDefeatText;
        [SerializeField] private Sprite _spriteInfoBoxTieText;
        /// <summary>
        /// Filled by InitializeUI from child nodes found by name. Lookups written with ?. leave the
        /// field null when the node or component is absent.
        /// </summary>
        private GameObject _objPoints;
        private Text _txtNickName;
        private Text _txtTitlePoints;
        private Text _txtResultVerdict;
        private Image _txtCharacterUser;
        private RectTransform _txtCharacterUserRect;
        private GameObject _txtCharacterMaxLevel;

        /// <summary>
        /// Stored by SetData. Refresh writes _nickName to the label, and CalculateExpBarWidth reads
        /// _characterID.
        /// </summary>
        private string _nickName;
        private int _characterID;
        private string _characterName;

        /// <summary>
        /// Not invoked here. SetCallback copies the current delegates into the actors, so callbacks
        /// assigned later reach them only after SetCallback is called again.
        /// </summary>
        public Action PointFinishCallback;
        public Action ExpFinishCallback;

        /// <summary>
        /// SetData moves this rect to local (0, 25, 0) on every call.
        /// </summary>
        [SerializeField] private RectTransform _rect;

        /// <summary>
        /// Order matters: the node lookups must finish before Reset, which uses
        /// _txtCharacterMaxLevel, _txtResultVerdict and both actors.
        /// </summary>
        public override void Initialization()
        {
            base.Initialization();
            InitializeUI();
            Reset();
        }

        /// <summary>
        /// Updates the result sprites even without a skeleton. With one, it reinitializes the Spine
        /// graphic, plays the result animation once on track 0, and when that animation completes,
        /// switches to the looping variant.
        /// </summary>
        public void SetDataMain(SkeletonDataAsset characterSkillInfo = null, string resultType = default)
        {
            UpdateInfoBoxByResult(resultType);

            if (_spineIcon != null && characterSkillInfo != null)
            {
                _spineIcon.skeletonDataAsset = characterSkillInfo;
                _spineIcon.Initialize(true);

                _spineIcon.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + resultType, false).Complete += (v) =>
                {
                    _spineIcon.AnimationState.SetAnimation(0, SPINE_ANIM_END_GAME_PREFIX + resultType + SPINE_ANIM_LOOP_SUFFIX, true);
                };
            }
        }

        /// <summary>
        /// Returns early when there is no box image. An unrecognized or null result type selects no
        /// sprites, so both images keep their current sprite.
        /// </summary>
        private void UpdateInfoBoxByResult(string resultType)
        {
            if (_imgInfoBox == null) return;
            Sprite titleSprite, verdictSprite;
            switch (resultType)
            {
                case RESULT_TYPE_VICTORY:
                    titleSprite = _spriteInfoBoxVictory;
                    verdictSprite = _spriteInfoBoxVictoryText;
                    break;
                case RESULT_TYPE_DEFEAT:
                    titleSprite = _spriteInfoBoxDefeat;
                    verdictSprite = _spriteInfoBoxDefeatText;
                    break;
                case RESULT_TYPE_TIE:
                    titleSprite = _spriteInfoBoxTie;
                    verdictSprite = _spriteInfoBoxTieText;
                    break;
                default:
                    titleSprite = null;
                    verdictSprite = null;
                    break;
            }
            if (titleSprite != null)
                _imgInfoBox.sprite = titleSprite;
            if (verdictSprite != null)
                _imgOverTitleTxt.sprite = verdictSprite;
        }

        /// <summary>
        /// TriggerLevelUpIfNeeded runs before ApplyTrialRoomOverride. The level-up check therefore
        /// sees the real levels, while the actors and the max-level check get the overridden ones.
        /// </summary>
        public void SetData(string nickName = "", Sprite level = null, Sprite levelafter = null, Sprite icon = null,
            int beforePoint = 0, int afterPoint = 0,
            int beforeCharacterLv = 0, int afterCharacterLv = 0,
            int beforeExp = 0, int afterExp = 0,
            int dailyCharacterExp = 0, int dailyLimitCharacterExp = 0,
            bool isWin = false,
            SkeletonDataAsset characterSkillInfo = null,
            string characterName = "",
            int characterID = 0, string resultType = default,
            float expState = 0, float expBonus = 0, float scoreState = 0, float scoreBonus = 0,
            bool isAwards = false)
        {
            // Resets the panel position each time data is applied.
            _rect.localPosition = new Vector3(0, 25f, 0);

            TriggerLevelUpIfNeeded(beforeCharacterLv, afterCharacterLv, beforeExp, afterExp, characterID);
            ApplyTrialRoomOverride(ref beforeCharacterLv, ref afterCharacterLv, ref beforePoint, ref afterPoint);

            SetSubActorData(
                beforeExp, afterExp, beforeCharacterLv, afterCharacterLv,
                dailyCharacterExp, dailyLimitCharacterExp,
                beforePoint, afterPoint, level, levelafter,
                expState, expBonus, scoreState, scoreBonus, characterID);

            _nickName = nickName;
            _characterID = characterID;
            _characterName = characterName;

            SetDataMain(characterSkillInfo, resultType);

            // Must follow the _characterID assignment above, because CalculateExpBarWidth looks up
            // the max level from it.
            CalculateExpBarWidth(afterCharacterLv, beforeCharacterLv);

            // TableResultInfo may be null, which gives mode 0 and a null player list. If no
            // verdict comes from the players, a negative-battle verdict is tried, but only for
            // card game types 0 or 1 outside friend PK. An empty result is applied as-is, as Reset
            // does.
            var tr = Singleton<GameData>.Inst.TableResultInfo;
            int resultMode = tr?.ResultMode ?? 0;
            var list = tr?.Players;
            string verdict = ResultVerdict.GetByPlayers(resultMode, list);
            if (string.IsNullOrEmpty(verdict) && IsNegativeBattleMatchType())
            {
                if (ResultVerdict.IsNegativeBattleRound(resultMode, list))
                    verdict = ResultVerdict.GetNegativeBattle();
            }
            ResultVerdict.Apply(_txtResultVerdict, verdict);
        }

        /// <summary>
        /// True only for card game type 0 or 1, and never in a friend PK match.
        /// </summary>
        private static bool IsNegativeBattleMatchType()
        {
            if (Singleton<GameData>.Inst.IsFriendPK) return false;
            int cardGameType = Singleton<CacheData>.Inst.GetCardGameType();
            return cardGameType == 0
                || cardGameType == 1;
        }

        /// <summary>
        /// The points title uses localized key "8232" and falls back to the built-in text when that
        /// lookup returns empty. The layout rebuild runs only while the Points node is active in
        /// the hierarchy, so it is skipped when the trial-room override has hidden it.
        /// </summary>
        public void Refresh()
        {
            if (_txtTitlePoints != null)
            {
                _txtTitlePoints.text = "積分：";
                var str = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8232");
                if (!string.IsNullOrEmpty(str))
                {
                    _txtTitlePoints.text = str;
                }
            }
            if (!string.IsNullOrEmpty(_nickName))
            {
                _txtNickName.text = _nickName;
            }

            if (_objPoints != null && _objPoints.activeInHierarchy)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_objPoints.GetComponent<RectTransform>());
            }
        }

        public void SetCallback()
        {
            _runPointActionActor.PointFinishCallback = PointFinishCallback;
            _runExpActionActor.ExpFinishCallback = ExpFinishCallback;
        }

        /// <summary>
        /// Reset runs only when the max-level node was found, which also means Initialization has
        /// run.
        /// </summary>
        public override void ResetModule()
        {
            if (_txtCharacterMaxLevel != null)
            {
                Reset();
            }
            base.ResetModule();
        }

        /// <summary>
        /// Clears _nickName, so a later Refresh leaves the nickname label text untouched. It also
        /// hides the badge, empties the verdict and resets both actors.
        /// </summary>
        public void Reset()
        {
            _nickName = "";
            _txtCharacterMaxLevel.SetActive(false);
            ResultVerdict.Apply(_txtResultVerdict, string.Empty);
            _runExpActionActor.Reset();
            _runPointActionActor.Reset();
        }

        /// <summary>
        /// Looks up each child by name through Utilities.Select with the module's NodeCache.
        /// </summary>
        private void InitializeUI()
        {
            _objPoints = Utilities.Select(NodeCache, transform, "Points");
            _txtNickName = Utilities.Select(NodeCache, transform, "txt_NickName").GetComponent<Text>();
            _txtCharacterUser = Utilities.Select(NodeCache, transform, "txt_CharacterUser")?.GetComponent<Image>();
            _txtCharacterUserRect = _txtCharacterUser?.GetComponent<RectTransform>();
            _txtCharacterMaxLevel = Utilities.Select(NodeCache, transform, "txt_CharacterMaxLevel");
            _txtTitlePoints = Utilities.Select(NodeCache, transform, "txt_TitlePoints")?.GetComponent<Text>();
            _txtResultVerdict = Utilities.Select(NodeCache, transform, "txt_ResultVerdict")?.GetComponent<Text>();
        }

        private void SetSubActorData(int beforeExp, int afterExp, int beforeCharacterLv, int afterCharacterLv,
            int dailyCharacterExp, int dailyLimitCharacterExp, int beforePoint, int afterPoint,
            Sprite level, Sprite levelafter, float expState, float expBonus, float scoreState, float scoreBonus, int characterID)
        {
            _runExpActionActor.SetData(beforeExp, afterExp, beforeCharacterLv, afterCharacterLv, dailyCharacterExp, dailyLimitCharacterExp, expState, expBonus, characterID);
            _runPointActionActor.SetData(beforePoint, afterPoint, level, levelafter, scoreState, scoreBonus);
        }

        /// <summary>
        /// Acts only when the level rises, for example 4 to 5. It passes CloneCharacterLevelUp a
        /// callback that sends SetCharacterLevelUpData with the captured before/after levels and
        /// exp.
        /// </summary>
        private void TriggerLevelUpIfNeeded(int beforeCharacterLv, int afterCharacterLv, int beforeExp, int afterExp, int characterID)
        {
            if (afterCharacterLv > beforeCharacterLv)
            {
                var levelUpDataInfo = new CharacterLevelUpDataInfo
                {
                    BeforeLv = beforeCharacterLv,
                    BeforeExp = beforeExp,
                    AfterLv = afterCharacterLv,
                    AfterExp = afterExp
                };

                Singleton<BaseCreate>.Inst.CloneCharacterLevelUp(() => CharacterLevelUpEvent.Trigger(CharacterLevelUpEventType.SetCharacterLevelUpData, levelUpDataInfo));
            }
        }

        // 試煉賽 (CardGameType == 2) 強制等級 Lv.12 且不發獎（積分為 0）
        private void ApplyTrialRoomOverride(ref int beforeCharacterLv, ref int afterCharacterLv, ref int beforePoint, ref int afterPoint)
        {
            // The values are passed by ref, so the caller's locals change. Hiding _objPoints here
            // also makes Refresh skip its layout rebuild.
            if (Singleton<CacheData>.Inst.GetCardGameType() == 2)
            {
                beforeCharacterLv = TRIAL_FORCED_LEVEL;
                afterCharacterLv  = TRIAL_FORCED_LEVEL;
                beforePoint       = 0;
                afterPoint        = 0;
                _objPoints.SetActive(false);
            }
            else
            {
                _objPoints.SetActive(true);
            }
        }

        /// <summary>
        /// Only toggles the max-level badge. For example, if the max is 30, then 30→30 shows it and
        /// 29→30 keeps it hidden. When _characterID is 0, the user player's character ID is used
        /// for the lookup.
        /// </summary>
        private void CalculateExpBarWidth(int afterCharacterLv, int beforeCharacterLv)
        {
            _txtCharacterMaxLevel.SetActive(false);

            var maxLv = Singleton<CharacterLevelTable>.Inst.FindMaxLevel(_characterID != 0 ? _characterID : Singleton<GameData>.Inst.UserPlayerData.CharacterID);
            if (beforeCharacterLv == maxLv && afterCharacterLv == maxLv)
            {
                _txtCharacterMaxLevel.SetActive(true);
            }
        }
    }
}
