/*
 * Drives the top layer of skill effects for two fighters, "1p" and "2p". It listens on the event
 * manager for skill, time-scale, vibration and match events, and turns each one into calls on
 * Spine actors held under named UI nodes. InitializeUI must run first, because it resolves the
 * containers and the strike, shield, buff and vibration components that the handlers use. An
 * InitIdle event creates the idle model and starts a per-player coroutine that loads the cast,
 * action and pooled skill actors. CastingOn, ReleaseSkill, Idle and RemoveReleaseID then drive
 * those actors, sharing a per-player casting skill ID, and ClearAll tears the loaded actors down
 * so that the next InitIdle reloads them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Spine.Unity;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using BaseService;

namespace Utility
{
    /// <summary>
    /// 技能演出層（上層）
    /// </summary>
    public class CanvasSkillLayerTop : BaseUIController,
        IEventListener<CharacterSkillEvent>,
        IEventListener<TimeScaleEvent>,
        IEventListener<VibrationEvent>,
        IEventListener<FightMatchCharacterEvent>
    {
        // ====== 目標選手常數 ======
        private const string Target1P = "1p";
        /// <summary>
        /// Event targets are compared by exact string. CastingSkill, ReleaseSkill,
        /// SetCastingSkillId, DestroySkill and the Idle reset test only for Target1P, so any other
        /// string, an empty one included, is handled as the 2p side there.
        /// </summary>
        private const string Target2P = "2p";

        // ====== 層名常數 ======
        private const string LayerName = "top";

        // ====== 打擊動畫名常數 ======
        private const string AnimHitMassive = "hit_massive";
        /// <summary>
        /// Fixed hit animation names used by the buff strikes, which unlike the skill strikes do
        /// not look a name up by skill ID.
        /// </summary>
        private const string AnimHitSmall = "hit_small";
        /// <summary>
        /// The suffixes serve two purposes. The buff strikes pass them bare, while the skill
        /// strikes append them to the skill ID: skill 105 gives "105_super" for a powerful strike
        /// and "105_normal" for a normal one.
        /// </summary>
        private const string AnimSuperSuffix = "super";
        private const string AnimNormalSuffix = "normal";

        // ====== 技能演出排序 ======
        private const int SkillSiblingIndex = 10;

        // ====== 演出節點結構 ======
        private RectTransform _rectIdle1p;
        /// <summary>
        /// Per-player container nodes resolved by name in InitializeUI. Idle, skill, cast and
        /// action actors are parented under them, and the strike and shield actors are found as
        /// their children.
        /// </summary>
        private RectTransform _rectIdle2p;
        private RectTransform _rectSkill1p;
        private RectTransform _rectSkill2p;
        /// <summary>
        /// Idle models created by CloneIdle. They stay null until an InitIdle with a prefab
        /// arrives, and are set back to null on OnMatchOutEffect.
        /// </summary>
        private CustomizationDefaultActor _spineIdle1p;
        private CustomizationDefaultActor _spineIdle2p;
        private RectTransform _rectHit2p;
        private RectTransform _rectHit1p;

        // ====== 打擊操控演出物件 ======
        private CharacterPowerfulStrikeActor _characterPowerfulStrikeActor1p;
        /// <summary>
        /// Hit-effect actors found under the hit nodes by child name. Every strike and shield call
        /// is routed to the 2p instances, with the real target passed in separately.
        /// </summary>
        private CharacterPowerfulStrikeActor _characterPowerfulStrikeActor2p;
        private CharacterBreakShieldActor _characterBreakShieldActor1p;
        private CharacterBreakShieldActor _characterBreakShieldActor2p;

        // ====== 技能操控演出物件 ======
        private RectTransform _rectCast2p;
        private RectTransform _rectCast1p;
        private RectTransform _rectAction2p;
        private RectTransform _rectAction1p;
        /// <summary>
        /// Resolved from the "ScaledContentWrapper" child, and used only when the local vibration
        /// setting is on.
        /// </summary>
        private CanvasVibration _canvasVibration;
        private PowerfulStrikeActor _powerfulStrikeActor;
        private CustomizationBuffController _customizationBuffController;
        /// <summary>
        /// Created asynchronously by LoadPrefab1p and LoadPrefab2p. They are null while loading,
        /// after a failed load and after ClearAll, which is why callers use null-conditional calls
        /// on them.
        /// </summary>
        private CustomizationActor _castActor1p;
        private CustomizationActor _actionActor1p;
        private CustomizationActor _castActor2p;
        private CustomizationActor _actionActor2p;

        // ====== 記錄正在讀條的技能ID ======
        private int _castingSkillId1p = 0;
        /// <summary>
        /// A value of 0 means "not casting". CastingOn stores the skill ID. ReleaseSkill,
        /// CastingOff, a non-suppressed Idle and ClearAll reset it to 0, and the Idle handler reads
        /// it to decide whether to keep the cast bar.
        /// </summary>
        private int _castingSkillId2p = 0;

        // ====== 記錄是否需要 Idle ======
        private bool _isLoading1p = false; 
        /// <summary>
        /// Set before a load coroutine starts and cleared when it ends. While set, CloneIdle will
        /// not start a second load for that player.
        /// </summary>
        private bool _isLoading2p = false; 

        // ====== 技能演出 Actor 列表 ======
        private List<CustomizationActor> _skillActor1p = new List<CustomizationActor>();
        /// <summary>
        /// Pools of skill actors filled by the load coroutines. Each is tagged with a skill ID, and
        /// ReleaseSkill takes the first entry whose ID matches and that is not playing. ClearAll
        /// replaces these lists with new empty ones.
        /// </summary>
        private List<CustomizationActor> _skillActor2p = new List<CustomizationActor>();

        /// <summary>
        /// Only empties the lists. No actor objects are destroyed here.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            _skillActor1p.Clear();
            _skillActor2p.Clear();
        }

        /// <summary>
        /// 銷毀單一 Actor（空物件略過）
        /// </summary>
        private static void DestroyActor(CustomizationActor actor)
        {
            // Unity's overloaded null check also treats an already-destroyed actor as null, so
            // ClearAll can pass stale references safely.
            if (actor == null)
            {
                return;
            }

            Destroy(actor.gameObject);
        }

        #region 角色定位事件
        /// <summary>
        /// Handles only OnMatchOutEffect, which removes both idle models so that a later InitIdle
        /// with a prefab instantiates fresh ones.
        /// </summary>
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:

                    if (_spineIdle1p != null)
                    {
                        Destroy(_spineIdle1p.gameObject);
                    }

                    if (_spineIdle2p != null)
                    {
                        Destroy(_spineIdle2p.gameObject);
                    }

                    // Destroy takes effect only at the end of the frame. Clearing the fields at
                    // once makes CloneIdle see null even within the same frame.
                    _spineIdle1p = null;
                    _spineIdle2p = null;
                    break;
            }
        }
        #endregion

        #region 振動事件
        /// <summary>
        /// The check against the local config runs before any dispatch, so with vibration turned
        /// off no event type reaches _canvasVibration.
        /// </summary>
        public void OnEventTrigger(VibrationEvent events)
        {
            if (false == Singleton<LocalConfig>.Inst.GetData().Vibration)
            {
                return; // 震動開關沒開
            }

            switch (events.Type)
            {
                case VibrationEventType.Set:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    break;

                case VibrationEventType.Pop:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    break;

                case VibrationEventType.Short:
                    _canvasVibration.ShortVibration();
                    break;

                case VibrationEventType.Hit:
                    // The Hit vibration takes its strength from the ultimate and critical flags
                    // instead of the time and size values used by Set and Pop.
                    _canvasVibration.DoHitVibration(events.IsUlt4th,events.IsCritHit);
                    break;
            }
        }
        #endregion

        #region 遊戲節奏事件
        /// <summary>
        /// Pause and resume are handled the same way: the event's TimeScale is pushed to every
        /// actor this layer owns, and actors not yet created are skipped.
        /// </summary>
        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.RhythmPause:
                case TimeScaleEventType.RhythmResume:
                    _spineIdle1p?.SetAnimationTimeScale(events.TimeScale);
                    _spineIdle2p?.SetAnimationTimeScale(events.TimeScale);
                    _castActor1p?.SetAnimationTimeScale(events.TimeScale);
                    _castActor2p?.SetAnimationTimeScale(events.TimeScale);
                    _actionActor1p?.SetAnimationTimeScale(events.TimeScale);
                    _actionActor2p?.SetAnimationTimeScale(events.TimeScale);

                    if (_characterPowerfulStrikeActor1p != null)
                    {
                        _characterPowerfulStrikeActor1p.SetAnimationTimeScale(events.TimeScale);
                    }

                    if (_characterPowerfulStrikeActor2p != null)
                    {
                        _characterPowerfulStrikeActor2p.SetAnimationTimeScale(events.TimeScale);
                    }

                    if (_characterBreakShieldActor1p != null)
                    {
                        _characterBreakShieldActor1p.SetAnimationTimeScale(events.TimeScale);
                    }

                    if (_characterBreakShieldActor2p != null)
                    {
                        _characterBreakShieldActor2p.SetAnimationTimeScale(events.TimeScale);
                    }

                    // Walks the container's children instead of the pools. This also reaches skill
                    // actors that were kept playing after ClearAll(true) replaced the lists, and
                    // children without a CustomizationActor are skipped.
                    for (int i = 0; i < _rectSkill1p.childCount; i++)
                    {
                        _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                    }

                    for (int i = 0; i < _rectSkill2p.childCount; i++)
                    {
                        _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                    }
                    break;
            }
        }
        #endregion

        #region 技能演出事件
        /// <summary>
        /// Main dispatcher for skill events. Buff events go to the buff controller, strike and
        /// shield events go to the hit actors, and casting, release, idle and clear events change
        /// the per-player actors and casting state.
        /// </summary>
        public void OnEventTrigger(CharacterSkillEvent events)
        {
            switch (events.Type)
            {
                case CharacterSkillEventType.CloneBuff:
                    // Buff calls are keyed by target and ReleaseID, so RemoveBuff later removes
                    // only the buffs belonging to that release.
                    _customizationBuffController.CloneBuff(events.BuffClass, events.Target, events.ReleaseID);
                    break;

                case CharacterSkillEventType.UpdateBuffStacked:
                    _customizationBuffController.UpdateBuffStacked(events.BuffClass, events.Target, events.ReleaseID, events.BuffStack);
                    break;

                case CharacterSkillEventType.RemoveBuff:
                    _customizationBuffController.RemoveBuffID(events.Target, events.ReleaseID);
                    break;

                case CharacterSkillEventType.ClearBuffEffect:
                    _customizationBuffController.Clear();
                    break;

                case CharacterSkillEventType.HitShield:
                    HitShield(events.Target, events.SquelchSkeletonDataAsset, events.AudioClip, events.SkillType);
                    break;

                case CharacterSkillEventType.CastingOff:
                case CharacterSkillEventType.Daze:
                case CharacterSkillEventType.Sleep:
                case CharacterSkillEventType.Hit:
                    // Of the four grouped events, only CastingOff clears the casting ID. After
                    // Daze, Sleep or Hit the ID stays set, so a later unforced Idle still leaves
                    // the cast bar alone.
                    if (events.Type == CharacterSkillEventType.CastingOff)
                    {
                        SetCastingSkillId(events.Target, 0);
                    }

                    // 讀條中斷、暈眩、睡眠或受擊時，清除閒置模型演出
                    if (events.Target == Target1P)
                    {
                        // Unlike most handlers here, a target that is neither "1p" nor "2p" clears
                        // nothing.
                        _spineIdle1p?.Clear();
                    }
                    else if (events.Target == Target2P)
                    {
                        _spineIdle2p?.Clear();
                    }
                    break;

                case CharacterSkillEventType.CastingOn:
                    CastingSkill(events.SkillID, events.ReleaseID, events.Target);
                    break;

                case CharacterSkillEventType.ReleaseSkill:
                    string releaseTarget = events.Target;
                    ReleaseSkill(events.SkillID, releaseTarget, events.ReleaseID, events.Duration);
                    break;

                case CharacterSkillEventType.ClearAll:
                    ClearAll();
                    break;

                case CharacterSkillEventType.ResultClearAll:
                    // Same teardown as ClearAll, except skill effects still playing are left to
                    // finish.
                    ClearAll(true);
                    break;

                case CharacterSkillEventType.RemoveReleaseID:
                    DestroySkill(events.RemoveReleaseID, events.Target, events.BreakType);
                    break;

                case CharacterSkillEventType.InitIdle:
                    // The buff controller is checked before the idle model is cloned, and this
                    // happens on every InitIdle, even one that creates nothing.
                    _customizationBuffController.CheckActor();
                    CloneIdle(events.PrefabIdle, events.Target);
                    break;

                case CharacterSkillEventType.PowerfulStrike:
                    PowerfulStrike(events.Target, events.SkillID, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;

                case CharacterSkillEventType.NormalStrike:
                    NormalStrike(events.Target, events.SkillID, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;

                case CharacterSkillEventType.BreakShield:
                    BreakShield(events.Target, events.SquelchSkeletonDataAsset, events.AudioClip, events.SkillType);
                    break;

                case CharacterSkillEventType.NormalBuffStrike:
                    NormalBuffStrike(events.Target, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;

                case CharacterSkillEventType.PowerBuffStrike:
                    PowerBuffStrike(events.Target, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;

                case CharacterSkillEventType.Idle:
                    /* 回到閒置時需要做清理動作 */
                    if (IsCasting(events.Target) && (false == events.IsForce || IsUninterruptibleCasting(events.Target)))
                    {
                        break; // 普通技能讀條不清理
                    }

                    // Reached when not casting or on a forced interrupt. Any target other than
                    // "1p" resets the 2p cast bar.
                    SetCastingSkillId(events.Target, 0);

                    if (events.Target == Target1P)
                    {
                        _castActor1p?.Reset();
                    }
                    else
                    {
                        _castActor2p?.Reset();
                    }
                    break;
            }
        }
        #endregion

        /// <summary>
        /// GetComponent requires CustomizationBuffController and PowerfulStrikeActor to sit on this
        /// same GameObject. The nodes are found by fixed child names under this transform.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            _customizationBuffController = GetComponent<CustomizationBuffController>();
            _customizationBuffController.InitializeUI();

            _powerfulStrikeActor = GetComponent<PowerfulStrikeActor>();

            _canvasVibration = RootTransformCache.Select(transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();

            _rectIdle1p = RootTransformCache.Select(transform, "Top_P1_idle").GetComponent<RectTransform>();
            _rectIdle2p = RootTransformCache.Select(transform, "Top_P2_idle").GetComponent<RectTransform>();
            _rectSkill1p = RootTransformCache.Select(transform, "Top_P1_skill").GetComponent<RectTransform>();
            _rectSkill2p = RootTransformCache.Select(transform, "Top_P2_skill").GetComponent<RectTransform>();

            _rectHit1p = RootTransformCache.Select(transform, "Top_P1_hit").GetComponent<RectTransform>();
            _rectHit2p = RootTransformCache.Select(transform, "Top_P2_hit").GetComponent<RectTransform>();

            _rectCast2p = RootTransformCache.Select(transform, "Top_P2_cast").GetComponent<RectTransform>();
            _rectCast1p = RootTransformCache.Select(transform, "Top_P1_cast").GetComponent<RectTransform>();
            _rectAction2p = RootTransformCache.Select(transform, "Top_P2_action").GetComponent<RectTransform>();
            _rectAction1p = RootTransformCache.Select(transform, "Top_P1_action").GetComponent<RectTransform>();

            // The strike and shield actors are child objects named "CharacterPowerfulStrike" and
            // "CharacterBreakShieldActor" under each hit node, and each is initialized with its
            // own player tag.
            _characterPowerfulStrikeActor1p = _rectHit1p.transform.Find("CharacterPowerfulStrike")?.GetComponent<CharacterPowerfulStrikeActor>();
            _characterPowerfulStrikeActor2p = _rectHit2p.transform.Find("CharacterPowerfulStrike")?.GetComponent<CharacterPowerfulStrikeActor>();
            _characterPowerfulStrikeActor1p.InitializeUI(Target1P);
            _characterPowerfulStrikeActor2p.InitializeUI(Target2P);

            _characterBreakShieldActor1p = _rectHit1p.transform.Find("CharacterBreakShieldActor")?.GetComponent<CharacterBreakShieldActor>();
            _characterBreakShieldActor2p = _rectHit2p.transform.Find("CharacterBreakShieldActor")?.GetComponent<CharacterBreakShieldActor>();
            _characterBreakShieldActor1p.InitializeUI(Target1P);
            _characterBreakShieldActor2p.InitializeUI(Target2P);
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            // All four event types are subscribed together, and UnregisterEvent removes the same
            // four, so the handlers run only between these two calls.
            EventMGR.Subscribe<VibrationEvent>(this);
            EventMGR.Subscribe<CharacterSkillEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<VibrationEvent>(this);
            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        #region 創建閒置模型
        /// <summary>
        /// The first call that brings a prefab builds the idle model and starts loading. A later
        /// call reloads the actors when the cast actor is missing and no load is running, for
        /// example after ClearAll destroyed it while the idle model survived. A call with no prefab
        /// and no idle model also takes that reload branch.
        /// </summary>
        private void CloneIdle(GameObject prefab, string target)
        {
            // ====== 1p ======
            if (target == Target1P)
            {
                if (_spineIdle1p == null && prefab != null)
                {
                    GameObject instance = Instantiate(prefab, _rectIdle1p);
                    _spineIdle1p = instance.GetComponent<CustomizationDefaultActor>();
                    _spineIdle1p.InitializeUI(target);

                    // The flag is set before StartCoroutine because the coroutine starts running
                    // at once, up to its first yield.
                    _isLoading1p = true;
                    StartCoroutine(LoadPrefab1p());
                }
                else if (_castActor1p == null && !_isLoading1p)
                {
                    _isLoading1p = true;
                    StartCoroutine(LoadPrefab1p());
                }
            }

            // ====== 2p ======
            if (target == Target2P)
            {
                if (_spineIdle2p == null && prefab != null)
                {
                    GameObject instance = Instantiate(prefab, _rectIdle2p);
                    _spineIdle2p = instance.GetComponent<CustomizationDefaultActor>();
                    _spineIdle2p.InitializeUI(target);

                    _isLoading2p = true;
                    StartCoroutine(LoadPrefab2p());
                }
                else if (_castActor2p == null && !_isLoading2p)
                {
                    _isLoading2p = true;
                    StartCoroutine(LoadPrefab2p());
                }
            }

            // Strike positions are refreshed for both players on every call, whichever target the
            // event named.
            _characterPowerfulStrikeActor1p.SetLocalPosition(Target1P);
            _characterPowerfulStrikeActor2p.SetLocalPosition(Target2P);
        }

        /// <summary>
        /// Runs three loads in order and waits for each: one cast actor, one action actor, then
        /// SkillCloneCount skill actors. Each callback stores or appends the actor as it is
        /// created. A failed cast or action load only logs, and the rest still loads.
        /// </summary>
        private IEnumerator LoadPrefab1p()
        {
            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_casting.prefab", _rectCast1p, 1,
                actor => { _castActor1p = actor; });

            if (_castActor1p != null)
            {
                _castActor1p.InitializeCastUI();
            }
            else
            {
                Debug.LogError("[SkillLayertop] 1p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_action.prefab", _rectAction1p, 1,
                actor => { _actionActor1p = actor; });

            if (_actionActor1p == null)
            {
                Debug.LogError("[SkillLayertop] 1p 動作節點載入失敗，本層無動作演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_skill.prefab", _rectSkill1p, Singleton<GameData>.Inst.SkillCloneCount,
                actor => { _skillActor1p.Add(actor); });

            // The user skill list is added twice, so each skill can have two actors and can play
            // twice at the same time. For example, [11,12,13] becomes [11,12,13,11,12,13]. With
            // six clones each actor i gets entry i. With four clones, 11 gets two actors, 12 and
            // 13 get one each, and the error is logged.
            List<int> skillList = new List<int>();
            skillList.Clear();
            skillList.AddRange(Singleton<GameData>.Inst.UserSkillList);
            skillList.AddRange(Singleton<GameData>.Inst.UserSkillList);

            int assignCount = Mathf.Min(skillList.Count, _skillActor1p.Count);

            if (assignCount < skillList.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target1P} 技能節點不足：需要 {skillList.Count} 份、實際 {_skillActor1p.Count} 份");
            }

            // Actors past assignCount are left without a skill ID, so ReleaseSkill never picks
            // them.
            for (int i = 0; i < assignCount; i++)
            {
                _skillActor1p[i].SetSkillID(skillList[i]);
                _skillActor1p[i].InitializeSkillUI(skillList[i], LayerName, Target1P);
            }

            // The flag is cleared only after all three loads finish, so CloneIdle cannot start an
            // overlapping load partway through.
            _isLoading1p = false; // 允許下次再生成

            // Reports to the base service that this player's assets on the "top" layer have
            // finished loading.
            BaseServiceEvent.Trigger(BaseServiceEventType.GameFinishLoadAsset,
                null, target: Target1P, layer: LayerName,
                false, false, false);
        }

        /// <summary>
        /// Mirrors LoadPrefab1p for the 2p nodes and fields.
        /// </summary>
        private IEnumerator LoadPrefab2p()
        {
            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_casting.prefab", _rectCast2p, 1,
                actor => { _castActor2p = actor; });

            if (_castActor2p != null)
            {
                _castActor2p.InitializeCastUI();
            }
            else
            {
                Debug.LogError("[SkillLayertop] 2p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_action.prefab", _rectAction2p, 1,
                actor => { _actionActor2p = actor; });

            if (_actionActor2p == null)
            {
                Debug.LogError("[SkillLayertop] 2p 動作節點載入失敗，本層無動作演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_skill.prefab", _rectSkill2p, Singleton<GameData>.Inst.SkillCloneCount,
                actor => { _skillActor2p.Add(actor); });

            List<int> skillList = new List<int>();
            skillList.Clear();
            // The 2p pool is built from PlayerSkillList, whereas the 1p pool uses UserSkillList.
            // It is likewise doubled to allow two concurrent plays per skill.
            skillList.AddRange(Singleton<GameData>.Inst.PlayerSkillList);
            skillList.AddRange(Singleton<GameData>.Inst.PlayerSkillList);

            int assignCount = Mathf.Min(skillList.Count, _skillActor2p.Count);

            if (assignCount < skillList.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target2P} 技能節點不足：需要 {skillList.Count} 份、實際 {_skillActor2p.Count} 份");
            }

            for (int i = 0; i < assignCount; i++)
            {
                _skillActor2p[i].SetSkillID(skillList[i]);
                _skillActor2p[i].InitializeSkillUI(skillList[i], LayerName, Target2P);
            }

            _isLoading2p = false; // 允許下次再生成

            BaseServiceEvent.Trigger(BaseServiceEventType.GameFinishLoadAsset,
                null, target: Target2P, layer: LayerName,
                false, false, false);
        }

        #endregion

        #region 釋放技能
        /// <summary>
        /// The casting ID is cleared before the table lookup, so even an unknown skill ends the
        /// cast state. If no free actor matches, nothing plays and the cast bar is not reset, but
        /// the action actor has already been reset.
        /// </summary>
        private void ReleaseSkill(int skillID, string target, int releaseID, int duration)
        {
            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            SetCastingSkillId(target, 0);

            if (skill == null)
            {
                Debug.LogWarning($"[SkillLayer{LayerName}] 查無技能 SkillID={skillID}，略過釋放演出");
                return;
            }

            CustomizationActor actor = null;

            if (target == Target1P)
            {
                foreach (var item in _skillActor1p)
                {
                    // 該技能 未播放
                    if (item.GetSkillID() == skillID && false == item.GetState())
                    {
                        actor = item;
                        break;
                    }
                }

                _actionActor1p?.Reset();
            }
            else
            {
                foreach (var item in _skillActor2p)
                {
                    // 該技能 未播放
                    if (item.GetSkillID() == skillID && false == item.GetState())
                    {
                        actor = item;
                        break;
                    }
                }

                _actionActor2p?.Reset();
            }

            if (actor != null)
            {
                // Moves the chosen actor to sibling position 10 under its container, which sets
                // its draw order among the other skill actors.
                actor.GetComponent<RectTransform>().SetSiblingIndex(SkillSiblingIndex);
                int skillType = skill.SKILL_TYPE;

                // 結界技能和護罩技能需要指定開始， 循環， 結束動畫名稱， 持續時間
                if (skillType == 22 || skillType == 23)
                {
                    actor.Shield(skillID, "top_" + target + "_start", "top_" + target + "_loop", "top_" + target + "_finish", duration, releaseID, false);

                    // 重置讀條
                    if (target == Target1P) _castActor1p?.CastingSkill("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
                    else _castActor2p?.CastingSkill("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
                }
                else
                {
                    // Other skill types play through Skill with the layer and target. The cast-bar
                    // call after it is the same as in the shield branch.
                    actor.Skill(skillID, releaseID, false, LayerName, target);

                    // 重置讀條
                    if (target == Target1P) _castActor1p?.CastingSkill("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
                    else _castActor2p?.CastingSkill("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
                }
            }
        }
        #endregion

        #region 讀條演出
        /// <summary>
        /// Records the skill as casting so that an unforced Idle will not reset the bar. The idle
        /// model is hidden here and is not shown again anywhere in this class. Target "2p" plays
        /// "cast_time_top_2p_start" and then "cast_time_top_2p_loop".
        /// </summary>
        private void CastingSkill(int skillID, int releaseID, string target)
        {
            SetCastingSkillId(target, skillID);

            if (target == Target1P)
            {
                if (_spineIdle1p != null)
                {
                    _spineIdle1p.gameObject.SetActive(false);
                }
                _castActor1p?.Casting("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
            }
            else
            {
                if (_spineIdle2p != null)
                {
                    _spineIdle2p.gameObject.SetActive(false);
                }
                _castActor2p?.Casting("cast_time_top_" + target + "_start", "cast_time_top_" + target + "_loop", false, skillID, releaseID);
            }
        }

        /// <summary>
        /// Any target other than "1p" writes the 2p slot.
        /// </summary>
        private void SetCastingSkillId(string target, int skillID)
        {
            if (target == Target1P)
            {
                _castingSkillId1p = skillID;
                return;
            }

            _castingSkillId2p = skillID;
        }

        private bool IsCasting(string target)
        {
            int skillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;
            return skillID != 0;
        }

        /// <summary>
        /// A skill counts as uninterruptible when its SPECIAL_EFFECT list contains 1. A skill ID
        /// with no table entry counts as interruptible.
        /// </summary>
        private bool IsUninterruptibleCasting(string target)
        {
            int skillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;

            if (skillID == 0)
            {
                return false;
            }

            SkillClass skill = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            return skill != null && skill.SPECIAL_EFFECT.Contains(1);
        }
        #endregion

        #region 移除技能演出 

        /// <summary>
        /// Resets the target's cast and action actors, then hands the release ID and break type to
        /// every skill actor under the container. Each actor decides for itself whether it belongs
        /// to that release.
        /// </summary>
        private void DestroySkill(int releaseID, string target, string breakType)
        {
            RectTransform rectTransformTarget = new RectTransform();

            if (target == Target1P)
            {
                rectTransformTarget = _rectSkill1p;
                _castActor1p?.Reset();
                _actionActor1p?.Reset();
            }
            else
            {
                rectTransformTarget = _rectSkill2p;
                _castActor2p?.Reset();
                _actionActor2p?.Reset();
            }

            // A forward loop is fine here because Destroy is deferred, so childCount does not
            // change during the loop.
            for (int i = 0; i < rectTransformTarget.childCount; i++)
            {
                rectTransformTarget.GetChild(i).GetComponent<CustomizationActor>().DestroyByReleaseID(releaseID, breakType);
            }
        }
        #endregion

        #region 清除演出
        // keepPlayingSkill：
        //   false（戰鬥中下一回合會重建）：直接 Destroy。
        //   true （結算畫面前）：技能演出還在播就先讓它播完再清（見 CustomizationSkillBase.TryKeepUntilFinished）。
        private void ClearAll(bool keepPlayingSkill = false)
        {
            // Children go first, then the pools are replaced, so actors left playing by
            // keepPlayingSkill can no longer be reached through the lists or picked by
            // ReleaseSkill. The idle models are not touched.
            DestroyAllChildren(_rectSkill1p, keepPlayingSkill);
            DestroyAllChildren(_rectSkill2p, keepPlayingSkill);

            _skillActor1p = new List<CustomizationActor>();
            _skillActor2p = new List<CustomizationActor>();

            _castingSkillId1p = 0;
            _castingSkillId2p = 0;

            // Cast and action actors are destroyed and set to null. This is what lets the next
            // CloneIdle see _castActor null and start a fresh load.
            DestroyActor(_castActor1p); _castActor1p = null;
            DestroyActor(_actionActor1p); _actionActor1p = null;
            DestroyActor(_castActor2p); _castActor2p = null;
            DestroyActor(_actionActor2p); _actionActor2p = null;

            _customizationBuffController.Clear();
        }

        /// <summary>
        /// 清除某個容器底下所有子物件
        /// </summary>
        private void DestroyAllChildren(Transform parent, bool keepPlayingSkill = false)
        {
            // Children kept by TryKeepUntilFinished stay in place. Every other child is
            // unregistered from the playing set before it is destroyed.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;

                if (keepPlayingSkill && CustomizationSkillBase.TryKeepUntilFinished(child))
                {
                    continue; // 還在播的技能先留著，自己播完才回收（避免看到演出被硬截斷）
                }

                CustomizationSkillBase.UnregisterPlaying(child);
                Destroy(child);
            }
        }
        #endregion

        #region 打擊演出

        /// <summary>
        /// Only the 2p target gets a strike effect, and 1p events are ignored. The animation name
        /// comes from PowerfulStrikeActor by skill ID, and the second name is "{skillID}_super".
        /// </summary>
        private void PowerfulStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target2P)
            {
                string sAnimationName = _powerfulStrikeActor.GetPowerfulStrike(skillID);
                _characterPowerfulStrikeActor2p.SetSpine(dataAsset, sAnimationName, $"{skillID}_{AnimSuperSuffix}", clip);
            }
        }

        /// <summary>
        /// Same as PowerfulStrike, but takes the normal-strike name from PowerfulStrikeActor and
        /// "{skillID}_normal".
        /// </summary>
        private void NormalStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target2P)
            {
                string sAnimationName = _powerfulStrikeActor.GetNormalStrike(skillID);
                _characterPowerfulStrikeActor2p.SetSpine(dataAsset, sAnimationName, $"{skillID}_{AnimNormalSuffix}", clip);
            }
        }

        /// <summary>
        /// Buff strikes ignore the skill and always play "hit_massive" with "super" on the 2p
        /// strike actor, or "hit_small" with "normal" for NormalBuffStrike.
        /// </summary>
        private void PowerBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target2P)
            {
                _characterPowerfulStrikeActor2p.SetSpine(dataAsset, AnimHitMassive, AnimSuperSuffix, clip);
            }
        }

        private void NormalBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target2P)
            {
                _characterPowerfulStrikeActor2p.SetSpine(dataAsset, AnimHitSmall, AnimNormalSuffix, clip);
            }
        }

        /// <summary>
        /// Type 22 applies only when the target is "2p", while type 23 applies to any target. Both
        /// are played on the 2p break actor with the real target passed in. For example, type 23
        /// with target "1p" plays "1Pbreak_barrier" with target "1p". Any other type does nothing.
        /// </summary>
        private void BreakShield(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null, int skillType = 0)
        {
            string motionName = "";
            bool isShield = false;

            if (skillType == 22 && target == Target2P)
            {
                motionName = "1Pbreak_shield"; // 護盾
                isShield = true;
            }

            if (skillType == 23)
            {
                motionName = "1Pbreak_barrier"; // 結界
                isShield = true;
            }

            if (isShield)
            {
                _characterBreakShieldActor2p.SetTargetBreak(target);
                _characterBreakShieldActor2p.SetSpine(dataAsset, motionName, clip);
            }
        }

        /// <summary>
        /// Uses the same selection rules as BreakShield but plays the hit animations,
        /// "1Phit_shield" or "1Phit_barrier", instead of the break animations.
        /// </summary>
        private void HitShield(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null, int skillType = 0)
        {
            string motionName = "";
            bool isShield = false;

            if (skillType == 22 && target == Target2P)
            {
                motionName = "1Phit_shield"; // 護盾
                isShield = true;
            }

            if (skillType == 23)
            {
                motionName = "1Phit_barrier"; // 結界
                isShield = true;
            }

            if (isShield)
            {
                _characterBreakShieldActor2p.SetTargetBreak(target);
                _characterBreakShieldActor2p.SetSpine(dataAsset, motionName, clip);
            }
        }
        #endregion
    }
}
