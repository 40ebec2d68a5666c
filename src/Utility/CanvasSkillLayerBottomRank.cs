/*
 * Builds and drives the bottom-layer copies of each side's rank-4 skills. When a side reports
 * InitIdle, a coroutine collects that side's rank-4 skill IDs, doubles each one, and instantiates
 * one Customization_skill actor per entry under that side's container. Each new actor is recorded
 * in a per-side list. Releases pick a matching copy from that list, while removal, time-scale,
 * ultimate check and ultimate end walk the containers' children directly, so children kept after a
 * result clear still receive them. Per-side flags prevent double loading and track active rank-4
 * releases, and InitializeUI must resolve both containers before any event arrives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Utility.Other;
using Utility.Singleton;
using Utility.Event;

namespace Utility
{
    /// <summary>
    /// 備用技能層 (BOTTOM) UI 控制器
    /// 只處理 SKILL_RANK = 4 的大招，放在 Bottom_P1_skill / Bottom_P2_skill 下（编辑器中手动创建的容器节点）
    /// 每個大招複製兩份
    /// </summary>
    public class CanvasSkillLayerBottomRank : BaseUIController,
        IEventListener<CharacterSkillEvent>,
        IEventListener<TimeScaleEvent>,
        IEventListener<FightMatchCharacterEvent>
    {
        #region 常量定義
        /// <summary>
        /// Side keys compared against event targets; any target other than Target1P is handled as
        /// the 2p side throughout.
        /// </summary>
        private const string Target1P = "1p";
        private const string Target2P = "2p";
        private const string LayerName = "bottom";

        private const int SkillRank4 = 4;
        private const int SkillSiblingIndex = 10;
        #endregion

        #region 私有變數
        /// <summary>
        /// Actors created by LoadPrefab for each side; ReleaseSkill searches only these, and
        /// ClearAll swaps in empty lists so that a later InitIdle loads that side again.
        /// </summary>
        private List<CustomizationActor> _skillActor1p = new List<CustomizationActor>();
        private List<CustomizationActor> _skillActor2p = new List<CustomizationActor>();
        private RectTransform _rectSkill1p;
        private RectTransform _rectSkill2p;

        /// <summary>
        /// Set while a side's LoadPrefab coroutine runs, so a repeated InitIdle doesn't start a
        /// second load for that side.
        /// </summary>
        private bool _isLoading1p = false;
        private bool _isLoading2p = false;

        /// <summary>
        /// True once a side has released a rank-4 skill. UltimateEnd clears it for one side, and
        /// OnMatchOutEffect clears it for both. CheckUltimate acts only while both flags are true.
        /// </summary>
        private bool _isUltimate1p = false;
        private bool _isUltimate2p = false;
        #endregion

        #region 生命週期方法
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Drops the references only; the actor GameObjects are children of the containers and
            // are not destroyed here.
            _skillActor1p.Clear();
            _skillActor2p.Clear();
        }
        #endregion

        #region IEventListener 介面實現
        public void OnEventTrigger(FightMatchCharacterEvent events)
        {
            switch (events.Type)
            {
                case FightMatchCharacterEventType.OnMatchOutEffect:
                    _isUltimate1p = false;
                    _isUltimate2p = false;
                    break;
            }
        }

        public void OnEventTrigger(TimeScaleEvent events)
        {
            switch (events.Type)
            {
                case TimeScaleEventType.NormalTimeScale:
                case TimeScaleEventType.UltimateTimeScale:
                    // Walks the containers' children rather than the actor lists, so copies kept
                    // alive by ClearAll(true) also follow the new time scale; children without a
                    // CustomizationActor are skipped.
                    for (int i = 0; i < _rectSkill1p.childCount; i++)
                    {
                        CustomizationActor customizationActor = _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>();
                        customizationActor?.SetAnimationTimeScale(events.TimeScale);
                    }
                    for (int i = 0; i < _rectSkill2p.childCount; i++)
                    {
                        CustomizationActor customizationActor = _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>();
                        customizationActor?.SetAnimationTimeScale(events.TimeScale);
                    }
                    break;
            }
        }

        public void OnEventTrigger(CharacterSkillEvent events)
        {
            switch (events.Type)
            {
                case CharacterSkillEventType.InitIdle:
                    StartLoadSkillActor(events.Target);
                    break;

                case CharacterSkillEventType.ReleaseSkill:
                    ReleaseSkill(events.SkillID, events.Target, events.ReleaseID);
                    break;

                case CharacterSkillEventType.RemoveReleaseID:
                    DestroySkill(events.RemoveReleaseID, events.Target, events.BreakType);
                    break;

                case CharacterSkillEventType.UltimateCheck:
                    CheckUltimate();
                    break;

                // UltimateBack, Poison and Burning are accepted and ignored on this layer.
                case CharacterSkillEventType.UltimateBack:
                    break;

                case CharacterSkillEventType.UltimateEnd:
                    UltimateEnd(events.Target);
                    break;

                case CharacterSkillEventType.ClearAll:
                    ClearAll();
                    break;

                case CharacterSkillEventType.ResultClearAll:
                    ClearAll(true);
                    break;

                case CharacterSkillEventType.Poison:
                case CharacterSkillEventType.Burning:
                    break;
            }
        }
        #endregion

        #region 私有方法 - 資料取得與初始化
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Both containers are resolved once here; every handler below dereferences them
            // without a null check, so events must not arrive before this runs.
            _rectSkill1p = Utilities.Select(RootTransformCache, transform, "Bottom_P1_skill").GetComponent<RectTransform>();
            _rectSkill2p = Utilities.Select(RootTransformCache, transform, "Bottom_P2_skill").GetComponent<RectTransform>();
        }

        protected override void RegisterEvent()
        {
            base.RegisterEvent();

            EventMGR.Subscribe<CharacterSkillEvent>(this);
            EventMGR.Subscribe<TimeScaleEvent>(this);
            EventMGR.Subscribe<FightMatchCharacterEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();

            EventMGR.UnSubscribe<CharacterSkillEvent>(this);
            EventMGR.UnSubscribe<TimeScaleEvent>(this);
            EventMGR.UnSubscribe<FightMatchCharacterEvent>(this);
        }

        private void StartLoadSkillActor(string target)
        {
            if (target == Target1P)
            {
                // A side that is already loading or already holds actors is skipped, so only the
                // first InitIdle after startup or after ClearAll builds that side.
                if (_isLoading1p || _skillActor1p.Count > 0) return;
                _isLoading1p = true;
                StartCoroutine(LoadPrefab(Target1P));
            }
            else
            {
                if (_isLoading2p || _skillActor2p.Count > 0) return;
                _isLoading2p = true;
                StartCoroutine(LoadPrefab(Target2P));
            }
        }

        private IEnumerator LoadPrefab(string target)
        {
            var rectSkillTf = target == Target1P ? _rectSkill1p : _rectSkill2p;
            var skillActors = target == Target1P ? _skillActor1p : _skillActor2p;

            var skillList = GetRank4SkillList(target);
            // Advanced once per instantiated actor, index selects the skill ID that actor
            // receives, so actors are assigned in list order.
            int index = 0;

            // Yields until InstantiateActors finishes; the callback runs for each actor handed
            // back, e.g. with the skill list [7, 7, 9, 9] the first actor gets 7, the second 7 and
            // the third 9.
            yield return CharacterSkillPrefabKey.InstantiateActors(
                "Customization_skill.prefab",
                rectSkillTf,
                skillList.Count,
                (customizationActor) =>
                {
                    customizationActor.SetSkillID(skillList[index]);
                    customizationActor.InitializeSkillUI(skillList[index], LayerName, target);

                    (target == Target1P ? _skillActor1p : _skillActor2p).Add(customizationActor);
                    index++;
                });

            // Fewer callbacks than entries means some skill copies have no actor; this is logged,
            // and the actors that did load are kept.
            if (index < skillList.Count)
            {
                Debug.LogError($"[SkillLayer{LayerName}] {target} 大招節點不足：需要 {skillList.Count} 份、實際 {index} 份");
            }

            // Cleared only after the yield; from then on the list count in StartLoadSkillActor is
            // the guard, and if no actor was created the next InitIdle tries again.
            if (target == Target1P)
            {
                _isLoading1p = false;
            }
            else
            {
                _isLoading2p = false;
            }
        }

        private List<int> GetRank4SkillList(string target)
        {
            // 1p draws from UserSkillList and every other side from PlayerSkillList.
            List<int> sourceList = target == Target1P
                ? GameData.Inst.UserSkillList
                : GameData.Inst.PlayerSkillList;

            List<int> skillList = new List<int>();
            // A null source yields an empty list, so LoadPrefab requests zero actors.
            if (sourceList == null) return skillList;

            for (int i = 0; i < sourceList.Count; i++)
            {
                SkillClass skillData = SkillTable.Inst.FindDataByID(sourceList[i]);
                // IDs missing from SkillTable or of another rank are dropped, and each rank-4 ID
                // is added twice. For example, source [3, 8, 5] with only 8 at rank 4 gives [8,
                // 8], and a duplicated source ID gives four entries.
                if (skillData != null && skillData.SKILL_RANK == SkillRank4)
                {
                    skillList.Add(sourceList[i]);
                    skillList.Add(sourceList[i]);
                }
            }
            return skillList;
        }
        #endregion

        #region 私有方法 - 技能觸發與狀態管理
        private void ReleaseSkill(int skillID, string target, int releaseID)
        {
            SkillClass skillClass = SkillTable.Inst.FindDataByID(skillID);
            // Unknown or non-rank-4 skills return here, leaving the ultimate flags untouched.
            if (skillClass == null || skillClass.SKILL_RANK != SkillRank4)
            {
                return;
            }

            // The side's flag is set before the actor search, so it stays true even when no
            // matching copy is found.
            if (target == Target1P)
            {
                _isUltimate1p = true;
            }
            else
            {
                _isUltimate2p = true;
            }
            var skillActors = target == Target1P ? _skillActor1p : _skillActor2p;
            CustomizationActor customizationActor = null;

            // Takes the first copy of this skill whose GetState() is false; with two copies per
            // skill, two overlapping releases can each get one, and a third finds none and
            // returns.
            foreach (var skill in skillActors)
            {
                if (skill.GetSkillID() == skillID && skill.GetState() == false)
                {
                    customizationActor = skill;
                    break;
                }
            }

            if (customizationActor == null) return;

            RectTransform rectTransform = customizationActor.GetComponent<RectTransform>();
            // Moves the chosen actor to sibling position 10 under its container, which changes its
            // draw order relative to the other copies.
            rectTransform.SetSiblingIndex(SkillSiblingIndex);

            customizationActor.Skill(skillID, releaseID, false, LayerName, target);
        }

        private void DestroySkill(int releaseID, string target, string breakType)
        {
            RectTransform rectSkillTf = target == Target1P ? _rectSkill1p : _rectSkill2p;

            // Every child of that side's container is asked to drop the release ID, not just
            // listed actors; DestroyByReleaseID decides whether it matches.
            for (int i = 0; i < rectSkillTf.childCount; i++)
            {
                rectSkillTf.GetChild(i).GetComponent<CustomizationActor>()?.DestroyByReleaseID(releaseID, breakType, null);
            }
        }

        private void CheckUltimate()
        {
            // Proceeds only when both sides have an active rank-4 release, and then calls
            // CheckUltimate on every child of both containers.
            if (!_isUltimate1p || !_isUltimate2p) return;

            for (int i = 0; i < _rectSkill1p.childCount; i++)
            {
                CustomizationActor customizationActor = _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>();
                customizationActor?.CheckUltimate();
            }
            for (int i = 0; i < _rectSkill2p.childCount; i++)
            {
                CustomizationActor customizationActor = _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>();
                customizationActor?.CheckUltimate();
            }
        }

        private void UltimateEnd(string target)
        {
            // Only the ending side's flag is cleared, but children of both containers are
            // notified.
            if (target == Target1P)
            {
                _isUltimate1p = false;
            }
            else
            {
                _isUltimate2p = false;
            }

            for (int i = 0; i < _rectSkill1p.childCount; i++)
            {
                CustomizationActor customizationActor = _rectSkill1p.GetChild(i).GetComponent<CustomizationActor>();
                customizationActor?.UltimateEnd();
            }
            for (int i = 0; i < _rectSkill2p.childCount; i++)
            {
                CustomizationActor customizationActor = _rectSkill2p.GetChild(i).GetComponent<CustomizationActor>();
                customizationActor?.UltimateEnd();
            }
        }

        private void ClearAll(bool keepPlayingSkill = false)
        {
            DestroyAllChildren(_rectSkill1p, keepPlayingSkill);
            DestroyAllChildren(_rectSkill2p, keepPlayingSkill);

            // New lists rather than Clear, so ReleaseSkill no longer finds any child kept alive by
            // ClearAll(true), and StartLoadSkillActor will load both sides again.
            _skillActor1p = new List<CustomizationActor>();
            _skillActor2p = new List<CustomizationActor>();
        }

        private void DestroyAllChildren(Transform parent, bool keepPlayingSkill = false)
        {
            // Iterates from the last child down, so indices of children not yet visited stay valid
            // while children are handled.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                GameObject child = parent.GetChild(i).gameObject;
                // Without keepPlayingSkill every child is unregistered and destroyed; with it,
                // children for which TryKeepUntilFinished returns true stay under the container.
                if (!keepPlayingSkill || !CustomizationSkillBase.TryKeepUntilFinished(child))
                {
                    CustomizationSkillBase.UnregisterPlaying(child);
                    UnityEngine.Object.Destroy(child);
                }
            }
        }
        #endregion
    }
}
