/*
 * Presents the middle layer of a two-sided (1p and 2p) character display by reacting to skill,
 * character, time-scale, vibration and match events raised elsewhere. Each side keeps a state
 * string, a deferred daze or sleep, the casting and release IDs, and at most one queued action,
 * and nearly every change goes through SetState, which resets the cast and action actors and
 * drives the idle actor's animation. Loading starts with an InitIdle event: CloneIdle creates the
 * idle actor and runs a coroutine that instantiates one casting actor, one action actor and a
 * batch of skill actors, then enters Start after a 500 ms delay, or Idle straight away on
 * reconnect. Release and casting events pick a free skill actor and start the cast and action
 * actors. For 2p in a club boss battle, an action that arrives while the action actor is busy is
 * queued and replayed from the actor's completion callback.
 */
using Cysharp.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 角色技能演出 --> 中層 (Middle)
    /// <para>本層使用 Casting、Action 與 Skill 節點，依 Spine 動畫流程切換 Idle、Casting、Skill、Shield</para>
    /// </summary>
    public class CanvasSkillLayerMiddle : BaseUIController,
        IEventListener<CharacterSkillEvent>,
        IEventListener<GameCharacter.GameCharacterEvent>,
        IEventListener<TimeScaleEvent>,
        IEventListener<VibrationEvent>,
        IEventListener<FightMatchCharacterEvent>
    {
        #region Variable

        /// <summary>
        /// Targets are compared as exact strings. Some handlers send every non-"1p" target to the
        /// 2p fields through an else branch; the Idle, CastingOff, Sleep and LoadPrefab paths test
        /// for "2p" explicitly.
        /// </summary>
        private const string Target1P = "1p";
        private const string Target2P = "2p";
        private const string LayerName = "middle";

        /// <summary>
        /// These names are the values held by _state1p, _state2p and the deferred fields. In
        /// SetState only Start, Idle, Hit, Daze, Sleep, Tie, Win and Lose play an animation;
        /// CastingSkill and ReleaseSkill assign Casting, ReleaseSkill and ReleaseShield directly.
        /// </summary>
        private const string StateIdle = "Idle";
        private const string StateCasting = "Casting";
        private const string StateDaze = "daze";
        private const string StateSleep = "sleep";
        private const string StateReleaseSkill = "ReleaseSkill";
        private const string StateReleaseShield = "ReleaseShield";
        private const string StateStart = "start";
        private const string StateHit = "hit";
        private const string StateWin = "win";
        private const string StateTie = "tie";
        private const string StateLose = "lose";

        /// <summary>技能節點固定插在第十一個兄弟位置</summary>
        private const int SkillSiblingIndex = 10;
        /// <summary>節點載入完成後，延遲多久再進入 Start</summary>
        private const int CloneIdleDelayMs = 500;

        /// <summary>
        /// Current middle-layer state for each side. It starts at Idle, returns to Idle on
        /// OnMatchOutEffect, and is what the Idle-event switch and OnActionActComplete branch on.
        /// </summary>
        private string _state1p = StateIdle;
        private string _state2p = StateIdle;

        /// <summary>
        /// Deferred state for each side; an empty string means none. Daze or Sleep is stored here
        /// instead of played during an uninterruptible cast, and Sleep also during ReleaseSkill.
        /// CastingOff or the release's Idle event applies it later and clears it.
        /// </summary>
        private string _keepState1p = "";
        private string _keepState2p = "";

        /// <summary>
        /// Per-side roots found by name in InitializeUI. The instantiated actors are parented under
        /// them, and the time-scale and clearing loops walk their children.
        /// </summary>
        private RectTransform _rectIdle1p;
        private RectTransform _rectIdle2p;
        private RectTransform _rectSkill1p;
        private RectTransform _rectSkill2p;

        /// <summary>
        /// One idle actor per side, created by CloneIdle only while this field is null. SetState
        /// re-activates and animates it, CastingSkill and ReleaseSkill hide it, and
        /// OnMatchOutEffect destroys it so the next InitIdle builds a new one.
        /// </summary>
        private CustomizationDefaultActor _spineIdle1p;
        private CustomizationDefaultActor _spineIdle2p;

        /// <summary>
        /// Filled by the load coroutines with SkillCloneCount clones per side. ReleaseSkill takes
        /// the first clone with a matching skill ID that is not playing. ClearAll swaps in new
        /// empty lists rather than clearing these ones.
        /// </summary>
        private List<CustomizationActor> _skillActor1p = new List<CustomizationActor>();
        private List<CustomizationActor> _skillActor2p = new List<CustomizationActor>();

        /// <summary>
        /// Set true by ReleaseSkill for shield skill types and reset to false whenever SetState
        /// reaches Idle or the match-out event fires.
        /// </summary>
        private bool _isShield1p = false;
        private bool _isShield2p = false;

        /// <summary>
        /// Resolved once in InitializeUI from the ScaledContentWrapper node; the vibration handler
        /// calls it directly.
        /// </summary>
        private CanvasVibration _canvasVibration = null;

        private RectTransform _rectCast2p = null;
        private RectTransform _rectCast1p = null;

        private RectTransform _rectAction2p = null;
        private RectTransform _rectAction1p = null;

        /// <summary>
        /// Release ID of the latest ReleaseSkill per side. While in ReleaseShield, only an Idle
        /// event carrying this same ID can end the shield, so an Idle belonging to an earlier
        /// release is ignored.
        /// </summary>
        private int _releaseId1p = 0;
        private int _releaseId2p = 0;

        /// <summary>
        /// Skill currently being cast, with 0 meaning none. CastingSkill sets it; CastingOff,
        /// ReleaseSkill, SetState and ClearAll zero it. IsUninterruptibleCasting reads it, and
        /// OnActionActComplete replays a queued cast only while it still equals the queued skill
        /// ID.
        /// </summary>
        private int _castingSkillId1p = 0;
        private int _castingSkillId2p = 0;

        /// <summary>
        /// Taken from the same GameObject in InitializeUI; buff events and the clear paths forward
        /// to it.
        /// </summary>
        CustomizationBuffController _customizationBuffController = null;

        /// <summary>
        /// Single casting and action actors per side, assigned by the load coroutine's callbacks.
        /// Either may stay null if its load fails, so later uses go through ?. or a null check.
        /// </summary>
        private CustomizationActor _castActor1p = null;
        private CustomizationActor _actionActor1p = null;

        private CustomizationActor _castActor2p = null;
        private CustomizationActor _actionActor2p = null;

        /// <summary>
        /// True from StartLoadPrefab until the coroutine has assigned all actors. CloneIdle checks
        /// it so a repeated InitIdle does not start a second load while one is still running.
        /// </summary>
        private bool _isLoading1p = false;
        private bool _isLoading2p = false;

        /// <summary>
        /// At most one queued action per side, and a newer one overwrites an older one. It is only
        /// filled when UseActQueue applies and the action actor is still playing.
        /// </summary>
        private PendingAction _pendingAction1p = null;
        private PendingAction _pendingAction2p = null;
        /// <summary>
        /// End animation remembered when an Idle arrives while the action is busy. A later
        /// SetState(Idle) without its own end animation uses it, and ClearPending drops it.
        /// </summary>
        private string _pendingIdleEndAnimation1p = null;
        private string _pendingIdleEndAnimation2p = null;

        /// <summary>
        /// Snapshot of an action that could not start because the action actor was busy.
        /// OnActionActComplete replays it when the current act ends.
        /// </summary>
        private class PendingAction
        {
            public bool IsRelease;
            public bool IsShield;
            public int SkillID;
            public int ReleaseID;
            /// <summary>
            /// Milliseconds, as passed in with the release event.
            /// </summary>
            public int Duration;
            /// <summary>
            /// Time.time in seconds at the moment of queueing. OnActionActComplete converts the
            /// elapsed time to milliseconds to shorten shield entries.
            /// </summary>
            public float QueuedTime;
        }

        #endregion

        #region MonoBehaviour

        /// <summary>
        /// Only drops the list references; no actor is destroyed here.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            _skillActor1p.Clear();
            _skillActor2p.Clear();
        }

        /// <summary>
        /// The null guard lets ClearAll pass fields whose load never assigned an actor.
        /// </summary>
        private static void DestroyActor(CustomizationActor actor)
        {
            if (actor == null)
            {
                return;
            }
            Object.Destroy(actor.gameObject);
        }

        /// <summary>
        /// 戰鬥比賽物件流程控制的事件
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            // Resets state, deferred, shield and pending data for both sides and removes the idle
            // actors. The cast, action and skill actors and the casting and release IDs are left
            // as they are. The next InitIdle with a prefab creates a new idle actor and runs
            // StartLoadPrefab again.
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    {
                        _state1p = StateIdle;
                        _state2p = StateIdle;
                        _keepState1p = "";
                        _keepState2p = "";
                        _isShield1p = false;
                        _isShield2p = false;
                        _pendingAction1p = null;
                        _pendingAction2p = null;
                        _pendingIdleEndAnimation1p = null;
                        _pendingIdleEndAnimation2p = null;
                        // 回合交替：清掉上回合的閒置演出，讓下回合重新走一次出場
                        if (_spineIdle1p != null)
                        {
                            Object.Destroy(_spineIdle1p.gameObject);
                        }
                        if (_spineIdle2p != null)
                        {
                            Object.Destroy(_spineIdle2p.gameObject);
                        }
                        _spineIdle1p = null;
                        _spineIdle2p = null;
                        break;
                    }
            }
        }

        /// <summary>
        /// 震動 
        /// </summary>
        public void OnEventTrigger(VibrationEvent events)
        {
            // With vibration turned off in the local config, every vibration type is dropped,
            // including hit vibration.
            if (!LocalConfig.Inst.GetData().Vibration)
            {
                return;
            }
            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    {
                        // 長震動(Do)
                        _canvasVibration.DoVibration(events.Time, events.Size);
                        break;
                    }
                case VibrationEventType.PopVibration:
                    {
                        // 前長後短震動(Pop)
                        _canvasVibration.PopVibration(events.Time, events.Size);
                        break;
                    }
                case VibrationEventType.ShortVibration:
                    {
                        // 短震動
                        _canvasVibration.ShortVibration();
                        break;
                    }
                case VibrationEventType.DoHitVibration:
                    {
                        // 長震動(Do)被打
                        _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                        break;
                    }
            }
        }

        /// <summary>
        /// 設定動畫速度
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            // Update and ForceUpdate are handled the same way. Besides the named actors, every
            // CustomizationActor child under the skill and idle roots gets the same scale. This
            // uses the roots directly, so InitializeUI must already have resolved them.
            switch (events.Type)
            {
                case TimeScaleEventType.Update:
                case TimeScaleEventType.ForceUpdate:
                    {
                        _spineIdle1p?.SetAnimationTimeScale(events.TimeScale);
                        _spineIdle2p?.SetAnimationTimeScale(events.TimeScale);

                        _castActor1p?.SetAnimationTimeScale(events.TimeScale);
                        _castActor2p?.SetAnimationTimeScale(events.TimeScale);

                        _actionActor1p?.SetAnimationTimeScale(events.TimeScale);
                        _actionActor2p?.SetAnimationTimeScale(events.TimeScale);

                        for (int i = 0; i < _rectSkill1p.childCount; i++)
                        {
                            _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                        }

                        for (int i = 0; i < _rectSkill2p.childCount; i++)
                        {
                            _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                        }

                        for (int i = 0; i < _rectIdle1p.childCount; i++)
                        {
                            _rectIdle1p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                        }

                        for (int i = 0; i < _rectIdle2p.childCount; i++)
                        {
                            _rectIdle2p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// 角色控制
        /// </summary>
        public void OnEventTrigger(GameCharacter.GameCharacterEvent events)
        {
            // Neither case changes the current state or animation; they only cancel a deferred
            // state.
            switch (events.Type)
            {
                case GameCharacter.GameCharacterEventType.ResetStun:
                    {
                        // A reset stun clears only a deferred daze, so a deferred sleep survives.
                        if (events.Target == Target1P && _keepState1p == StateDaze)
                        {
                            _keepState1p = "";
                        }
                        if (events.Target == Target2P && _keepState2p == StateDaze)
                        {
                            _keepState2p = "";
                        }
                        break;
                    }
                // A reset sleep clears whatever is deferred, and any target other than 1p clears
                // the 2p slot.
                case GameCharacter.GameCharacterEventType.ResetSleep:
                    {
                        if (events.Target == Target1P)
                        {
                            _keepState1p = "";
                        }
                        else
                        {
                            _keepState2p = "";
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// 角色技能演出 --> 中層
        /// </summary>
        public void OnEventTrigger(CharacterSkillEvent events)
        {
            // Buff events pass straight to the buff controller; every other type drives the
            // per-side state machine below.
            switch (events.Type)
            {
                case CharacterSkillEventType.CloneBuff:
                    {
                        _customizationBuffController.CloneBuff(events.BuffClass, events.Target, events.ReleaseID);
                        break;
                    }
                case CharacterSkillEventType.UpdateBuffStacked:
                    {
                        _customizationBuffController.UpdateBuffStacked(events.BuffClass, events.Target, events.ReleaseID, events.BuffStack);
                        break;
                    }
                case CharacterSkillEventType.RemoveBuff:
                    {
                        _customizationBuffController.RemoveBuffID(events.Target, events.ReleaseID);
                        break;
                    }
                case CharacterSkillEventType.ClearBuffEffect:
                    {
                        _customizationBuffController.Clear();
                        break;
                    }
                case CharacterSkillEventType.Idle:
                    {
                        // A forced Idle during an uninterruptible cast only drops the deferred
                        // daze or sleep and returns, so the cast keeps running until CastingOff. A
                        // non-forced Idle falls through to the switch.
                        if (events.IsForce && IsUninterruptibleCasting(events.Target))
                        {
                            SetKeepState(events.Target, "");
                            return;
                        }

                        if (events.Target == Target1P)
                        {
                            // Casting, Daze and Sleep ignore a non-forced Idle; they end only
                            // through a forced Idle, CastingOff or another state change.
                            switch (_state1p)
                            {
                                case StateCasting:
                                case StateDaze:
                                case StateSleep:
                                    {
                                        if (events.IsForce)
                                        {
                                            _keepState1p = "";
                                            SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        }
                                        break;
                                    }
                                case StateReleaseSkill:
                                    {
                                        // A forced Idle with a deferred daze only drops that daze
                                        // and leaves the release playing. Otherwise the deferred
                                        // sleep or daze is played instead of Idle, without an end
                                        // animation, and then cleared. Example: Sleep arrives
                                        // during ReleaseSkill, so _keepState1p becomes sleep, and
                                        // the release's Idle then plays sleep.
                                        if (events.IsForce && _keepState1p == StateDaze)
                                        {
                                            _keepState1p = "";
                                        }
                                        else
                                        {
                                            if (_keepState1p == StateSleep || _keepState1p == StateDaze)
                                            {
                                                SetState(_keepState1p, events.Target);
                                            }
                                            else
                                            {
                                                SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                            }
                                            _keepState1p = "";
                                        }
                                        break;
                                    }
                                case StateReleaseShield:
                                    {
                                        // The shield ends only on an Idle with the current release
                                        // ID that is either forced or flagged ShieldEnd. Any other
                                        // Idle leaves the shield up.
                                        if (events.ReleaseID == _releaseId1p && (events.IsForce || events.ShieldEnd))
                                        {
                                            _keepState1p = "";
                                            SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        }
                                        break;
                                    }
                                // Every other state, including Idle, Start, Hit, Win, Tie and
                                // Lose, returns to Idle with the event's end animation and no
                                // conditions.
                                default:
                                    {
                                        _keepState1p = "";
                                        SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        break;
                                    }
                            }
                        }

                        // Same rules as the 1p block, using the 2p fields; a target matching
                        // neither block changes nothing here.
                        if (events.Target == Target2P)
                        {
                            switch (_state2p)
                            {
                                case StateCasting:
                                case StateDaze:
                                case StateSleep:
                                    {
                                        if (events.IsForce)
                                        {
                                            _keepState2p = "";
                                            SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        }
                                        break;
                                    }
                                case StateReleaseSkill:
                                    {
                                        if (events.IsForce && _keepState2p == StateDaze)
                                        {
                                            _keepState2p = "";
                                        }
                                        else
                                        {
                                            if (_keepState2p == StateSleep || _keepState2p == StateDaze)
                                            {
                                                SetState(_keepState2p, events.Target);
                                            }
                                            else
                                            {
                                                SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                            }
                                            _keepState2p = "";
                                        }
                                        break;
                                    }
                                case StateReleaseShield:
                                    {
                                        if (events.ReleaseID == _releaseId2p && (events.IsForce || events.ShieldEnd))
                                        {
                                            _keepState2p = "";
                                            SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        }
                                        break;
                                    }
                                default:
                                    {
                                        _keepState2p = "";
                                        SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                        break;
                                    }
                            }
                        }
                        break;
                    }
                case CharacterSkillEventType.CastingOff:
                    {
                        // The casting ID is zeroed first, so IsUninterruptibleCasting is false for
                        // everything that follows, including the deferred state applied below.
                        if (events.Target == Target1P)
                        {
                            _castingSkillId1p = 0;
                        }
                        else
                        {
                            _castingSkillId2p = 0;
                        }

                        // 讀條結束：有保留的狀態就套用，否則（非暈眩、睡眠時）回到 Idle
                        if (events.Target == Target1P)
                        {
                            if (_keepState1p != "")
                            {
                                SetState(_keepState1p, events.Target);
                                _keepState1p = "";
                            }
                            else
                            {
                                // With nothing deferred, a side already in Daze or Sleep stays
                                // there; every other state, including ReleaseSkill and
                                // ReleaseShield, goes to Idle.
                                if (_state1p != StateDaze && _state1p != StateSleep)
                                {
                                    SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                }
                            }
                        }

                        if (events.Target == Target2P)
                        {
                            if (_keepState2p != "")
                            {
                                SetState(_keepState2p, events.Target);
                                _keepState2p = "";
                            }
                            else
                            {
                                if (_state2p != StateDaze && _state2p != StateSleep)
                                {
                                    SetState(StateIdle, events.Target, 0, events.EndAnimation);
                                }
                            }
                        }
                        break;
                    }
                case CharacterSkillEventType.Daze:
                    {
                        // During an uninterruptible cast the daze waits for CastingOff. Otherwise
                        // it plays at once, even over a running skill release, whereas Sleep below
                        // defers in that case.
                        if (IsUninterruptibleCasting(events.Target))
                        {
                            SetKeepState(events.Target, StateDaze);
                        }
                        else
                        {
                            SetState(StateDaze, events.Target);
                        }
                        break;
                    }
                case CharacterSkillEventType.Sleep:
                    {
                        if (IsUninterruptibleCasting(events.Target))
                        {
                            SetKeepState(events.Target, StateSleep);
                        }
                        else
                        {
                            // Sleep during ReleaseSkill is deferred for the release's Idle event
                            // to apply; any other state switches to Sleep at once.
                            if (events.Target == Target1P)
                            {
                                if (_state1p != StateReleaseSkill)
                                {
                                    SetState(StateSleep, events.Target);
                                }
                                else
                                {
                                    _keepState1p = StateSleep;
                                }
                            }

                            if (events.Target == Target2P)
                            {
                                if (_state2p != StateReleaseSkill)
                                {
                                    SetState(StateSleep, events.Target);
                                }
                                else
                                {
                                    _keepState2p = StateSleep;
                                }
                            }
                        }
                        break;
                    }
                case CharacterSkillEventType.Hit:
                    {
                        // GetState reads the status singleton's text, not this layer's _state
                        // field. Hit plays only if that text contains none of the three marker
                        // substrings and does contain "Idle"; a text with both Idle and one marker
                        // changes nothing.
                        string state = GetState(events.Target);
                        bool isRight = false;
                        if (state.Contains("舉盾") || state.Contains("施法") || state.Contains("逆讀條"))
                        {
                            isRight = false;
                        }
                        else
                        {
                            isRight = true;
                        }
                        if (isRight && state.Contains(StateIdle))
                        {
                            SetState(StateHit, events.Target);
                        }
                        break;
                    }
                case CharacterSkillEventType.Win:
                    {
                        // Result states go through SetState without any checks, so they override
                        // casting and release states. The deferred state is not cleared here.
                        SetState(StateWin, events.Target);
                        break;
                    }
                case CharacterSkillEventType.Tie:
                    {
                        SetState(StateTie, events.Target);
                        break;
                    }
                case CharacterSkillEventType.Lose:
                    {
                        SetState(StateLose, events.Target);
                        break;
                    }
                case CharacterSkillEventType.CastingOn:
                    {
                        CastingSkill(events.SkillID, events.ReleaseID, events.Target);
                        break;
                    }
                case CharacterSkillEventType.ReleaseSkill:
                    {
                        var target = events.Target;
                        ReleaseSkill(events.SkillID, target, events.ReleaseID, events.Duration);
                        break;
                    }
                case CharacterSkillEventType.ClearAll:
                    {
                        // ClearAll destroys every skill node; ResultClearAll passes
                        // keepPlayingSkill so nodes still playing may survive (see
                        // DestroyAllChildren).
                        ClearAll();
                        break;
                    }
                case CharacterSkillEventType.ResultClearAll:
                    {
                        ClearAll(true);
                        break;
                    }
                case CharacterSkillEventType.RemoveReleaseID:
                    {
                        // RemoveReleaseID carries its own release ID field and break type,
                        // separate from ReleaseID.
                        DestroySkill(events.RemoveReleaseID, events.Target, events.BreakType);
                        break;
                    }
                case CharacterSkillEventType.InitIdle:
                    {
                        // Buff Prefab 由 Buff Service 背景載入，載入中可能發生替身或其他 Buff 事件 --> UI 建構時要先檢查
                        _customizationBuffController.CheckActor();
                        // CheckActor runs before CloneIdle so buff state that arrived during
                        // background loading is applied before the idle actor is built.
                        CloneIdle(events.PrefabIdle, events.Target);
                        break;
                    }
            }
        }

        #endregion

        #region Base
        /// <summary>
        /// 初始化 UI
        /// </summary>
        protected override void InitializeUI()
        {
            // Resolves the buff controller, vibration wrapper and eight per-side roots by node
            // name. Event handlers and the load coroutines use these roots directly, so this must
            // run before any of them.
            base.InitializeUI();
            _customizationBuffController = GetComponent<CustomizationBuffController>();
            _customizationBuffController.InitializeUI();
            _canvasVibration = RootTransformCache.Select(transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();
            // 中層兩角節點：閒置演出、技能演出、讀條演出（Casting）、動作演出（Action）
            _rectIdle1p = RootTransformCache.Select(transform, "Middle_P1_idle").GetComponent<RectTransform>();
            _rectIdle2p = RootTransformCache.Select(transform, "Middle_P2_idle").GetComponent<RectTransform>();
            _rectSkill1p = RootTransformCache.Select(transform, "Middle_P1_skill").GetComponent<RectTransform>();
            _rectSkill2p = RootTransformCache.Select(transform, "Middle_P2_skill").GetComponent<RectTransform>();
            _rectCast2p = RootTransformCache.Select(transform, "Middle_P2_cast").GetComponent<RectTransform>();
            _rectCast1p = RootTransformCache.Select(transform, "Middle_P1_cast").GetComponent<RectTransform>();
            _rectAction2p = RootTransformCache.Select(transform, "Middle_P2_action").GetComponent<RectTransform>();
            _rectAction1p = RootTransformCache.Select(transform, "Middle_P1_action").GetComponent<RectTransform>();
        }

        /// <summary>
        /// 註冊事件
        /// </summary>
        protected override void RegisterEvent()
        {
            // These five subscriptions must match the five UnSubscribe calls below, so no handler
            // is left registered after this UI is torn down.
            base.RegisterEvent();
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<CharacterSkillEvent>(this);
            EventMGR.Subscribe<GameCharacter.GameCharacterEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        /// <summary>
        /// 註銷事件
        /// </summary>
        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
            EventMGR.UnSubscribe<GameCharacter.GameCharacterEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }
        #endregion

        #region Method
        /// <summary>
        /// Creates the idle actor only while none exists and only when a prefab is supplied, and
        /// then always starts the load.
        /// </summary>
        private void CloneIdle(GameObject prefab, string target)
        {
            if (target == Target1P)
            {
                if (_spineIdle1p == null && prefab != null)
                {
                    _spineIdle1p = Object.Instantiate(prefab, _rectIdle1p).GetComponent<CustomizationDefaultActor>();
                    _spineIdle1p.InitializeUI(target);
                    StartLoadPrefab1p();
                }
                else if (_castActor1p == null && !_isLoading1p)
                {
                    StartLoadPrefab1p();
                }
            }
            else if (target == Target2P)
            {
                if (_spineIdle2p == null && prefab != null)
                {
                    _spineIdle2p = Object.Instantiate(prefab, _rectIdle2p).GetComponent<CustomizationDefaultActor>();
                    _spineIdle2p.InitializeUI(target);
                    StartLoadPrefab2p();
                }
                else if (_castActor2p == null && !_isLoading2p)
                {
                    StartLoadPrefab2p();
                }
            }
        }

        /// <summary>
        /// The callback runs after the coroutine has assigned all actors. Either way it reports
        /// GameFinishLoadAsset for 1p on the middle layer, so the asset-finish signal is sent from
        /// this point.
        /// </summary>
        private void StartLoadPrefab1p()
        {
            _isLoading1p = true;
            StartCoroutine(LoadPrefab1p(async () =>
            {
                // 斷線重連：跳過 start，直接短路進 Idle
                if (CacheData.Inst.ReconnectInfo.Reconnect)
                {
                    SetState(StateIdle, Target1P);
                    BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target1P, LayerName, false, false, false);
                    return;
                }
                // The delay is tied to this component's destroy token; if the component is
                // destroyed during the wait, the delay cancels and neither Start nor the finish
                // event runs.
                await UniTask.Delay(CloneIdleDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
                SetState(StateStart, Target1P);
                BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target1P, LayerName, false, false, false);
            }));
        }

        /// <summary>
        /// Same as StartLoadPrefab1p, but for the 2p fields and target.
        /// </summary>
        private void StartLoadPrefab2p()
        {
            _isLoading2p = true;
            StartCoroutine(LoadPrefab2p(async () =>
            {
                // 斷線重連：跳過 start，直接短路進 Idle
                if (CacheData.Inst.ReconnectInfo.Reconnect)
                {
                    SetState(StateIdle, Target2P);
                    BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target2P, LayerName, false, false, false);
                    return;
                }
                await UniTask.Delay(CloneIdleDelayMs, cancellationToken: this.GetCancellationTokenOnDestroy());
                SetState(StateStart, Target2P);
                BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target2P, LayerName, false, false, false);
            }));
        }

        /// <summary>
        /// Loads in a fixed order: one casting actor, one action actor, then SkillCloneCount skill
        /// actors. Each yield waits for InstantiateActors, whose callback stores the instance. A
        /// failed cast or action load is logged and the sequence continues with that field null.
        /// </summary>
        private IEnumerator LoadPrefab1p(System.Action cb)
        {
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_casting.prefab", _rectCast1p, 1, (CustomizationActor actor) =>
            {
                _castActor1p = actor;
            });
            // The casting actor is initialised only if InstantiateActors delivered one.
            if (_castActor1p != null)
            {
                _castActor1p.InitializeCastUI();
            }
            else
            {
                // 讀條節點遺失：本層無讀條演出
                Debug.LogError("[SkillLayermiddle] 1p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_action.prefab", _rectAction1p, 1, (CustomizationActor actor) =>
            {
                _actionActor1p = actor;
            });
            if (_actionActor1p != null)
            {
                _actionActor1p.InitializeActionUI(0);
                // When the action actor finishes an act it calls back here, and the bool from
                // OnActionActComplete is returned to it.
                _actionActor1p.SetActionActComplete(() =>
                {
                    return OnActionActComplete(Target1P);
                });
            }
            else
            {
                // 動作節點遺失：本層無動作演出
                Debug.LogError("[SkillLayermiddle] 1p 動作節點載入失敗，本層無動作演出");
            }

            // Each clone is added to the list as it arrives, so list order follows creation order,
            // which the ID assignment below depends on.
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_skill.prefab", _rectSkill1p, GameData.Inst.SkillCloneCount, (CustomizationActor actor) =>
            {
                _skillActor1p.Add(actor);
            });

            // 技能列表重複兩次，依序對應技能節點（共 2N）
            List<int> skillIDs = new List<int>();
            skillIDs.Clear();
            skillIDs.AddRange(GameData.Inst.UserSkillList);
            skillIDs.AddRange(GameData.Inst.UserSkillList);
            // Example: a UserSkillList of 4 IDs gives 8 entries. With 6 clones, only the first 6
            // entries are assigned and an error is logged, so the second copies of the 3rd and 4th
            // skills have no node. Clones beyond the list length get no SetSkillID.
            int assignCount = Mathf.Min(skillIDs.Count, _skillActor1p.Count);
            if (assignCount < skillIDs.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target1P} 技能節點不足：需要 {skillIDs.Count} 份、實際 {_skillActor1p.Count} 份");
            }
            for (int i = 0; i < assignCount; i++)
            {
                _skillActor1p[i].SetSkillID(skillIDs[i]);
                _skillActor1p[i].InitializeSkillUI(skillIDs[i], LayerName, Target1P);
            }
            // The flag clears before the callback, so during the 500 ms Start delay a CloneIdle
            // may already start another load if the cast actor is null.
            _isLoading1p = false;
            cb.Invoke();
        }

        /// <summary>
        /// Same sequence as LoadPrefab1p for the 2p roots and fields.
        /// </summary>
        private IEnumerator LoadPrefab2p(System.Action cb)
        {
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_casting.prefab", _rectCast2p, 1, (CustomizationActor actor) =>
            {
                _castActor2p = actor;
            });
            if (_castActor2p != null)
            {
                _castActor2p.InitializeCastUI();
            }
            else
            {
                // 讀條節點遺失：本層無讀條演出
                Debug.LogError("[SkillLayermiddle] 2p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_action.prefab", _rectAction2p, 1, (CustomizationActor actor) =>
            {
                _actionActor2p = actor;
            });
            if (_actionActor2p != null)
            {
                _actionActor2p.InitializeActionUI(0);
                _actionActor2p.SetActionActComplete(() =>
                {
                    return OnActionActComplete(Target2P);
                });
            }
            else
            {
                // 動作節點遺失：本層無動作演出
                Debug.LogError("[SkillLayermiddle] 2p 動作節點載入失敗，本層無動作演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_skill.prefab", _rectSkill2p, GameData.Inst.SkillCloneCount, (CustomizationActor actor) =>
            {
                _skillActor2p.Add(actor);
            });

            // 技能列表重複兩次，依序對應技能節點（共 2N）
            List<int> skillIDs = new List<int>();
            skillIDs.Clear();
            // The 2p side takes its skill IDs from PlayerSkillList, where 1p uses UserSkillList.
            skillIDs.AddRange(GameData.Inst.PlayerSkillList);
            skillIDs.AddRange(GameData.Inst.PlayerSkillList);
            int assignCount = Mathf.Min(skillIDs.Count, _skillActor2p.Count);
            if (assignCount < skillIDs.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target2P} 技能節點不足：需要 {skillIDs.Count} 份、實際 {_skillActor2p.Count} 份");
            }
            for (int i = 0; i < assignCount; i++)
            {
                _skillActor2p[i].SetSkillID(skillIDs[i]);
                _skillActor2p[i].InitializeSkillUI(skillIDs[i], LayerName, Target2P);
            }
            _isLoading2p = false;
            cb.Invoke();
        }

        /// <summary>
        /// 技能釋放
        /// </summary>
        /// <param name="skillID"></param>
        /// <param name="target"></param>
        /// <param name="releaseID"></param>
        /// <param name="duration"></param>
        private void ReleaseSkill(int skillID, string target, int releaseID, int duration)
        {
            // An unknown skill ID is logged and ignored before any state is touched.
            SkillClass data = SkillTable.Inst.FindDataByID(skillID);
            if (data == null)
            {
                Debug.LogWarning($"[SkillLayer{LayerName}] 查無技能 SkillID={skillID}，略過釋放演出");
                return;
            }

            CustomizationActor skillActor = null;

            if (target == Target1P)
            {
                // Records the release, ends cast tracking and chooses the state: types 22 and 23
                // take the shield path, all others ReleaseSkill. The state change and idle hiding
                // happen even when no free skill node is found below.
                _releaseId1p = releaseID;
                _castingSkillId1p = 0;
                if (data.SKILL_TYPE == 22 || data.SKILL_TYPE == 23)
                {
                    _isShield1p = true;
                    _state1p = StateReleaseShield;
                }
                else
                {
                    _state1p = StateReleaseSkill;
                }

                // 技能播放時隱藏 Idle 演出
                if (_spineIdle1p != null)
                {
                    _spineIdle1p.gameObject.SetActive(false);
                }

                // 找出同技能且未在播放的技能節點
                foreach (var actor in _skillActor1p)
                {
                    // A node whose GetState() is true counts as playing. Because the list holds
                    // each skill twice, a second release of the same skill uses the second copy,
                    // and with both copies busy nothing is shown.
                    if (actor.GetSkillID() == skillID && !actor.GetState())
                    {
                        skillActor = actor;
                        break;
                    }
                }
            }
            else
            {
                _releaseId2p = releaseID;
                _castingSkillId2p = 0;
                if (data.SKILL_TYPE == 22 || data.SKILL_TYPE == 23)
                {
                    _isShield2p = true;
                    _state2p = StateReleaseShield;
                }
                else
                {
                    _state2p = StateReleaseSkill;
                }

                // 技能播放時隱藏 Idle 演出
                if (_spineIdle2p != null)
                {
                    _spineIdle2p.gameObject.SetActive(false);
                }

                // 找出同技能且未在播放的技能節點
                foreach (var actor in _skillActor2p)
                {
                    if (actor.GetSkillID() == skillID && !actor.GetState())
                    {
                        skillActor = actor;
                        break;
                    }
                }
            }

            // Nothing below runs without a free node, so the cast and action actors are not
            // started in that case.
            if (skillActor != null)
            {
                // 技能節點放在第十一個兄弟位置
                skillActor.GetComponent<RectTransform>().SetSiblingIndex(SkillSiblingIndex);
                if (target == Target1P)
                {
                    if (data.SKILL_TYPE == 22 || data.SKILL_TYPE == 23)
                    {
                        skillActor.Shield(skillID, "middle_" + target + "_start", "middle_" + target + "_loop", "middle_" + target + "_finish", duration, releaseID, true);
                        PlayOrQueueReleaseAction(target, skillID, releaseID, true, duration);
                    }
                    else
                    {
                        skillActor.Skill(skillID, releaseID, true, LayerName, target);
                        PlayOrQueueReleaseAction(target, skillID, releaseID, false, duration);
                    }
                    // The cast actor receives the release through CastingSkill, with names like
                    // cast_time_middle_1p_start and cast_time_middle_1p_loop.
                    _castActor1p?.CastingSkill("cast_time_middle_" + target + "_start", "cast_time_middle_" + target + "_loop", true, skillID, releaseID);
                }
                else
                {
                    if (data.SKILL_TYPE == 22 || data.SKILL_TYPE == 23)
                    {
                        skillActor.Shield(skillID, "middle_" + target + "_start", "middle_" + target + "_loop", "middle_" + target + "_finish", duration, releaseID, true);
                        PlayOrQueueReleaseAction(target, skillID, releaseID, true, duration);
                    }
                    else
                    {
                        skillActor.Skill(skillID, releaseID, true, LayerName, target);
                        PlayOrQueueReleaseAction(target, skillID, releaseID, false, duration);
                    }
                    _castActor2p?.CastingSkill("cast_time_middle_" + target + "_start", "cast_time_middle_" + target + "_loop", true, skillID, releaseID);
                }
            }
        }

        /// <summary>
        /// 施法(讀條)
        /// </summary>
        /// <param name="skillID"></param>
        /// <param name="releaseID"></param>
        /// <param name="target"></param>
        private void CastingSkill(int skillID, int releaseID, string target)
        {
            // Casting is assigned directly rather than through SetState, so the cast and action
            // actors are not reset and no pending data is cleared. The idle actor stays hidden
            // until a later SetState re-activates it.
            if (target == Target1P)
            {
                _state1p = StateCasting;
                _castingSkillId1p = skillID;
                if (_spineIdle1p != null)
                {
                    _spineIdle1p.gameObject.SetActive(false);
                }
                // The action starts or queues before the cast actor begins its casting display.
                PlayOrQueueCastingAction(target, skillID, releaseID);
                _castActor1p?.Casting("cast_time_middle_" + target + "_start", "cast_time_middle_" + target + "_loop", true, skillID, releaseID);
            }
            else
            {
                _state2p = StateCasting;
                _castingSkillId2p = skillID;
                if (_spineIdle2p != null)
                {
                    _spineIdle2p.gameObject.SetActive(false);
                }
                PlayOrQueueCastingAction(target, skillID, releaseID);
                _castActor2p?.Casting("cast_time_middle_" + target + "_start", "cast_time_middle_" + target + "_loop", true, skillID, releaseID);
            }
        }

        /// <summary>
        /// In these per-side helpers, any target other than 1p maps to the 2p fields.
        /// </summary>
        private CustomizationActor GetActionActor(string target)
        {
            return target == Target1P ? _actionActor1p : _actionActor2p;
        }

        private PendingAction GetPendingAction(string target)
        {
            return target == Target1P ? _pendingAction1p : _pendingAction2p;
        }

        private void SetPendingAction(string target, PendingAction pending)
        {
            if (target == Target1P)
            {
                _pendingAction1p = pending;
            }
            else
            {
                _pendingAction2p = pending;
            }
        }

        /// <summary>
        /// Queuing applies only to 2p during a club boss battle. For 1p, or in any other battle,
        /// IsActionBusy is always false and actions start immediately.
        /// </summary>
        private bool UseActQueue(string target)
        {
            return target == Target2P && MonsterNameTool.IsClubBossBattle();
        }

        /// <summary>
        /// Busy means queue mode applies, the action actor exists and it reports an act still
        /// playing.
        /// </summary>
        private bool IsActionBusy(string target)
        {
            if (!UseActQueue(target))
            {
                return false;
            }
            CustomizationActor actor = GetActionActor(target);
            return actor != null && actor.IsActionActPlaying();
        }

        private string GetPendingIdleEndAnimation(string target)
        {
            return target == Target1P ? _pendingIdleEndAnimation1p : _pendingIdleEndAnimation2p;
        }

        private void SetPendingIdleEndAnimation(string target, string endAnimation)
        {
            if (target == Target1P)
            {
                _pendingIdleEndAnimation1p = endAnimation;
            }
            else
            {
                _pendingIdleEndAnimation2p = endAnimation;
            }
        }

        private void ClearPending(string target)
        {
            SetPendingAction(target, null);
            SetPendingIdleEndAnimation(target, null);
        }

        /// <summary>
        /// When busy, the cast is stored, replacing any earlier pending entry, while the cast actor
        /// is still started by the caller. Otherwise stale pending data is dropped and the action
        /// starts now.
        /// </summary>
        private void PlayOrQueueCastingAction(string target, int skillID, int releaseID)
        {
            if (IsActionBusy(target))
            {
                SetPendingAction(target, new PendingAction
                {
                    IsRelease = false,
                    SkillID = skillID,
                    ReleaseID = releaseID
                });
                return;
            }

            ClearPending(target);
            PlayCastingAction(target, skillID, releaseID);
        }

        /// <summary>
        /// Shield releases skip the busy check and start at once, replacing whatever is playing.
        /// Normal releases queue with the current Time.time so the wait can be measured.
        /// </summary>
        private void PlayOrQueueReleaseAction(string target, int skillID, int releaseID, bool isShield, int duration)
        {
            if (!isShield && IsActionBusy(target))
            {
                SetPendingAction(target, new PendingAction
                {
                    IsRelease = true,
                    IsShield = isShield,
                    SkillID = skillID,
                    ReleaseID = releaseID,
                    Duration = duration,
                    QueuedTime = Time.time
                });
                return;
            }

            ClearPending(target);
            PlayReleaseAction(target, skillID, releaseID, isShield, duration);
        }

        /// <summary>
        /// Returns whether the actor reports the action as started; returns false when no action
        /// actor was loaded.
        /// </summary>
        private bool PlayCastingAction(string target, int skillID, int releaseID)
        {
            CustomizationActor action = GetActionActor(target);
            if (action == null)
            {
                return false;
            }

            // The actor is re-initialised for this skill before every casting action.
            action.InitializeActionUI(skillID);
            action.CastingAction(skillID, releaseID, target, LayerName);
            return action.IsActionStarted();
        }

        private bool PlayReleaseAction(string target, int skillID, int releaseID, bool isShield, int duration)
        {
            CustomizationActor action = GetActionActor(target);
            if (action == null)
            {
                return false;
            }

            // Queue mode is pushed to the actor before the shield or skill action starts.
            action.SetActionActQueue(UseActQueue(target));

            if (isShield)
            {
                action.ShieldAction(skillID, "middle_" + target + "_start", "middle_" + target + "_loop", "middle_" + target + "_finish", duration, releaseID, true);
            }
            else
            {
                action.SkillAction(skillID, releaseID, target);
            }
            return action.IsActionStarted();
        }

        /// <summary>
        /// The pending entry is read and cleared first, so each queued action is tried at most
        /// once.
        /// </summary>
        private bool OnActionActComplete(string target)
        {
            PendingAction pending = GetPendingAction(target);
            SetPendingAction(target, null);

            string currentState = target == Target1P ? _state1p : _state2p;
            if (pending != null)
            {
                if (pending.IsRelease)
                {
                    // Only shield entries are shortened by the time spent waiting. Example:
                    // Duration 3000 ms queued at Time.time 10.0 and replayed at 11.2 leaves 3000 −
                    // 1200 = 1800 ms; replayed at 13.5 it would be −500 and is dropped.
                    int remainDuration = pending.Duration;
                    if (pending.IsShield)
                    {
                        remainDuration -= (int)((Time.time - pending.QueuedTime) * 1000f);
                    }

                    if ((!pending.IsShield || remainDuration > 0) && PlayReleaseAction(target, pending.SkillID, pending.ReleaseID, pending.IsShield, remainDuration))
                    {
                        SetPendingIdleEndAnimation(target, null);
                        return true;
                    }
                }
                else
                {
                    // A queued cast is replayed only while the side is still Casting that same
                    // skill. If CastingOff, a release or any other state change came in between,
                    // the entry is discarded.
                    int castingSkillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;
                    if (currentState == StateCasting
                        && castingSkillID == pending.SkillID
                        && PlayCastingAction(target, pending.SkillID, pending.ReleaseID))
                    {
                        SetPendingIdleEndAnimation(target, null);
                        return true;
                    }
                }
            }

            // Without a replay, a shield state ends with the action and returns to Idle. A
            // SetState(Idle) without its own end animation takes the stored pending one. Other
            // non-Idle states just drop the stored end animation.
            if (currentState == StateReleaseShield)
            {
                SetState(StateIdle, target);
                return true;
            }
            if (currentState != StateIdle)
            {
                SetPendingIdleEndAnimation(target, null);
            }

            return false;
        }

        /// <summary>
        /// 目前讀條中的技能是否不可中斷
        /// </summary>
        private bool IsUninterruptibleCasting(string target)
        {
            // Returns false when nothing is casting (ID 0) or the skill is not in the table.
            // Returns true when its SPECIAL_EFFECT list contains 1, which makes Daze, Sleep and a
            // forced Idle defer or give way.
            int skillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;
            if (skillID == 0)
            {
                return false;
            }
            SkillClass data = SkillTable.Inst.FindDataByID(skillID);
            return data != null && data.SPECIAL_EFFECT.Contains(1);
        }

        /// <summary>
        /// Overwrites any earlier deferred state; passing an empty string clears it.
        /// </summary>
        private void SetKeepState(string target, string state)
        {
            if (target == Target1P)
            {
                _keepState1p = state;
            }
            else
            {
                _keepState2p = state;
            }
        }

        /// <summary>
        /// 設定角色狀態
        /// </summary>
        /// <param name="state">要設定的狀態</param>
        private void SetState(string state, string target, int skillID = 0, string endAnimation = null)
        {
            // While the 2p action is busy in queue mode, Hit is dropped and Idle is only recorded.
            // The state, casting ID and shield flag reset, the cast actor resets, a pending cast
            // is dropped while a pending release stays, and a supplied end animation is saved.
            // Every other state falls through and interrupts the action.
            if (IsActionBusy(target))
            {
                if (state == StateHit)
                {
                    return;
                }
                if (state == StateIdle)
                {
                    if (target == Target1P)
                    {
                        _state1p = state;
                        _castingSkillId1p = 0;
                        _isShield1p = false;
                        _castActor1p?.Reset();
                    }
                    else
                    {
                        _state2p = state;
                        _castingSkillId2p = 0;
                        _isShield2p = false;
                        _castActor2p?.Reset();
                    }

                    // A pending cast no longer applies once the side is Idle; a pending release is
                    // kept for OnActionActComplete.
                    PendingAction pending = GetPendingAction(target);
                    if (pending != null && !pending.IsRelease)
                    {
                        SetPendingAction(target, null);
                    }
                    if (!string.IsNullOrEmpty(endAnimation))
                    {
                        SetPendingIdleEndAnimation(target, endAnimation);
                    }
                    return;
                }
            }

            // Past the busy branch, an Idle without its own end animation inherits the stored one.
            // Then all pending data is cleared, so any state change that reaches this point
            // cancels a queued action.
            string pendingIdleEndAnimation = GetPendingIdleEndAnimation(target);
            if (state == StateIdle && string.IsNullOrEmpty(endAnimation) && !string.IsNullOrEmpty(pendingIdleEndAnimation))
            {
                endAnimation = pendingIdleEndAnimation;
            }
            ClearPending(target);

            CustomizationDefaultActor spine = null;
            // Every state change here zeroes the casting ID and resets both the cast and action
            // actors; the shield flag clears only on Idle.
            if (target == Target1P)
            {
                _state1p = state;
                _castingSkillId1p = 0;
                spine = _spineIdle1p;
                if (state == StateIdle)
                {
                    _isShield1p = false;
                }
                _castActor1p?.Reset();
                _actionActor1p?.Reset();
            }
            else
            {
                _state2p = state;
                _castingSkillId2p = 0;
                spine = _spineIdle2p;
                if (state == StateIdle)
                {
                    _isShield2p = false;
                }
                _castActor2p?.Reset();
                _actionActor2p?.Reset();
            }

            // Without an idle actor the state is still recorded but nothing animates. Activating
            // the actor undoes the hiding done by CastingSkill and ReleaseSkill.
            if (spine != null)
            {
                spine.gameObject.SetActive(true);

                switch (state)
                {
                    case StateStart:
                        {
                            spine.GameStart(target);
                            break;
                        }
                    case StateIdle:
                        {
                            // The loop name is the target plus "_wait01", e.g. 1p_wait01; the end
                            // animation, possibly inherited above, is passed alongside.
                            spine.Idle(target + "_wait01", endAnimation);
                            break;
                        }
                    case StateHit:
                        {
                            // The hit clip name comes from CharacterFormSkin for this target.
                            spine.Hit(CharacterFormSkin.GetHitAnimation(target));
                            break;
                        }
                    case StateDaze:
                        {
                            // 暈眩與睡眠穿透技能演出，須把尚在播放的技能收掉，暈眩動畫才直接生效
                            ResetEndAnimation(target);
                            spine.Status(target + "_daze", true);
                            break;
                        }
                    case StateSleep:
                        {
                            ResetEndAnimation(target);
                            spine.Status(target + "_sleep", true);
                            break;
                        }
                    case StateTie:
                        {
                            spine.Tie(target);
                            break;
                        }
                    case StateWin:
                        {
                            spine.Win(target);
                            break;
                        }
                    case StateLose:
                        {
                            spine.Lose(target);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Resets the side's action actor and tells every skill node under the side's skill root to
        /// stop its end animation; only the Daze and Sleep cases call it.
        /// </summary>
        private void ResetEndAnimation(string target)
        {
            RectTransform skillRect;
            if (target == Target1P)
            {
                skillRect = _rectSkill1p;
                _actionActor1p?.Reset();
            }
            else
            {
                skillRect = _rectSkill2p;
                _actionActor2p?.Reset();
            }

            for (int i = 0; i < skillRect.childCount; i++)
            {
                skillRect.GetChild(i).GetComponent<CustomizationActor>()?.StopEndAnimation();
            }
        }

        /// <summary>
        /// Pending data and the cast and action actors are cleared first, whatever the current
        /// state.
        /// </summary>
        private void DestroySkill(int releaseID, string target, string breakType)
        {
            string state = "";
            ClearPending(target);
            RectTransform skillRect;
            if (target == Target1P)
            {
                state = _state1p;
                skillRect = _rectSkill1p;
                _castActor1p?.Reset();
                _actionActor1p?.Reset();
            }
            else
            {
                state = _state2p;
                skillRect = _rectSkill2p;
                _castActor2p?.Reset();
                _actionActor2p?.Reset();
            }

            // A removal during Casting becomes a non-forced CastingOff event, which comes back
            // through OnEventTrigger. In any other state each skill node gets DestroyByReleaseID,
            // and its callback raises a non-forced Idle for the side, handled by the Idle rules.
            if (state == StateCasting)
            {
                CharacterSkillEvent.Trigger(CharacterSkillEventType.CastingOff, 0, 0, 0, 0, false, target);
            }
            else
            {
                for (int i = 0; i < skillRect.childCount; i++)
                {
                    skillRect.GetChild(i).GetComponent<CustomizationActor>()?.DestroyByReleaseID(releaseID, breakType, () =>
                    {
                        CharacterSkillEvent.Trigger(CharacterSkillEventType.Idle, 0, 0, 0, 0, false, target);
                    });
                }
            }
        }

        /// <summary>
        /// 清除全部角色技能字卡
        /// </summary>
        private void ClearAll(bool keepPlayingSkill = false)
        {
            // Resets deferred, casting and pending data for both sides, but not _state, the
            // release IDs or the idle actors.
            _keepState1p = "";
            _keepState2p = "";
            _castingSkillId1p = 0;
            _castingSkillId2p = 0;
            _pendingAction1p = null;
            _pendingAction2p = null;
            _pendingIdleEndAnimation1p = null;
            _pendingIdleEndAnimation2p = null;

            DestroyAllChildren(_rectSkill1p, keepPlayingSkill);
            DestroyAllChildren(_rectSkill2p, keepPlayingSkill);
            // Nodes kept alive by keepPlayingSkill are not in the new lists, so ReleaseSkill
            // cannot reuse them. Until a reload, every release finds no node.
            _skillActor1p = new List<CustomizationActor>();
            _skillActor2p = new List<CustomizationActor>();

            // With the cast actors gone and no load running, the next InitIdle reloads every actor
            // even though the idle actor already exists.
            DestroyActor(_castActor1p);
            DestroyActor(_actionActor1p);
            DestroyActor(_castActor2p);
            DestroyActor(_actionActor2p);
            _castActor1p = null;
            _actionActor1p = null;
            _castActor2p = null;
            _actionActor2p = null;

            _customizationBuffController.Clear();
        }

        /// <summary>
        /// 清除容器內所有子物件節點
        /// </summary>
        /// <param name="parent"></param>
        private void DestroyAllChildren(Transform parent, bool keepPlayingSkill = false)
        {
            // Walks from the last child down to index 0. With keepPlayingSkill, a child accepted
            // by TryKeepUntilFinished is skipped; every other child is passed to UnregisterPlaying
            // and then destroyed.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                if (keepPlayingSkill && CustomizationSkillBase.TryKeepUntilFinished(child))
                {
                    continue;
                }
                CustomizationSkillBase.UnregisterPlaying(child);
                Object.Destroy(child);
            }
        }

        /// <summary>
        /// 1p reads the user status text and 2p the enemy status text. Any other target gives an
        /// empty string, on which the Hit check never plays.
        /// </summary>
        private string GetState(string target)
        {
            if (target == Target1P)
            {
                return CharacterUserStatus.Inst.GetCurrentStates();
            }
            else
            {
                if (target == Target2P)
                {
                    return CharacterEnemyStatus.Inst.GetCurrentStates();
                }
            }
            return "";
        }
        #endregion
    }
}
