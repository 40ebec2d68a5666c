/*
 * Shared base for the skill demo effect components. It resolves a skin and a skill performance row
 * from the character and skill tables, loads the Spine data named by that row's SHOOT_FX into the
 * child "Spine_Default" graphic, and derives a playback speed from the skill table. Subclasses
 * call InitializeUI once, then drive playback through ShowCanvas, ShowDefault, ResetDefault and
 * GetSpineDefault, and tear down through HideCanvas, HideDefault, ResetConfig, ClearConfig or
 * DestroyUI. The root CanvasGroup alpha and _isAction together mark whether an effect is showing.
 * _releaseID ties a playing effect to the caller that started it, so only a matching ID can stop
 * it through DestroyUI.
 */
using Spine;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Utility.Other;
using System;
using Utility.Singleton;

namespace Utility
{
    public class SkillDemoSkillBase : MonoBehaviour
    {
        /// <summary>
        /// Child "Spine_Default" graphic. It stays null when that child is absent, and each base
        /// member that touches it checks for null first.
        /// </summary>
        protected SkeletonGraphic _spineDefault;
        protected CanvasGroup _canvasGroup;

        protected CanvasGroup canvasGroup
        {
            get { return _canvasGroup; }
        }


        protected CanvasGroup _defaultCanvasGroup;

        protected int _skillID = 0;
        protected int _characterID = 0;        // 스킬 퍼포먼스 조회를 위한 캐릭터 ID
        protected int _skinID = 0;             // 첫 번째 스킨 ID
        protected SkillPerformanceClass _skillPerformance;
        /// <summary>
        /// ID of the cast that currently owns this effect. DestroyUI and the subclasses'
        /// DestroyByReleaseID act only when the caller passes this same value.
        /// </summary>
        protected int _releaseID = 0;

        /// <summary>
        /// True from ShowCanvas until HideCanvas; GetAction reports it.
        /// </summary>
        protected bool _isAction = false;

        protected readonly Dictionary<string, GameObject> RootTransformCache = new Dictionary<string, GameObject>();

        public string Layer = "";
        public string Target = "";//타겟 1p , 2p

        /// <summary>
        /// Speed computed by GetSpineTimeScale during initialization. SetTimeScale substitutes it
        /// whenever 1 is requested.
        /// </summary>
        private float _recordTimeScale = 1f;

        public SkillClass skillClass = null;

        /// <summary>
        /// Overload for callers that do not need the loaded asset. InitializeCore must fill
        /// _spineDefault and _skillPerformance before LoadShootFx reads the SHOOT_FX key. The hide
        /// calls come last so the effect starts invisible; if the load callback has already run by
        /// then, the Spine object it activated is deactivated again.
        /// </summary>
        public void InitializeUI(int skillID = 0, string target = null, string layer = null, int characterID = 0)
        {
            InitializeCore(skillID, target, layer, characterID);
            LoadShootFx();
            HideCanvas();
            HideDefault();
        }

        /// <summary>
        /// Same sequence, but the callback receives the Spine data asset. That is the loaded asset,
        /// or the default graphic's current asset (possibly null) when there is no SHOOT_FX key.
        /// </summary>
        public void InitializeUI(int skillID, string target, string layer, Action<SkeletonDataAsset> callback, int characterID = 0)
        {
            InitializeCore(skillID, target, layer, characterID);
            LoadShootFx(callback);
            HideCanvas();
            HideDefault();
        }

        /// <summary>
        /// Stores the IDs and names, finds the root CanvasGroup and the "Spine_Default" child
        /// through the shared cache, then resolves skin, performance data and Spine speed.
        /// SetSpineTimeScale runs after _spineDefault is found so it can apply the speed to it.
        /// </summary>
        void InitializeCore(int skillID, string target, string layer, int characterID)
        {
            _skillID = skillID;
            _characterID = characterID;
            Target = target;
            Layer = layer;

            _canvasGroup = GetComponent<CanvasGroup>();

            GameObject spineDefaultObject = Utilities.Select(RootTransformCache, transform, "Spine_Default");
            if (spineDefaultObject != null)
            {
                _spineDefault = spineDefaultObject.GetComponent<SkeletonGraphic>();
                _defaultCanvasGroup = spineDefaultObject.GetComponent<CanvasGroup>();
            }

            LookupSkinAndPerformance(characterID, skillID);
            SetSpineTimeScale(skillID);
        }

        /// <summary>
        /// 특정 <paramref name="characterID"/> 캐릭터의 <paramref name="skillID"/> 스킬 퍼포먼스 데이터를
        /// 조회하여 <see cref="_skinID"/> 및 <see cref="_skillPerformance"/> 를 캐싱합니다.
        /// </summary>
        void LookupSkinAndPerformance(int characterID, int skillID)
        {
            // Cleared first so a failed lookup never leaves values from an earlier initialization.
            // Each early return keeps what has been set so far: with characterID 0 both stay
            // cleared, and with a valid character but skillID 0 only the skin is set.
            _skinID = 0;
            _skillPerformance = null;

            if (characterID == 0)
            {
                return;
            }

            var characterClass = CharacterTable.Inst.FindDataByID(characterID);
            if (characterClass == null)
            {
                return;
            }

            if (characterClass.CHARACTERS_SKINS == null || characterClass.CHARACTERS_SKINS.Count == 0)
            {
                return;
            }

            // Only the first listed skin is used for the performance lookup.
            _skinID = characterClass.CHARACTERS_SKINS[0];

            if (skillID == 0)
            {
                return;
            }

            _skillPerformance = SkillPerformanceTable.Inst.FindDataBySkinAndSkillID(_skinID, skillID);
        }

        /// <summary>
        /// With no key (no performance row, or a blank SHOOT_FX), the default graphic is
        /// initialized with the asset it already has, and the callback gets that asset. Otherwise
        /// the asset is requested from SpineCacheData and the rest happens in its callback.
        /// </summary>
        void LoadShootFx(Action<SkeletonDataAsset> callback = null)
        {
            var key = GetShootFXKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                EnsureSpineInitialized();
                var fallbackAsset = _spineDefault != null ? _spineDefault.skeletonDataAsset : null;
                callback?.Invoke(fallbackAsset);
                return;
            }

            SpineCacheData.Inst.LoadData(key, (SkeletonDataAsset asset) =>
            {
                // A null asset leaves the current asset in place but still re-initializes. The
                // callback is invoked even when the asset is null or the default graphic is
                // missing.
                if (_spineDefault != null)
                {
                    if (asset != null)
                    {
                        _spineDefault.skeletonDataAsset = asset;
                    }
                    EnsureSpineInitialized();
                }
                callback?.Invoke(asset);
            }, true);
        }

        /// <summary>
        /// Makes the default graphic active and enabled, and rebuilds its skeleton only when a data
        /// asset is set.
        /// </summary>
        void EnsureSpineInitialized()
        {
            if (_spineDefault == null)
            {
                return;
            }

            if (!_spineDefault.gameObject.activeSelf)
            {
                _spineDefault.gameObject.SetActive(true);
            }

            _spineDefault.enabled = true;

            if (_spineDefault.skeletonDataAsset != null)
            {
                _spineDefault.Initialize(true);
            }
        }

        public int GetCharacterID()
        {
            return _characterID;
        }

        public int GetSkinID()
        {
            return _skinID;
        }

        public SkillPerformanceClass GetSkillPerformance()
        {
            return _skillPerformance;
        }

        /// <summary>
        /// Returns null when no performance row was found; LoadShootFx treats null and whitespace
        /// alike.
        /// </summary>
        public string GetShootFXKey()
        {
            return _skillPerformance?.SHOOT_FX;
        }

        public bool GetAction()
        {
            return _isAction;
        }

        /// <summary>
        /// Shows the root group and marks the effect active. The Spine graphic itself is not
        /// touched, so callers activate it separately, for example through GetSpineDefault.
        /// </summary>
        public void ShowCanvas()
        {
            _isAction = true;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Also disables and deactivates the default Spine graphic, so hiding the canvas alone
        /// stops it from rendering.
        /// </summary>
        public void HideCanvas()
        {
            if (_spineDefault != null)
            {
                _spineDefault.enabled = false;
                _spineDefault.gameObject.SetActive(false);
            }
            _isAction = false;
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = 0f;
            }
        }

        public void ShowDefault()
        {
            if (_defaultCanvasGroup != null)
            {
                _defaultCanvasGroup.alpha = 1f;
            }
        }

        public void HideDefault()
        {
            if (_spineDefault != null)
            {
                _spineDefault.enabled = false;
                _spineDefault.gameObject.SetActive(false);
            }
            if (_defaultCanvasGroup != null)
            {
                _defaultCanvasGroup.alpha = 0f;
            }
        }

        /// <summary>
        /// Not a plain getter: it enables and activates the graphic before returning it. Subclasses
        /// rely on this to bring the graphic back after ResetDefault has deactivated it. Returns
        /// null when no "Spine_Default" child was found.
        /// </summary>
        public SkeletonGraphic GetSpineDefault()
        {
            if (_spineDefault != null)
            {
                _spineDefault.enabled = true;
                _spineDefault.gameObject.SetActive(true);
            }
            return _spineDefault;
        }

        public void SetReleaseID(int releaseID)
        {
            _releaseID = releaseID;
        }

        public int GetSkillID()
        {
            return _skillID;
        }
        public int GetReleaseID()
        {
            return _releaseID;
        }

        /// <summary>
        /// Clears track 0 and rebuilds the skeleton so the next animation starts from a fresh
        /// state, then deactivates the graphic. Callers follow with GetSpineDefault to show it
        /// again.
        /// </summary>
        public void ResetDefault()
        {
            if (_spineDefault != null && _spineDefault.AnimationState != null)
            {
                _spineDefault.AnimationState.ClearTrack(0);
                _spineDefault.Initialize(true);
            }
            if (_spineDefault != null)
            {
                _spineDefault.enabled = false;
                _spineDefault.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns false whenever the graphic, its skeleton or its skeleton data is missing, so a
        /// graphic with nothing loaded reports no animations.
        /// </summary>
        public bool HasAnimation(string animationName)
        {
            if (_spineDefault == null)
            {
                return false;
            }

            if (_spineDefault.Skeleton == null)
            {
                return false;
            }

            if (_spineDefault.Skeleton.Data == null)
            {
                return false;
            }

            return _spineDefault.Skeleton.Data.FindAnimation(animationName) != null;
        }

        /// <summary>
        /// The name is not used; any missing animation just hides the default graphic and the
        /// canvas.
        /// </summary>
        public void FailAnimation(string animationName)
        {
            HideDefault();
            HideCanvas();
        }

        /// <summary>
        /// Full reset, including a skeleton rebuild. ResetConfig below only clears track 0 and
        /// hides.
        /// </summary>
        public void ClearConfig()
        {
            ResetDefault();
            HideDefault();
            HideCanvas();
        }
        public void ResetConfig()
        {
            if (_spineDefault != null && _spineDefault.AnimationState != null)
            {
                _spineDefault.AnimationState.ClearTrack(0);
            }
            HideDefault();
   
            HideCanvas();
        }

        /// <summary>
        /// Ignores other release IDs, so a stop request from an earlier cast cannot hide an effect
        /// started by a later one.
        /// </summary>
        public void DestroyUI(int releaseID)
        {
            if (_releaseID == releaseID)
            {
                if (_spineDefault != null && _spineDefault.AnimationState != null)
                {
                    _spineDefault.AnimationState.ClearTrack(0);
                }
                HideDefault();
                HideCanvas();
            }
        }

        /// <summary>
        /// A request of 1 restores the recorded skill speed; any other value replaces it outright
        /// rather than multiplying it. Example: with a recorded speed of 0.5, SetTimeScale(1) gives
        /// 0.5 and SetTimeScale(2) gives 2.
        /// </summary>
        public void SetTimeScale(float timescale)
        {
            if (_spineDefault == null)
            {
                return;
            }
            _spineDefault.timeScale = timescale == 1f ? _recordTimeScale : timescale;
        }

        /// <summary>
        /// Also stores the skill row in skillClass, which subclasses read for CHANNELING_SKILL
        /// timings. An unknown ID leaves skillClass null and the speed at 1.
        /// </summary>
        public void SetSpineTimeScale(int id)
        {
            skillClass = SkillTable.Inst.FindDataByID(id);
            _recordTimeScale = GetSpineTimeScale();
            if (_spineDefault != null)
            {
                _spineDefault.timeScale = _recordTimeScale;
            }
        }

        /// <summary>
        /// ART_FLIGHT takes precedence over ART_CHANNELING, and each is divided by its own duration
        /// column. Example: ART_FLIGHT 500 with FLIGHT_DURATION 1000 gives 0.5, so the Spine plays
        /// at half speed. With both zero, or no skill row, the speed is 1.
        /// </summary>
        public float GetSpineTimeScale()
        {
            if (skillClass == null)
            {
                return 1f;
            }

            if (skillClass.ART_FLIGHT != 0)
            {
                return (float)skillClass.ART_FLIGHT / (float)skillClass.FLIGHT_DURATION;
            }
            else if (skillClass.ART_CHANNELING != 0)
            {
                return (float)skillClass.ART_CHANNELING / (float)skillClass.CHANNELING_FLIGHT;
            }
            return 1f;
        }

        public void PlaySkillSource(bool loop = false)
        {
        }

        public void PlaySkillSource(AudioClip audioClip, bool loop = false)
        {
        }
    }

    /// <summary>
    /// Contract through which the demo drives each skill effect. GetAction has a default body
    /// returning false, but classes deriving from SkillDemoSkillBase satisfy it with the base's
    /// public GetAction, which returns _isAction.
    /// </summary>
    public interface SkillDemoSkillInterface
    {
        void Initialize(int skillID = 0, string target = null, string layer = null, int characterID = 0);
        void Clear();
        void Skill(int skillID, int releaseID, bool isAudio, string layer, string target);        //액티브 스킬 실제 스킬 기능
        void Shield(string startAnimation, string loopAnimation, string endAnimation, int duration, int releaseID, bool isAudio); // 쉴드 발동 
        void EndShield(); // 쉴드 끝
        void DestroyByReleaseID(int releaseID, string breakType, System.Action cb = null);
        void CheckUltimate();
        void UltimateEnd();
        void StopEndAnimation();
        void Reset();
        void SetAnimtaionTimeScale(float timeScale);
        bool GetAction() { return false; }
    }
}
