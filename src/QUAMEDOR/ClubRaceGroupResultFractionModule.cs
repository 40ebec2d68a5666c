/*
 * Drives the end-of-match panel for a club race group result by swapping the info box and title
 * sprites by result type, resizing the background rect, binding up to three Spine character icons
 * and passing points to a point-counter actor. Initialization() finds child nodes, snapshots the
 * background's design size and calls Reset(), so it must run before SetData or
 * SetOverBackgroundExtraHeight, which both read that snapshot. SetData fills the view, Refresh
 * writes the title and nickname text afterwards, and SetCallback hands the finish callbacks to the
 * point and exp actors. The two event structs broadcast tie and victory notices through EventMGR.
 */
using System.Collections.Generic;
using Spine.Unity;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace QUAMEDOR
{
    /// <summary>
    /// 團體賽結算圖片動畫
    /// </summary>
    public class ClubRaceGroupResultFractionModule : CharacterModule
    {
        /// <summary>
        /// Result keys matched against the resultType argument; the same string is also appended to
        /// the Spine animation names in SetData.
        /// </summary>
        private const string RESULT_TYPE_VICTORY = "victory";
        private const string RESULT_TYPE_DEFEAT = "defeat";
        private const string RESULT_TYPE_TIE = "tie";

        /// <summary>OverBackground 的 Image 元件（結算框底色的 Image）</summary>
        [Header("結算框底色：依結果切換 sprite，未設則保持原圖")] [SerializeField] private Image _imgInfoBox;
        [SerializeField] private Image _imgOverTitleTxt;
        /// <summary>
        /// Box sprites per result; a null slot leaves the Image's current sprite in place, see
        /// UpdateInfoBoxByResult.
        /// </summary>
        [SerializeField] private Sprite _spriteInfoBoxVictory;
        [SerializeField] private Sprite _spriteInfoBoxDefeat;
        [SerializeField] private Sprite _spriteInfoBoxTie;
        /// <summary>
        /// Title-text sprites per result, written to _imgOverTitleTxt under the same null-slot
        /// rule.
        /// </summary>
        [SerializeField] private Sprite _spriteInfoBoxVictoryText;
        [SerializeField] private Sprite _spriteInfoBoxDefeatText;
        [SerializeField] private Sprite _spriteInfoBoxTieText;

        /// <summary>前景 OverBackground 的 CanvasGroup（均由父節點管理 alpha）</summary>
        public CanvasGroup canvasGroup;
        /// <summary>滑入積分列的 CanvasGroup</summary>
        public CanvasGroup canvasGroup2;
        /// <summary>滑入次數列的 CanvasGroup</summary>
        public CanvasGroup canvasGroup3;

        #region 物件

        private GameObject _objPoints;
        private GameObject _objPointLevel;
        private GameObject _objInfoBox;
        private RectTransform _rectNickNameBG;
        public SpriteAtlas spriteAtlas_CharacterName;
        private Text _txtNickName;
        private Text _txtTitlePoints;
        public RunPointActionActor runPointActionActor;
        public RunExpActionActor runExpActionActor;

        private Image _txtCharacterUser;
        private GameObject txt_CharacterMaxLevel;
        public SkeletonGraphic spine_Icon0;
        public SkeletonGraphic spine_Icon1;
        public SkeletonGraphic spine_Icon2;

        #endregion

        #region 變數

        /// <summary>暱稱</summary>
        private string _nickName;
        /// <summary>角色 GD ID</summary>
        private int _characterID;
        /// <summary>角色名稱</summary>
        private string _characterName;
        /// <summary>1.點數動畫播完 callback</summary>
        public System.Action pointFinishCallback;
        /// <summary>2.經驗值動畫播完 callback</summary>
        public System.Action expFinishCallback;
        /// <summary>OverBackground 的 RectTransform（依額外高度調整尺寸與位置）</summary>
        [SerializeField] private RectTransform _rect;

        /// <summary>BG 基準 Y 位置</summary>
        private const float RectPositionY = 25f;
        /// <summary>OverBackground 原始 sizeDelta（設計值）</summary>
        private Vector2 _rectBaseSize;
        /// <summary>額外高度（透過 SetOverBackgroundExtraHeight 注入）</summary>
        private float _rectExtraHeight;

        #endregion

        #region 屬性

        /// <summary>暱稱列自身 RectTransform</summary>
        public RectTransform NickNameRect => _rectNickNameBG;
        /// <summary>OverBackground 自身未擴展前的 sizeDelta.y（部件排版底線）</summary>
        public float OverBackgroundBaseHeight => _rectBaseSize.y;

        #endregion

        #region 方法

        /// <summary>初始化 UI 物件參照</summary>
        public override void Initialization()
        {
            // Order matters: InitializeUI must assign txt_CharacterMaxLevel before Reset()
            // dereferences it.
            base.Initialization();
            InitializeUI();
            Reset();
        }

        /// <summary>設置暱稱、等級、頭像、積分資料</summary>
        public void SetData(
            string nickName = "",
            Sprite level = null,
            Sprite levelafter = null,
            Sprite icon = null,
            int beforePoint = 0,
            int afterPoint = 0,
            bool isWin = false,
            List<SkeletonDataAsset> characterSkillInfos = null,
            string characterName = "",
            int characterID = 0,
            string resultType = null,
            float expBonus = 0,
            float scoreState = 0,
            float scoreBonus = 0,
            bool isAwards = false)
        {
            // Sprite swap and rect sizing run before the early return below, so FriendPK and Story
            // matches still get the result-specific box and the current extra height.
            UpdateInfoBoxByResult(resultType);
            ApplyOverBackgroundRect();

            // FriendPk、Story 則不顯示積分列
            if (Singleton<GameData>.Inst.IsFriendPK || Singleton<CacheData>.Inst.GetCardGameType() == (int)CardGameTypeEnum.Story || Singleton<CacheData>.Inst.GetCardGameType() == (int)CardGameTypeEnum.Story41)
            {
                // Leaving here skips the point actor, the nickname store and the Spine icons, so a
                // later Refresh keeps whatever nickname was stored before, which is empty after
                // Reset.
                return;
            }

            // 積分數值套用
            runPointActionActor.SetData(afterPoint, afterPoint, null, null, scoreState, 0f);

            // ClubRace (GroupType=2) 不顯示積分
            if (Singleton<CacheData>.Inst.GetCardGameType() == (int)CardGameTypeEnum.ClubRace)
            {
                beforePoint = 0;
                afterPoint = 0;
            }

            _nickName = nickName;
            _characterID = characterID;
            _characterName = characterName;

            // Each assigned icon reads its own slot of characterSkillInfos (index 0, 1 or 2),
            // plays the one-shot end_game_screen_ clip for resultType on track 0, and its Complete
            // handler switches the same track to the looping _loop variant; for resultType victory
            // that is end_game_screen_victory followed by end_game_screen_victory_loop.
            if (spine_Icon0 != null)
            {
                spine_Icon0.skeletonDataAsset = characterSkillInfos[0];
                // Initialize(true) rebuilds the skeleton from the newly assigned data asset, so
                // the AnimationState used next belongs to that asset.
                spine_Icon0.Initialize(true);
                spine_Icon0.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += _v => { spine_Icon0.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true); };
            }
            if (spine_Icon1 != null)
            {
                spine_Icon1.skeletonDataAsset = characterSkillInfos[1];
                spine_Icon1.Initialize(true);
                spine_Icon1.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += _v => { spine_Icon1.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true); };
            }
            if (spine_Icon2 != null)
            {
                spine_Icon2.skeletonDataAsset = characterSkillInfos[2];
                spine_Icon2.Initialize(true);
                spine_Icon2.AnimationState.SetAnimation(0, "end_game_screen_" + resultType, false).Complete += _v => { spine_Icon2.AnimationState.SetAnimation(0, "end_game_screen_" + resultType + "_loop", true); };
            }

            // The max-level label, the points block and the optional level and info-box nodes are
            // hidden here; because _objPoints ends inactive, Refresh then skips its layout
            // rebuild.
            txt_CharacterMaxLevel.SetActive(false);
            _objPoints.SetActive(false);
            _objPointLevel?.SetActive(false);
            _objInfoBox?.SetActive(false);
            if (_rectNickNameBG != null)
            {
                // Only the x of the nickname row is reset to 0; its y stays as laid out.
                _rectNickNameBG.anchoredPosition = new Vector2(0, _rectNickNameBG.anchoredPosition.y);
            }
        }

        /// <summary>更新積分標題與暱稱文字，並重建積分列排版</summary>
        public void Refresh()
        {
            if (_txtTitlePoints != null)
            {
                // Fallback title text, replaced when the localization lookup for key 8232 returns
                // a non-empty string.
                _txtTitlePoints.text = $"積分：";

                var localizedStr = MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString("8232");
                if (!string.IsNullOrEmpty(localizedStr))
                {
                    _txtTitlePoints.text = localizedStr;
                }
            }
            // A null or empty stored nickname leaves the Text unchanged, so a Refresh after Reset
            // or after the early return in SetData keeps the text already shown.
            if (_nickName != null && _nickName != "")
            {
                _txtNickName.text = $"{_nickName}";
            }
            // Forces the points row's layout groups to recompute at once; activeInHierarchy also
            // requires every parent to be active.
            if (_objPoints != null && _objPoints.activeInHierarchy)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_objPoints.GetComponent<RectTransform>());
            }
        }

        /// <summary>重置模組狀態</summary>
        public override void ResetModule()
        {
            // txt_CharacterMaxLevel is only assigned by InitializeUI, so this guard skips Reset(),
            // which dereferences it, until InitializeUI has found that node.
            if (txt_CharacterMaxLevel != null)
                Reset();
            base.ResetModule();
        }

        /// <summary>設置 OverBackground 額外高度（負值視為 0）並重新套用尺寸與位置</summary>
        public void SetOverBackgroundExtraHeight(float extra)
        {
            // Negative input clamps to 0, e.g. -30 stores 0 and the rect returns to its design
            // size.
            _rectExtraHeight = Mathf.Max(0f, extra);
            ApplyOverBackgroundRect();
        }

        /// <summary>設置積分動畫播完 callback</summary>
        public void SetCallback()
        {
            // The delegates are copied as they are now; assigning pointFinishCallback or
            // expFinishCallback later does not reach the actors until SetCallback is called again.
            runPointActionActor.PointFinishCallback = pointFinishCallback;
            runExpActionActor.ExpFinishCallback = expFinishCallback;
        }

        /// <summary>重置所有物件與 CanvasGroup 狀態</summary>
        public void Reset()
        {
            // All three canvas groups become fully transparent, so the panel stays invisible until
            // something raises their alpha again.
            canvasGroup.alpha = 0;
            canvasGroup2.alpha = 0;
            canvasGroup3.alpha = 0;
            // Clearing the nickname makes Refresh skip writing txt_NickName until SetData stores a
            // new one.
            _nickName = "";
            txt_CharacterMaxLevel.SetActive(false);
            runExpActionActor.Reset();
            runPointActionActor.Reset();
        }

        private void InitializeUI()
        {
            // 1. 積分區塊
            _objPoints = Utilities.Select(NodeCache, transform, "Points");
            _objPointLevel = Utilities.Select(NodeCache, transform, "img_PointLevel");
            _objInfoBox = Utilities.Select(NodeCache, transform, "img_infoBox");
            // img_NickNameBG is optional; without it _rectNickNameBG stays null, NickNameRect
            // returns null and SetData skips the x reset.
            var nickNameBG = Utilities.Select(NodeCache, transform, "img_NickNameBG");
            if (nickNameBG != null)
            {
                _rectNickNameBG = nickNameBG.GetComponent<RectTransform>();
            }
            _txtNickName = Utilities.Select(NodeCache, transform, "txt_NickName").GetComponent<Text>();
            _txtTitlePoints = Utilities.Select(NodeCache, transform, "txt_TitlePoints")?.GetComponent<Text>();

            // 2. 團體賽
            _txtCharacterUser = Utilities.Select(NodeCache, transform, "txt_CharacterUser")?.GetComponent<Image>();
            txt_CharacterMaxLevel = Utilities.Select(NodeCache, transform, "txt_CharacterMaxLevel");

            // 快照 RectTransform 設計尺寸
            if (_rect != null)
                _rectBaseSize = _rect.sizeDelta;
        }

        /// <summary>
        /// 套用 RectTransform 的尺寸與位置：
        /// sizeDelta.y 為基礎高度加上額外高度，
        /// localPosition.y 為基準位置減去依 pivot 換算的額外高度。
        /// </summary>
        private void ApplyOverBackgroundRect()
        {
            // With no rect assigned, both the extra height and the base size are ignored.
            if (_rect == null)
            {
                return;
            }

            // Worked example: base (600, 400), extra 100 and pivot.y 0.5 give sizeDelta (600, 500)
            // and y = 25 - 100 * 0.5 = -25; the pivot moves down by the share of the extra height
            // above it, so the top edge stays where it was at extra 0 (25 + 0.5 * 400 = 225
            // before, -25 + 0.5 * 500 = 225 after) and all growth goes downward.
            _rect.sizeDelta = new Vector2(_rectBaseSize.x, _rectBaseSize.y + _rectExtraHeight);
            _rect.localPosition = new Vector3(0f, RectPositionY - (_rectExtraHeight * (1f - _rect.pivot.y)), 0f);
        }

        /// <summary>
        /// 依結果切換結算框與結果文字 sprite。
        /// 若未設置對應 sprite（null），保持欄位原本的圖，避免覆蓋預設設定。
        /// </summary>
        private void UpdateInfoBoxByResult(string resultType)
        {
            if (_imgInfoBox == null)
            {
                return;
            }

            // A null resultType or any other string maps to null, which keeps the current sprite.
            var sprite = resultType switch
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

            var spriteInfoBoxText = resultType switch
            {
                RESULT_TYPE_VICTORY => _spriteInfoBoxVictoryText,
                RESULT_TYPE_DEFEAT => _spriteInfoBoxDefeatText,
                RESULT_TYPE_TIE => _spriteInfoBoxTieText,
                _ => null
            };
            if (spriteInfoBoxText != null)
            {
                _imgOverTitleTxt.sprite = spriteInfoBoxText;
            }
        }

        #endregion
    }

    /// <summary>
    /// Tie notice; Trigger reuses the private static instance and never writes Awards, so Awards
    /// stays at its default null in every notice it sends.
    /// </summary>
    public struct ClubRaceGroupTieEvent
    {
        public ClubRaceGroupTieEventType Type;
        public Player PlayerResult;
        /// <summary>新獎勵結構（ResultAward 清單，依 AwardType 分類顯示）</summary>
        public List<ResultAward> Awards;
        private static ClubRaceGroupTieEvent _event;
        /// <summary>觸發平手事件，攜帶玩家結算資料</summary>
        public static void Trigger(ClubRaceGroupTieEventType type, Player playerResult = null)
        {
            // Type and PlayerResult overwrite the previous call's values; the struct is passed by
            // value, so SendNotify gets a copy of the fields as they are at this moment.
            _event.Type = type;
            _event.PlayerResult = playerResult;
            EventMGR.SendNotify(_event);
        }

    }

    /// <summary>
    /// Victory notice, built the same way as the tie notice but also carrying the award list.
    /// </summary>
    public struct ClubRaceGroupVictoryEvent
    {
        public ClubRaceGroupVictoryEventType Type;
        public Player PlayerResult;
        /// <summary>新獎勵結構（ResultAward 清單，依 AwardType 分類顯示）</summary>
        public List<ResultAward> Awards;
        private static ClubRaceGroupVictoryEvent _event;
        /// <summary>觸發勝利事件，攜帶玩家結算資料（含新獎勵結構 Awards）</summary>
        public static void Trigger(ClubRaceGroupVictoryEventType type, Player playerResult = null, List<ResultAward> awards = null)
        {
            _event.Type = type;
            _event.PlayerResult = playerResult;
            // Awards is written on every call, so a call without awards sends null rather than the
            // previous call's list.
            _event.Awards = awards;
            EventMGR.SendNotify(_event);
        }

    }
}
