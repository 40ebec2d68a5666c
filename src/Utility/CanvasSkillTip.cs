/*
 * Shows a skill tip for a card after it has stayed the only selected card for a set delay.
 * Gameplay selection events and the long-press tutorial step both go to OnSelect. For exactly one
 * position, OnSelect stores it, fetches that card's CardActor from CanvasUserCardPool and restarts
 * a CharacterCountDown; any other count stops the countdown and hides the canvas. When the
 * countdown completes, CountDownEnd works out the skill level, loads skill data and localized
 * text, fills SkillTipItem, places it and shows the canvas. Table result or init, stun or sleep on
 * the local user, and a set EnterRecord flag all hide the tip.
 */
using System.Collections.Generic;
using QUAMEDOR;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility.Event;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 技能提示畫面
    /// </summary>
    public class CanvasSkillTip : BaseUIController, IEventListener<GameEvent>, IEventListener<BaseTutorialEvent>, IEventListener<GameCharacter.GameCharacterEvent>
    {
        // Node name keys for cached lookup
        private const string SKILL_TIP_ITEM_KEY = "SkillTipItem";
        private const string COUNT_DOWN_KEY = "CountDown";

        // Skill tip localization format: {0} skill ID, {1} skill level
        private const string SKILL_TIP_LOC_FORMAT = "SKILL_{0}_{1}_SHORT";

        // Placeholder in localization text to replace with cast time info
        private const string SKILL_TIP_TIME_PLACEHOLDER = "{#T}";

        // Instant cast loc key
        private const string LOC_INSTANT = "94";

        // Cast time prefix loc key
        private const string LOC_CAST_TIME_PREFIX = "324";

        // Default skill level when no level data is available
        private const int DEFAULT_SKILL_LEVEL = 10;

        // Tutorial locked skill level
        private const int TUTORIAL_SKILL_LEVEL = 1;

        // Cast time stored in milliseconds, divide by 1000 to display seconds
        private const float CAST_TIME_MS_TO_SECONDS = 1000f;

        // Stun/Sleep event target for local user
        private const string USER_TARGET = "1p";

        //通用元件
        private SkillTipItem _tipItem;
        /// <summary>
        /// Supplies the delay before the tip appears; its completion event is wired to CountDownEnd
        /// in Initialize.
        /// </summary>
        private CharacterCountDown _countDown;
        /// <summary>
        /// Card resolved when the selection happens and read again when the countdown ends, so a
        /// newer single selection replaces it before the tip shows.
        /// </summary>
        private CardActor _cardActor;
        /// <summary>
        /// Board position of the single selected card, later passed to SkillTipItem.SetPosition to
        /// choose the horizontal offset.
        /// </summary>
        private int _index;

        public override void Initialize(InitializeArgs args)
        {
            base.Initialize(args);

            // The tip item and countdown come from child nodes found by their name keys, so those
            // nodes must exist under this transform.
            _tipItem = Utilities.Select(RootTransformCache, transform, SKILL_TIP_ITEM_KEY).GetComponent<SkillTipItem>();

            GameObject countDownObj = Utilities.Select(RootTransformCache, transform, COUNT_DOWN_KEY);
            // The Character component on the countdown object is initialized before the
            // CharacterCountDown taken from the same object.
            countDownObj.GetComponent<Character>().Initialization();
            _countDown = countDownObj.GetComponent<CharacterCountDown>();

            //初始化元件
            _tipItem.Initialization();
            // After both parts are initialized, the countdown's completion is hooked to
            // CountDownEnd and the canvas starts hidden.
            _countDown.Initialization();

            //事件註冊
            _countDown.CountdownCompleteEvent.AddListener(CountDownEnd);

            //一開始就關閉画面
            HideCanvas();
        }

        public void OnEventTrigger(BaseTutorialEvent events)
        {
            // While EnterRecord is set, tutorial events only hide the canvas and do nothing else.
            if (CacheData.Inst.EnterRecord)
            {
                HideCanvas();
                return;
            }
            // Only the long-press tutorial step can open a tip, and its SelectCard list follows
            // the same single-card rule as gameplay.
            if (events.Type == BaseTutorialType.BattleTutorialLongPress)
            {
                OnSelect(events.SelectCard);
            }
        }
        public void OnEventTrigger(GameEvent events)
        {
            //重返時候會發生問題，所以先把它關起來在做後續事件偵聽
            if (CacheData.Inst.EnterRecord)
            {
                HideCanvas();
                return;
            }

            switch (events.Type)
            {
                case GameEventType.UserSelectCard:
                    OnSelect(events.UserSelectCard.PosIDs);
                    break;
                case GameEventType.UserUnselectCard:
                    var normal = events.UserUnselectCard;
                    // Unselecting passes the positions still selected, so the tip restarts when
                    // exactly one card remains; a null list leaves the current countdown and
                    // canvas as they are.
                    if (normal.PosIDs != null)
                        OnSelect(normal.PosIDs);
                    break;
                // A confirmed cancel passes an empty list, which OnSelect treats as a clear: stop
                // the countdown and hide.
                case GameEventType.UserCancelSelect:
                    //條列式，OnSelect是清空的意思，參考Logic SystemUserCancel::InternalExecute
                    if(events.UserCancelSelect.IsOk)
                        OnSelect(new List<int>());
                    break;
                //條列式，Logic Reset有兩個用法，所以再偵聽一次
                case GameEventType.TableResult://SystemReset
                // Both cases stop the countdown before hiding, so CountDownEnd cannot fire
                // afterwards and reopen the tip.
                case GameEventType.TableInit://SystemGameInit
                    _countDown.StopCountdown();
                    HideCanvas();
                    break;
                // Selection errors leave the tip in its current state.
                case GameEventType.UserSelectCardError:
                    break;
            }
        }
        public void OnEventTrigger(GameCharacter.GameCharacterEvent events)
        {
            switch (events.Type)
            {
                case GameCharacter.GameCharacterEventType.Stun:
                case GameCharacter.GameCharacterEventType.Sleep:
                    // Only a stun or sleep aimed at the local user's target cancels the tip; other
                    // targets are ignored.
                    if (events.Target == USER_TARGET)
                    {
                        _countDown.StopCountdown();
                        HideCanvas();
                    }
                    break;
            }
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<GameEvent>(this);
            EventMGR.Subscribe<BaseTutorialEvent>(this);
            EventMGR.Subscribe<GameCharacter.GameCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            // Removes every completion listener, including the CountDownEnd one added in
            // Initialize, so no tip can show again until Initialize adds it back.
            _countDown.CountdownCompleteEvent.RemoveAllListeners();
            EventMGR.UnSubscribe<GameEvent>(this);
            EventMGR.UnSubscribe<BaseTutorialEvent>(this);
            EventMGR.UnSubscribe<GameCharacter.GameCharacterEvent>(this);
        }

        /// <summary>
        /// 選牌觸發事件
        /// </summary>
        /// <param name="posIds">位置列表，指依據選牌數量清空或使用倒數計時</param>
        private void OnSelect(List<int> posIds)
        {
            // Example: [5] stores 5, fetches that card and restarts the countdown, while [] or [2,
            // 5] stops the countdown and hides the canvas.
            if (posIds.Count == 1)
            {
                _index = posIds[0];
                GetCardActor(_index);
                StartCountDown();
            }
            else
            {
                _countDown.StopCountdown();
                HideCanvas();
            }
        }

        /// <summary>
        /// 開始倒數
        /// </summary>
        private void StartCountDown()
        {
            // Each run counts from GameData.Inst.tipDuration down to 0, and the reset comes before
            // the start so that every new single selection begins a fresh run.
            _countDown.CountdownFrom = GameData.Inst.tipDuration;
            _countDown.CountdownTo = 0F;
            _countDown.ResetCountdown();
            _countDown.StartCountdown();
        }

        /// <summary>
        /// 取得選牌資訊
        /// </summary>
        /// <param name="pos"></param>
        private void GetCardActor(int pos)
        {
            // The result may be null, and CountDownEnd checks for that before using it.
            _cardActor = GameNormal.GameNormalServiceLocator.Inst.GetService<CanvasUserCardPool>().GetCardSkillInfo(pos);
        }

        /// <summary>
        /// 倒數結束顯示Tip卡
        /// </summary>
        private void CountDownEnd()
        {
            // When the card or its card data is missing at the moment the countdown ends, the
            // canvas hides instead of showing.
            if (_cardActor == null || _cardActor.CardInfoData == null)
            {
                HideCanvas();
                return;
            }

            int skillID = _cardActor.CardInfoData.SkillID;
            int skillLevel = GetSkillLevel(skillID);
            // The exact level entry is tried first, then the entry found by ID alone; the tip is
            // skipped only when both lookups return null.
            SkillClass skillData = SkillTable.Inst.FindDataByIDLevel(skillID, skillLevel)
                                ?? SkillTable.Inst.FindDataByID(skillID);
            if (skillData == null)
            {
                HideCanvas();
                return;
            }

            // The key combines ID and level, so skill 1203 at level 10 gives SKILL_1203_10_SHORT.
            string contentText = LocalizationMGR.Inst.GetLocalizedString(string.Format(SKILL_TIP_LOC_FORMAT, skillID, skillLevel));
            if (contentText != null && contentText.Contains(SKILL_TIP_TIME_PLACEHOLDER))
            {
                // CAST_TIME is in milliseconds: 1500 becomes 1.5 seconds and is formatted with the
                // cast-time prefix key, while 0 puts the localized instant text in place of the
                // placeholder.
                float castTimeSeconds = skillData.CAST_TIME / CAST_TIME_MS_TO_SECONDS;
                if (castTimeSeconds == 0)
                {
                    contentText = contentText.Replace(SKILL_TIP_TIME_PLACEHOLDER, LocalizationMGR.Inst.GetLocalizedString(LOC_INSTANT));
                }
                else
                {
                    contentText = contentText.Replace(SKILL_TIP_TIME_PLACEHOLDER, SkillTipConverter.FormatTimedPrefix(LOC_CAST_TIME_PREFIX, castTimeSeconds));
                }
            }

            // The name is looked up with the same ID and level used for the text.
            string name = SkillTipTable.Inst.FindName(skillID, skillLevel);
            _tipItem.SetInfo(skillData.SKILL_TYPE, name, skillData.ANTI_BREAK_VALUE, contentText);
            // SetInfo must run first, because SetPosition reads the panel height that SetInfo's
            // layout rebuild brings up to date.
            _tipItem.SetPosition(_index, _cardActor.transform.localPosition);
            ShowCanvas();
        }

        /// <summary>
        /// 取得技能當前等級
        /// </summary>
        /// <param name="skillID">技能ID</param>
        /// <returns>當前等級(1~10)</returns>
        private int GetSkillLevel(int skillID)
        {
            // Order of precedence: the tutorial forces level 1 and game type 2 forces level 10.
            // Otherwise the player's own level for the skill is used, falling back to 10 when the
            // skill object, its list or the matching entry is missing.
            if (TutorialData.Inst.IsTutorial)
            {
                return TUTORIAL_SKILL_LEVEL;
            }

            int gameType = CacheData.Inst.GetCardGameType();
            if (gameType == 2)
            {
                return DEFAULT_SKILL_LEVEL;
            }
            else
            {
                var skillObj = CacheData.Inst.GetSkillObj(GameData.Inst.UserPlayerData.CharacterID);
                if (skillObj == null || skillObj.Datas == null)
                {
                    return DEFAULT_SKILL_LEVEL;
                }

                // Find returns the first entry with this ID, so any later duplicates are ignored.
                var info = skillObj.Datas.Find(x => x.ID == skillID);
                if (info == null)
                {
                    return DEFAULT_SKILL_LEVEL;
                }

                return info.Level;
            }
        }
    }
}
