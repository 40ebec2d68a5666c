/*
 * Turns skill, time-scale, vibration and match events into Spine and actor animations on the
 * bottom canvas layer, for two sides keyed by the strings "1p" and "2p". InitializeUI looks up the
 * container transforms and helper components that every handler relies on. An InitIdle event then
 * creates a side's idle actor and starts a coroutine that loads that side's cast, action and
 * pooled skill actors and binds skill IDs to them. CastingOn, ReleaseSkill, Idle and
 * RemoveReleaseID share per-side state (the casting skill ID, where 0 means none, plus the
 * ultimate and loading flags) and use it to start and reset those actors. ClearAll tears the
 * loaded actors down, and a later InitIdle loads them again.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Other;
using Utility.Singleton;
using DG.Tweening;
using Spine.Unity;
using System.Linq;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;

namespace Utility
{
    /// <summary>
    /// Handlers run only while subscribed through RegisterEvent and stop after UnregisterEvent.
    /// </summary>
    public class CanvasSkillLayerBottom : BaseUIController, IEventListener<CharacterSkillEvent>, IEventListener<TimeScaleEvent>, IEventListener<VibrationEvent>, IEventListener<FightMatchCharacterEvent>
    {
        /// <summary>
        /// Many methods test only for Target1P and treat any other string as the 2p side. This
        /// holds for ReleaseSkill, CastingSkill, SetCastingSkillId, IsCasting, the Idle branch,
        /// DestroySkill and UltimateEnd.
        /// </summary>
        private const string Target1P = "1p";
        private const string Target2P = "2p";
        /// <summary>
        /// A non-ultimate skill actor is moved to this child index in its container before it
        /// plays, which changes its draw order among its siblings.
        /// </summary>
        private const int SkillSiblingIndex = 10;
        /// <summary>
        /// Used in log prefixes, passed to InitializeSkillUI and Skill, and sent with
        /// GameFinishLoadAsset so the receiver can tell which layer finished loading.
        /// </summary>
        private const string LayerName = "bottom";

        private const string AnimHitMassive = "hit_massive";
        private const string AnimHitSmall = "hit_small";
        /// <summary>
        /// PowerfulStrike and NormalStrike append these suffixes to the skill ID, so skill 1203
        /// gives "1203_super" or "1203_normal". The two buff strikes pass the bare suffix.
        /// </summary>
        private const string AnimSuperSuffix = "super";
        private const string AnimNormalSuffix = "normal";
        /// <summary>
        /// A SKILL_RANK equal to this value sets the side's ultimate flag in ReleaseSkill. It also
        /// limits that release to the cast animation, without playing the pooled skill actor.
        /// </summary>
        private const int SkillRank4 = 4;

        /// <summary>
        /// Pooled skill actors filled by the load coroutines and searched by ReleaseSkill. ClearAll
        /// swaps in new empty lists, while the actors themselves are destroyed through their
        /// container's children.
        /// </summary>
        private System.Collections.Generic.List<CustomizationActor> _skillActor1p = new System.Collections.Generic.List<CustomizationActor>();
        private System.Collections.Generic.List<CustomizationActor> _skillActor2p = new System.Collections.Generic.List<CustomizationActor>();

        /// <summary>
        /// Parents for the idle actors created in CloneIdle.
        /// </summary>
        private RectTransform _rectIdle1p;
        private RectTransform _rectIdle2p;

        /// <summary>
        /// Parents for the pooled skill actors; handlers that must reach every skill actor iterate
        /// these children instead of the lists.
        /// </summary>
        private RectTransform _rectSkill1p;
        private RectTransform _rectSkill2p;

        /// <summary>
        /// Created at most once per side by CloneIdle and destroyed on OnMatchOutEffect; null means
        /// CloneIdle may create it again.
        /// </summary>
        private CustomizationDefaultActor _spineIdle1p;
        private CustomizationDefaultActor _spineIdle2p;

        /// <summary>
        /// Set when a rank-4 skill is released and cleared per side by UltimateEnd or for both
        /// sides at match-out; CheckUltimate acts only when both are true.
        /// </summary>
        private bool _isUltimate1p = false;
        private bool _isUltimate2p = false;

        //主攻動畫
        private RectTransform _rectHit2p;
        /// <summary>
        /// The hit containers hold the strike and break-shield actors; the cast and action
        /// containers receive the actors loaded by the coroutines.
        /// </summary>
        private RectTransform _rectHit1p;
        private RectTransform _rectCast2p;
        private RectTransform _rectCast1p;
        private RectTransform _rectAction2p;
        private RectTransform _rectAction1p;
        /// <summary>
        /// Found by child name under the hit containers during InitializeUI.
        /// </summary>
        private CharacterPowerfulStrikeActor _characterPowerfulStrikeActor1p;
        private CharacterPowerfulStrikeActor _characterPowerfulStrikeActor2p;
        private CharacterBreakShieldActor _characterBreakShieldActor1p;
        private CharacterBreakShieldActor _characterBreakShieldActor2p;

        private CanvasVibration _canvasVibration;
        private PowerfulStrikeActor _powerfulStrikeActor;
        private CustomizationBuffController _customizationBuffController;

        // 讀條 / 動作共用節點
        private CustomizationActor _castActor1p;
        /// <summary>
        /// One shared cast actor and one shared action actor per side. Each stays null until the
        /// load coroutine's callback assigns it, and every use goes through ?. so a missing actor
        /// skips its animation.
        /// </summary>
        private CustomizationActor _actionActor1p;

        private CustomizationActor _castActor2p;
        private CustomizationActor _actionActor2p;

        /// <summary>
        /// Set true before a load coroutine starts and false when it ends, so CloneIdle cannot
        /// start a second load for the same side while one is running.
        /// </summary>
        private bool _isLoading1p;
        private bool _isLoading2p;

        /// <summary>
        /// Skill currently being cast per side, 0 when none. CastingOn sets it; CastingOff,
        /// ReleaseSkill, a passing Idle and ClearAll reset it to 0.
        /// </summary>
        private int _castingSkillId1p;
        private int _castingSkillId2p;

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Only the lists are emptied; the actors are children of this object's hierarchy.
            _skillActor1p.Clear();
            _skillActor2p.Clear();
        }

        private static void DestroyActor(CustomizationActor actor)
        {
            // Unity's overloaded == also treats an already-destroyed object as null, so such an
            // actor is skipped.
            if (actor == null) return;
            GameObject.Destroy(actor.gameObject);
        }

        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                // Match-out resets both ultimate flags and removes the idle actors so the next
                // InitIdle builds fresh ones.
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    //重製大招判斷
                    _isUltimate1p = false;
                    _isUltimate2p = false;
                    if (_spineIdle1p != null)
                    {
                        GameObject.Destroy(_spineIdle1p.gameObject);
                    }
                    if (_spineIdle2p != null)
                    {
                        GameObject.Destroy(_spineIdle2p.gameObject);
                    }
                    // Destroy takes effect at the end of the frame, so the fields are nulled
                    // explicitly for CloneIdle's null check to see the actors as gone at once.
                    _spineIdle1p = null;
                    _spineIdle2p = null;
                    break;
            }
        }

        public void OnEventTrigger(VibrationEvent events)
        {
            // When vibration is off in the local config, every vibration kind is dropped,
            // including hit vibration.
            if (!Singleton<LocalConfig>.Inst.GetData().Vibration)
            {
                return;
            }
            switch (events.Type)
            {
                case VibrationEventType.DoVibration:
                    _canvasVibration.DoVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.PopVibration:
                    _canvasVibration.PopVibration(events.Time, events.Size);
                    break;
                case VibrationEventType.ShortVibration:
                    _canvasVibration.ShortVibration();
                    break;
                case VibrationEventType.DoHitVibration:
                    _canvasVibration.DoHitVibration(events.IsUlt4th, events.IsCritHit);
                    break;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                // PausePlayIn and NormalSpeed both apply the event's TimeScale to every live
                // actor; other time-scale types are ignored.
                case TimeScaleEventType.PausePlayIn:
                case TimeScaleEventType.NormalSpeed:
                    _spineIdle1p?.SetAnimationTimeScale(events.TimeScale);
                    _spineIdle2p?.SetAnimationTimeScale(events.TimeScale);
                    //讀條動畫
                    _castActor1p?.SetAnimationTimeScale(events.TimeScale);
                    _castActor2p?.SetAnimationTimeScale(events.TimeScale);
                    //放絕的動畫
                    _actionActor1p?.SetAnimationTimeScale(events.TimeScale);
                    _actionActor2p?.SetAnimationTimeScale(events.TimeScale);
                    //主攻動畫
                    if (_characterPowerfulStrikeActor1p != null)
                    {
                        _characterPowerfulStrikeActor1p.SetAnimationTimeScale(events.TimeScale);
                    }
                    if (_characterPowerfulStrikeActor2p != null)
                    {
                        _characterPowerfulStrikeActor2p.SetAnimationTimeScale(events.TimeScale);
                    }
                    //盾破碎時間
                    if (_characterBreakShieldActor1p != null)
                    {
                        _characterBreakShieldActor1p.SetAnimationTimeScale(events.TimeScale);
                    }
                    if (_characterBreakShieldActor2p != null)
                    {
                        _characterBreakShieldActor2p.SetAnimationTimeScale(events.TimeScale);
                    }
                    // Iterating the container's children also reaches skill actors that
                    // ClearAll(true) kept alive after the lists were replaced.
                    for (int i = 0; i < _rectSkill1p.childCount; ++i)
                    {
                        _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                    }
                    for (int i = 0; i < _rectSkill2p.childCount; ++i)
                    {
                        _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>()?.SetAnimationTimeScale(events.TimeScale);
                    }
                    break;
            }
        }

        public void OnEventTrigger(CharacterSkillEvent events)
        {
            switch (events.Type)
            {
                case CharacterSkillEventType.CastingOn:
                    CastingSkill(events.SkillID, events.ReleaseID, events.Target);
                    break;
                case CharacterSkillEventType.CastingOff:
                case CharacterSkillEventType.Daze:
                case CharacterSkillEventType.Sleep:
                case CharacterSkillEventType.Hit:
                    // All four types clear the target's idle animation, but only CastingOff also
                    // clears the casting ID. A Daze during a cast leaves IsCasting true. Here the
                    // target is compared against both strings, so any other string clears neither
                    // side.
                    if (events.Type == CharacterSkillEventType.CastingOff)
                    {
                        SetCastingSkillId(events.Target, 0);
                    }
                    if (events.Target == Target1P)
                    {
                        _spineIdle1p?.Clear();
                    }
                    if (events.Target == Target2P)
                    {
                        _spineIdle2p?.Clear();
                    }
                    break;
                case CharacterSkillEventType.Idle:
                    // The cast is reset when the side is not casting, or when the Idle is forced
                    // and the current cast is interruptible. Example: during a cast whose
                    // SPECIAL_EFFECT contains 1, a forced or unforced Idle changes nothing; during
                    // any other cast only a forced Idle resets it.
                    if (!IsCasting(events.Target) || (events.IsForce && !IsUninterruptibleCasting(events.Target)))
                    {
                        SetCastingSkillId(events.Target, 0);
                        if (events.Target == Target1P)
                        {
                            _castActor1p?.Reset();
                        }
                        else
                        {
                            _castActor2p?.Reset();
                        }
                    }
                    break;
                case CharacterSkillEventType.ReleaseSkill:
                    string target = events.Target;
                    ReleaseSkill(events.SkillID, target, events.ReleaseID, events.Duration);
                    break;
                case CharacterSkillEventType.ClearAll:
                    ClearAll();
                    break;
                case CharacterSkillEventType.ResultClearAll:
                    // Same as ClearAll, except skill actors that TryKeepUntilFinished accepts stay
                    // under their containers.
                    ClearAll(true);
                    break;
                case CharacterSkillEventType.RemoveReleaseID:
                    DestroySkill(events.RemoveReleaseID, events.Target, events.BreakType);
                    break;
                case CharacterSkillEventType.InitIdle:
                    // The buff controller checks its actors before the idle actor is created or
                    // the side's loading is restarted.
                    _customizationBuffController.CheckActor();
                    CloneIdle(events.PrefabIdle, events.Target);
                    break;
                case CharacterSkillEventType.UltimateCheck:
                    CheckUltimate(events.Target);
                    break;
                case CharacterSkillEventType.UltimateEnd:
                    UltimateEnd(events.Target);
                    break;
                case CharacterSkillEventType.PowerfulStrike:
                    //超重擊
                    PowerfulStrike(events.Target, events.SkillID, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;
                case CharacterSkillEventType.CloneBuff:
                    // Buff display is handled entirely by the buff controller, keyed by side and
                    // release ID.
                    _customizationBuffController.CloneBuff(events.BuffClass, events.Target, events.ReleaseID);
                    break;
                case CharacterSkillEventType.UpdateBuffStacked:
                    _customizationBuffController.UpdateBuffStacked(events.BuffClass, events.Target, events.ReleaseID, events.BuffStack);
                    break;
                case CharacterSkillEventType.RemoveBuff:
                    _customizationBuffController.RemoveBuffID(events.Target, events.ReleaseID);
                    break;
                case CharacterSkillEventType.NormalStrike:
                    NormalStrike(events.Target, events.SkillID, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;
                case CharacterSkillEventType.BreakShield:
                    //破防護罩
                    BreakShield(events.Target, events.SquelchSkeletonDataAsset, events.AudioClip, events.SkillType);
                    break;
                case CharacterSkillEventType.HitShield:
                    //受盾破碎
                    HitShield(events.Target, events.SquelchSkeletonDataAsset, events.AudioClip, events.SkillType);
                    break;
                case CharacterSkillEventType.NormalBuffStrike:
                    NormalBuffStrike(events.Target, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;
                case CharacterSkillEventType.PowerBuffStrike:
                    //超重擊
                    PowerBuffStrike(events.Target, events.PowerfulStrikeSkeletonDataAsset, events.AudioClip);
                    break;
                case CharacterSkillEventType.ClearBuffEffect:
                    _customizationBuffController.Clear();
                    break;
            }
        }

        /// <summary>
        /// Every handler uses the references gathered here, so this must run before any event
        /// arrives.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();
            _customizationBuffController = GetComponent<CustomizationBuffController>();
            _customizationBuffController.InitializeUI();
            _powerfulStrikeActor = GetComponent<PowerfulStrikeActor>();
            // RootTransformCache.Select finds each node by name under this transform; the idle,
            // skill, hit, cast and action containers are all found this way.
            _canvasVibration = RootTransformCache.Select(transform, "ScaledContentWrapper").GetComponent<CanvasVibration>();
            _canvasVibration.InitializeUI();

            _rectIdle1p = RootTransformCache.Select(transform, "Bottom_P1_idle").GetComponent<RectTransform>();
            _rectIdle2p = RootTransformCache.Select(transform, "Bottom_P2_idle").GetComponent<RectTransform>();

            _rectSkill1p = RootTransformCache.Select(transform, "Bottom_P1_skill").GetComponent<RectTransform>();
            _rectSkill2p = RootTransformCache.Select(transform, "Bottom_P2_skill").GetComponent<RectTransform>();

            _rectHit1p = RootTransformCache.Select(transform, "Bottom_P1_hit").GetComponent<RectTransform>();
            _rectHit2p = RootTransformCache.Select(transform, "Bottom_P2_hit").GetComponent<RectTransform>();
            _rectCast2p = RootTransformCache.Select(transform, "Bottom_P2_cast").GetComponent<RectTransform>();
            _rectCast1p = RootTransformCache.Select(transform, "Bottom_P1_cast").GetComponent<RectTransform>();
            _rectAction2p = RootTransformCache.Select(transform, "Bottom_P2_action").GetComponent<RectTransform>();
            _rectAction1p = RootTransformCache.Select(transform, "Bottom_P1_action").GetComponent<RectTransform>();
            
            // The ?. guards only Find. The InitializeUI calls below have no null check, so the
            // CharacterPowerfulStrike and CharacterBreakShieldActor children must exist under both
            // hit containers.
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

        /// <summary>
        /// The first call for a side with a prefab creates the idle actor and starts loading. Later
        /// calls, or calls with a null prefab, restart loading only when the cast actor is missing
        /// and no load is running, for example after ClearAll destroyed it.
        /// </summary>
        private void CloneIdle(GameObject prefab, string target)
        {
            if (target == Target1P)
            {
                if (_spineIdle1p == null && prefab != null)
                {
                    _spineIdle1p = GameObject.Instantiate(prefab, _rectIdle1p).GetComponent<CustomizationDefaultActor>();
                    _spineIdle1p.InitializeUI(target);
                    _isLoading1p = true;
                    StartCoroutine(LoadPrefab1p());
                }
                else if (_castActor1p == null && !_isLoading1p)
                {
                    _isLoading1p = true;
                    StartCoroutine(LoadPrefab1p());
                }
            }
            if (target == Target2P)
            {
                if (_spineIdle2p == null && prefab != null)
                {
                    _spineIdle2p = GameObject.Instantiate(prefab, _rectIdle2p).GetComponent<CustomizationDefaultActor>();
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
            // Runs on every call whatever the target, repositioning both sides' strike actors.
            _characterPowerfulStrikeActor1p.SetLocalPosition(Target1P);
            _characterPowerfulStrikeActor2p.SetLocalPosition(Target2P);
        }

        /// <summary>
        /// Loads run one after another, since each yield waits for InstantiateActors before the
        /// next step. The callbacks assign the fields, so the null checks after each yield show
        /// whether loading worked.
        /// </summary>
        private IEnumerator LoadPrefab1p()
        {
            // Asks for exactly one cast actor; on failure the side has no cast animations, because
            // every later use is null-guarded.
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_casting.prefab", _rectCast1p, 1, actor => { _castActor1p = actor; });
            if (_castActor1p != null)
            {
                _castActor1p.InitializeCastUI();
            }
            else
            {
                Debug.LogError($"[SkillLayer{LayerName}] 1p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_action.prefab", _rectAction1p, 1, actor => { _actionActor1p = actor; });
            if (_actionActor1p == null)
            {
                Debug.LogError($"[SkillLayer{LayerName}] 1p 動作節點載入失敗，本層無動作演出");
            }

            // Appends SkillCloneCount actors to the list; a repeated load without ClearAll adds
            // more to the existing entries.
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_skill.prefab", _rectSkill1p, Singleton<GameData>.Inst.SkillCloneCount, actor => { _skillActor1p.Add(actor); });

            // 技能清單放兩份
            List<int> skillKeys = new List<int>();
            skillKeys.Clear();
            // Each skill ID appears twice, so two pooled actors carry it. ReleaseSkill takes the
            // first one whose GetState() is false, so the second copy can still be chosen while
            // the first reports true.
            skillKeys.AddRange(Singleton<GameData>.Inst.UserSkillList);
            skillKeys.AddRange(Singleton<GameData>.Inst.UserSkillList);

            // 依資料筆數綁定頭像，資料筆數以節點數為上限（節點不足才記錄錯誤）
            int boundCount1p = Mathf.Min(skillKeys.Count, _skillActor1p.Count);
            if (boundCount1p < skillKeys.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target1P} 技能節點不足：需要 {skillKeys.Count} 份、實際 {_skillActor1p.Count} 份");
            }
            for (int k = 0; k < boundCount1p; k++)
            {
                _skillActor1p[k].SetSkillID(skillKeys[k]);
                _skillActor1p[k].InitializeSkillUI(skillKeys[k], LayerName, Target1P);
            }

            // The completion event fires even when a load above failed.
            _isLoading1p = false;
            BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target1P, LayerName);
        }

        /// <summary>
        /// Mirrors LoadPrefab1p for the 2p side, except that skill keys come from PlayerSkillList
        /// rather than UserSkillList.
        /// </summary>
        private IEnumerator LoadPrefab2p()
        {
            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_casting.prefab", _rectCast2p, 1, actor => { _castActor2p = actor; });
            if (_castActor2p != null)
            {
                _castActor2p.InitializeCastUI();
            }
            else
            {
                Debug.LogError($"[SkillLayer{LayerName}] 2p 讀條節點載入失敗，本層無讀條演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_action.prefab", _rectAction2p, 1, actor => { _actionActor2p = actor; });
            if (_actionActor2p == null)
            {
                Debug.LogError($"[SkillLayer{LayerName}] 2p 動作節點載入失敗，本層無動作演出");
            }

            yield return CharacterSkillPrefabKey.InstantiateActors("Customization_skill.prefab", _rectSkill2p, Singleton<GameData>.Inst.SkillCloneCount, actor => { _skillActor2p.Add(actor); });

            // 技能清單放兩份
            List<int> skillKeys = new List<int>();
            skillKeys.Clear();
            skillKeys.AddRange(Singleton<GameData>.Inst.PlayerSkillList);
            skillKeys.AddRange(Singleton<GameData>.Inst.PlayerSkillList);

            // 依資料筆數綁定頭像，資料筆數以節點數為上限（節點不足才記錄錯誤）
            int boundCount2p = Mathf.Min(skillKeys.Count, _skillActor2p.Count);
            if (boundCount2p < skillKeys.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {Target2P} 技能節點不足：需要 {skillKeys.Count} 份、實際 {_skillActor2p.Count} 份");
            }
            for (int k = 0; k < boundCount2p; k++)
            {
                _skillActor2p[k].SetSkillID(skillKeys[k]);
                _skillActor2p[k].InitializeSkillUI(skillKeys[k], LayerName, Target2P);
            }

            _isLoading2p = false;
            BaseService.BaseServiceEvent.Trigger(BaseService.BaseServiceEventType.GameFinishLoadAsset, null, Target2P, LayerName);
        }

        /// <summary>
        /// Clears the casting ID first, so even an unknown skill ends the side's cast state. A
        /// rank-4 skill sets the ultimate flag before the search, so the flag is set even when no
        /// free actor is found.
        /// </summary>
        private void ReleaseSkill(int skillID, string target, int releaseID, int duration)
        {
            SkillClass skillClass = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            SetCastingSkillId(target, 0);
            if (skillClass == null)
            {
                Debug.LogWarning($"[SkillLayer{LayerName}] 查無技能 SkillID={skillID}，略過釋放演出");
                return;
            }
            CustomizationActor skillInstantiate = null;
            if (target == Target1P)
            {
                if (skillClass.SKILL_RANK == SkillRank4)
                {
                    _isUltimate1p = true;
                }
                // Takes the first actor in list order that has this skill ID and whose GetState()
                // is false. If none qualifies, nothing plays below.
                foreach (CustomizationActor skillActor in _skillActor1p)
                {
                    if (skillActor.GetSkillID() == skillID && !skillActor.GetState())
                    {
                        skillInstantiate = skillActor;
                        break;
                    }
                }
                // Runs whether or not an actor was found.
                _actionActor1p?.Reset();
            }
            else
            {
                if (skillClass.SKILL_RANK == SkillRank4)
                {
                    _isUltimate2p = true;
                }
                foreach (CustomizationActor skillActor in _skillActor2p)
                {
                    if (skillActor.GetSkillID() == skillID && !skillActor.GetState())
                    {
                        skillInstantiate = skillActor;
                        break;
                    }
                }
                _actionActor2p?.Reset();
            }
            if (skillInstantiate != null)
            {
                // A rank-4 release only plays the side's cast animation; the pooled skill actor is
                // picked but not started.
                if (skillClass.SKILL_RANK == SkillRank4)
                {
                    if (target == Target1P)
                    {
                        _castActor1p?.CastingSkill("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
                    }
                    else
                    {
                        _castActor2p?.CastingSkill("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
                    }
                }
                else
                {
                    skillInstantiate.GetComponent<RectTransform>().SetSiblingIndex(SkillSiblingIndex);
                    // 類型 22 / 23：播盾的 3 段；其餘走普通絕技
                    if (skillClass.SKILL_TYPE == 22 || skillClass.SKILL_TYPE == 23)
                    {
                        skillInstantiate.Shield(skillID, "bottom_" + target + "_start", "bottom_" + target + "_loop", "bottom_" + target + "_finish", duration, releaseID, false);
                    }
                    else
                    {
                        skillInstantiate.Skill(skillID, releaseID, false, LayerName, target);
                    }
                    // The cast animation also plays for non-ultimate releases, after the skill
                    // actor has started.
                    if (target == Target1P)
                    {
                        _castActor1p?.CastingSkill("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
                    }
                    else
                    {
                        _castActor2p?.CastingSkill("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
                    }
                }
            }
        }

        /// <summary>
        /// Records the casting skill and hides the idle actor; nothing here shows the idle actor
        /// again. Animation names come from the side string, for example
        /// "cast_time_bottom_2p_start" and "cast_time_bottom_2p_loop".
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
                _castActor1p?.Casting("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
            }
            else
            {
                if (_spineIdle2p != null)
                {
                    _spineIdle2p.gameObject.SetActive(false);
                }
                _castActor2p?.Casting("cast_time_bottom_" + target + "_start", "cast_time_bottom_" + target + "_loop", false, skillID, releaseID);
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
            }
            else
            {
                _castingSkillId2p = skillID;
            }
        }

        /// <summary>
        /// Only the casting ID matters here; the cast actor's own state is not consulted.
        /// </summary>
        private bool IsCasting(string target)
        {
            int skillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;
            return skillID != 0;
        }

        /// <summary>
        /// True only while casting a skill whose table entry exists and whose SPECIAL_EFFECT
        /// contains 1. An unknown ID counts as interruptible.
        /// </summary>
        private bool IsUninterruptibleCasting(string target)
        {
            int skillID = target == Target1P ? _castingSkillId1p : _castingSkillId2p;
            if (skillID == 0)
            {
                return false;
            }
            var skillClass = Singleton<SkillTable>.Inst.FindDataByID(skillID);
            return skillClass != null && skillClass.SPECIAL_EFFECT.Contains(1);
        }

        /// <summary>
        /// Resets the side's shared cast and action actors, then passes the release ID and break
        /// type to every skill child. The call has no null guard, so every child is expected to
        /// carry a CustomizationActor.
        /// </summary>
        private void DestroySkill(int releaseID, string target, string breakType)
        {
            RectTransform rectSkill = new RectTransform();
            if (target == Target1P)
            {
                rectSkill = _rectSkill1p;
                _castActor1p?.Reset();
                _actionActor1p?.Reset();
            }
            else
            {
                rectSkill = _rectSkill2p;
                _castActor2p?.Reset();
                _actionActor2p?.Reset();
            }
            for (int i = 0; i < rectSkill.childCount; ++i)
            {
                rectSkill.GetChild(i).GetComponent<CustomizationActor>().DestroyByReleaseID(releaseID, breakType);
            }
        }

        private void ClearAll(bool keepPlayingSkill = false)
        {
            // Both sides are cleared together. Idle actors, ultimate flags and loading flags are
            // left as they are.
            DestroyAllChildren(_rectSkill1p, keepPlayingSkill);
            DestroyAllChildren(_rectSkill2p, keepPlayingSkill);
            _skillActor1p = new System.Collections.Generic.List<CustomizationActor>();
            _skillActor2p = new System.Collections.Generic.List<CustomizationActor>();

            _castingSkillId1p = 0;
            _castingSkillId2p = 0;
            // 讀條 / 動作共用節點也一併 Destroy
            DestroyActor(_castActor1p);
            DestroyActor(_actionActor1p);
            DestroyActor(_castActor2p);
            DestroyActor(_actionActor2p);
            // Nulling these lets the next InitIdle pass CloneIdle's else-if and reload the side.
            _castActor1p = null;
            _actionActor1p = null;
            _castActor2p = null;
            _actionActor2p = null;

            // Buff effects are cleared on both ClearAll and ResultClearAll.
            _customizationBuffController.Clear();
        }

        /// <summary>
        /// Walks from the last child to the first. A child is kept only when keepPlayingSkill is
        /// true and TryKeepUntilFinished accepts it; every other child is unregistered from playing
        /// tracking before it is destroyed.
        /// </summary>
        private void DestroyAllChildren(Transform parent, bool keepPlayingSkill = false)
        {
            for (int i = parent.childCount - 1; i >= 0; --i)
            {
                var child = parent.GetChild(i).gameObject;
                if (keepPlayingSkill && CustomizationSkillBase.TryKeepUntilFinished(child)) continue;
                CustomizationSkillBase.UnregisterPlaying(child);
                GameObject.Destroy(child);
            }
        }

        // 檢查雙方是否都進入大招
        private void CheckUltimate(string target)
        {
            // Only when both sides have released an ultimate is every skill child on both sides
            // notified.
            if (_isUltimate1p && _isUltimate2p)
            {
                for (int index = 0; index < _rectSkill1p.childCount; ++index)
                {
                    _rectSkill1p.GetChild(index).GetComponent<CustomizationActor>()?.CheckUltimate();
                }
                for (int index = 0; index < _rectSkill2p.childCount; ++index)
                {
                    _rectSkill2p.GetChild(index).GetComponent<CustomizationActor>()?.CheckUltimate();
                }
            }
        }

        /// <summary>
        /// Clears the flag for one side but notifies every skill child on both sides.
        /// </summary>
        private void UltimateEnd(string target)
        {
            if (target == Target1P)
            {
                _isUltimate1p = false;
            }
            else
            {
                _isUltimate2p = false;
            }
            for (int index = 0; index < _rectSkill1p.childCount; ++index)
            {
                _rectSkill1p.GetChild(index).GetComponent<CustomizationActor>()?.UltimateEnd();
            }
            for (int index = 0; index < _rectSkill2p.childCount; ++index)
            {
                _rectSkill2p.GetChild(index).GetComponent<CustomizationActor>()?.UltimateEnd();
            }
        }

        /// <summary>
        /// Only the 1p side plays a strike; any other target is ignored. The animation name comes
        /// from PowerfulStrikeActor, and the second name is the skill ID with the suffix, such as
        /// "1203_super".
        /// </summary>
        private void PowerfulStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target1P)
            {
                string animName = _powerfulStrikeActor.GetPowerfulStrike(skillID);
                _characterPowerfulStrikeActor1p.SetSpine(dataAsset, animName, $"{skillID}_{AnimSuperSuffix}", clip);
            }
        }

        /// <summary>
        /// Same as PowerfulStrike, but uses GetNormalStrike and the normal suffix, and likewise
        /// plays only for 1p.
        /// </summary>
        private void NormalStrike(string target, int skillID, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target1P)
            {
                string animName = _powerfulStrikeActor.GetNormalStrike(skillID);
                _characterPowerfulStrikeActor1p.SetSpine(dataAsset, animName, $"{skillID}_{AnimNormalSuffix}", clip);
            }
        }

        /// <summary>
        /// Uses a fixed hit_massive animation with the bare super suffix, only for 1p.
        /// </summary>
        private void PowerBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target1P)
            {
                _characterPowerfulStrikeActor1p.SetSpine(dataAsset, AnimHitMassive, AnimSuperSuffix, clip);
            }
        }

        /// <summary>
        /// Uses a fixed hit_small animation with the bare normal suffix, only for 1p.
        /// </summary>
        private void NormalBuffStrike(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null)
        {
            if (target == Target1P)
            {
                _characterPowerfulStrikeActor1p.SetSpine(dataAsset, AnimHitSmall, AnimNormalSuffix, clip);
            }
        }

        /// <summary>
        /// Only skill type 22 with the 1p target reaches the final block; every other combination
        /// returns without playing. In that case openObj is always true, and the 1p break-shield
        /// actor receives the target before its Spine is set.
        /// </summary>
        private void BreakShield(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null, int skillType = 0)
        {
            string animName = "";
            bool openObj = false;

            switch (skillType)
            {
                case 22:
                    //破防護罩
                    {
                        if (target == Target1P)
                        {
                            animName = "1Pbreak_shield";
                            openObj = true;
                        }
                        else
                        {
                            return;
                        }
                        break;
                    }
                default:
                    return;
            }

            if (openObj == true)
            {
                _characterBreakShieldActor1p.SetTargetBreak(target);
                _characterBreakShieldActor1p.SetSpine(dataAsset, animName, clip);
            }
        }

        /// <summary>
        /// Follows the same gating as BreakShield, skill type 22 and target 1p only, but plays
        /// "2Phit_shield", also on the 1p break-shield actor.
        /// </summary>
        private void HitShield(string target, SkeletonDataAsset dataAsset = null, AudioClip clip = null, int skillType = 0)
        {
            string animName = "";
            bool openObj = false;

            switch (skillType)
            {
                case 22:
                    //破防護罩
                    {
                        if (target == Target1P)
                        {
                            animName = "2Phit_shield";
                            openObj = true;
                        }
                        else
                        {
                            return;
                        }
                        break;
                    }
                default:
                    return;
            }

            if (openObj == true)
            {
                _characterBreakShieldActor1p.SetTargetBreak(target);
                _characterBreakShieldActor1p.SetSpine(dataAsset, animName, clip);
            }
        }


    }
}
