/*
 * Shows buff effects for two sides using a pool of CustomizationBuffActor instances per player,
 * created through Addressables under each player's buff RectTransform. InitializeUI must run first
 * to find those parents; the first buff request then starts LoadAllPrefabs through CheckActor.
 * Until both pools are loaded, UpdateBuffStacked, CloneBuff and RemoveBuffID calls are queued in
 * _pendingBuffActions and replayed in order once loading ends. Each release ID holds one actor,
 * moved from AvailableActors to ActiveActors and back on removal. ReleaseAllResources frees all
 * instances and allows a fresh load.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Utility.Other;
using Utility.Singleton;

namespace Utility
{
    public class CustomizationBuffController : MonoBehaviour
    {
        // Constants
        private const string BUFF_PREFAB_KEY = "CustomizationBuff.prefab";
        private const string PLAYER_1P = "1p";
        private const string PLAYER_2P = "2p";
        private const string P1_BUFF_SUFFIX = "_P1_buff";
        private const string P2_BUFF_SUFFIX = "_P2_buff";

        // Inspector fields
        [SerializeField] private string _parentLayer = "";
        [SerializeField] private string _layer = "";

        // Cached references
        private readonly Dictionary<string, GameObject> _rootTransformCache = new();
        /// <summary>
        /// Replaced by InitializeUI; the initialisers only keep the fields non-null before then.
        /// </summary>
        private PlayerBuffData _player1Data = new();
        private PlayerBuffData _player2Data = new();

        // State
        private bool _isLoaded;
        private Coroutine _loadCoroutine;
        /// <summary>
        /// True only after both players' pools have finished loading; it gates every public buff
        /// call.
        /// </summary>
        private bool _poolReady;
        /// <summary>
        /// Calls made before the pool is ready, replayed in arrival order.
        /// </summary>
        private readonly List<Action> _pendingBuffActions = new();

        private void OnDestroy()
        {
            ReleaseAllResources();
        }

        /// <summary>
        /// Finds each side's buff parent, named _parentLayer plus _P1_buff or _P2_buff. It must run
        /// before loading, because the new BuffRect values become the parents of the instantiated
        /// prefabs.
        /// </summary>
        public void InitializeUI()
        {
            _player1Data = new PlayerBuffData
            {
                BuffRect = Utilities.Select(_rootTransformCache, transform, _parentLayer + P1_BUFF_SUFFIX).GetComponent<RectTransform>()
            };

            _player2Data = new PlayerBuffData
            {
                BuffRect = Utilities.Select(_rootTransformCache, transform, _parentLayer + P2_BUFF_SUFFIX).GetComponent<RectTransform>()
            };
        }

        public void CheckActor()
        {
            if (_isLoaded) return;

            _isLoaded = true;

            // Loads only when both pools are empty.
            if (_player1Data.AvailableActors.Count == 0 && _player2Data.AvailableActors.Count == 0)
            {
                if (_loadCoroutine != null) StopCoroutine(_loadCoroutine);
                _loadCoroutine = StartCoroutine(LoadAllPrefabs());
            }
        }

        /// <summary>
        /// Shows or updates a stacked buff. An activationCount of 0 removes it; otherwise the stack
        /// entry for that count is chosen, then applied to the actor that already holds releaseID
        /// or played on a fresh pooled actor.
        /// </summary>
        public void UpdateBuffStacked(BuffClass buffClass, string target, int releaseID, int activationCount)
        {
            if (buffClass == null) return;

            if (!_poolReady)
            {
                // Starts the first load and queues this same call to run again once the pool is
                // ready.
                CheckActor();
                _pendingBuffActions.Add(() => UpdateBuffStacked(buffClass, target, releaseID, activationCount));
                return;
            }

            if (activationCount == 0)
            {
                RemoveBuffID(target, releaseID);
                return;
            }

            var playerData = GetPlayerData(target);
            if (playerData == null) return;

            // Buffs with no entry in GameData's BuffStack table are ignored.
            if (!GameData.Inst.BuffStack.TryGetValue(buffClass.BUFF_ID, out var buffStackInfo)) return;

            var targetInfo = GetStackInfoByInput(activationCount, buffStackInfo);
            if (targetInfo == null) return;

            if (playerData.ReleaseIDs.Contains(releaseID))
            {
                ReupdateData(buffClass, target, releaseID, targetInfo, playerData);
                return;
            }

            // Only the 1p side reorders its actors by priority.
            bool sort = target == PLAYER_1P;
            // The release ID is recorded only when a pooled actor was free. With the pool
            // exhausted the buff is not shown, and a later call with the same ID is treated as
            // new.
            if (UpdateActor(playerData.AvailableActors, playerData.ActiveActors, buffClass, target, releaseID,
                           targetInfo.EffectName, targetInfo.SkeletonDataAsset, targetInfo, sort, targetInfo.StageName))
            {
                playerData.ReleaseIDs.Add(releaseID);
            }
        }

        /// <summary>
        /// Shows a non-stacking buff once per release ID, using BUFF_EFFECTS as the effect name;
        /// repeats of an ID already shown are ignored.
        /// </summary>
        public void CloneBuff(BuffClass buffClass, string target, int releaseID)
        {
            if (buffClass == null) return;

            if (!_poolReady)
            {
                CheckActor();
                _pendingBuffActions.Add(() => CloneBuff(buffClass, target, releaseID));
                return;
            }

            var playerData = GetPlayerData(target);
            if (playerData == null) return;
            if (playerData.ReleaseIDs.Contains(releaseID)) return;

            if (!GameData.Inst.BuffInfo.TryGetValue(buffClass.BUFF_ID, out var effectInfo) || effectInfo == null)
                return;

            bool sort = target == PLAYER_1P;
            if (UpdateActor(playerData.AvailableActors, playerData.ActiveActors, buffClass, target, releaseID,
                           buffClass.BUFF_EFFECTS, effectInfo.SkeletonDataAsset, null, sort))
            {
                playerData.ReleaseIDs.Add(releaseID);
            }
        }

        /// <summary>
        /// A removal made before the pool is ready is queued but, unlike the other calls, does not
        /// start loading.
        /// </summary>
        public void RemoveBuffID(string target, int releaseID)
        {
            if (!_poolReady)
            {
                _pendingBuffActions.Add(() => RemoveBuffID(target, releaseID));
                return;
            }

            var playerData = GetPlayerData(target);
            if (playerData == null) return;
            // Unknown release IDs stop here, so a second removal of the same ID returns at this
            // point.
            if (!playerData.ReleaseIDs.Remove(releaseID)) return;

            CustomizationBuffActor actorToRemove = null;
            foreach (var actor in playerData.ActiveActors)
            {
                // The first actor whose RemoveReleaseID returns non-null is taken as the owner of
                // the ID; it is cleared and put back in the pool.
                if (actor != null && actor.RemoveReleaseID(releaseID) != null)
                {
                    actorToRemove = actor;
                    break;
                }
            }

            if (actorToRemove != null)
            {
                actorToRemove.Clear();
                playerData.ActiveActors.Remove(actorToRemove);
                playerData.AvailableActors.Add(actorToRemove);
            }
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Returns every active actor to the pool and drops queued calls. Loaded instances and
        /// _poolReady stay as they are, so later calls run at once.
        /// </summary>
        public void Clear()
        {
            _pendingBuffActions.Clear();
            _player1Data?.Clear();
            _player2Data?.Clear();
        }

        /// <summary>
        /// Also called from OnDestroy. Frees every instance and resets the flags, so the next buff
        /// request loads the pools again.
        /// </summary>
        public void ReleaseAllResources()
        {
            if (_loadCoroutine != null)
            {
                StopCoroutine(_loadCoroutine);
                _loadCoroutine = null;
            }

            _player1Data?.Release();
            _player2Data?.Release();

            _isLoaded = false;
            _poolReady = false;
            _pendingBuffActions.Clear();
        }

        #region Helper Methods

        private PlayerBuffData GetPlayerData(string target) => target switch
        {
            PLAYER_1P => _player1Data,
            PLAYER_2P => _player2Data,
            _ => null
        };

        /// <summary>
        /// Picks the entry with the highest Stack not above input, or the lowest Stack if every
        /// entry exceeds input. With stacks 1, 3 and 5: input 4 gives 3, input 7 gives 5, input 0
        /// gives 1.
        /// </summary>
        private BuffStackEffectInfo GetStackInfoByInput(int input, List<BuffStackEffectInfo> buffStackInfo)
        {
            if (buffStackInfo == null || buffStackInfo.Count == 0) return null;

            var sortedDescending = buffStackInfo
                .Where(x => x.Stack <= input)
                .OrderByDescending(x => x.Stack)
                .FirstOrDefault();

            if (sortedDescending != null) return sortedDescending;

            return buffStackInfo.OrderBy(x => x.Stack).First();
        }

        /// <summary>
        /// Finds the active actor that accepts the new stack for releaseID. If the stack effect
        /// matches what it already shows, only the info is updated; otherwise its skeleton is
        /// swapped and the effect replayed.
        /// </summary>
        private void ReupdateData(BuffClass buffClass, string target, int releaseID,
                                  BuffStackEffectInfo targetInfo, PlayerBuffData playerData)
        {
            if (targetInfo == null)
            {
                Debug.LogError("[CustomizationBuffController] targetInfo is null");
                return;
            }

            CustomizationBuffActor actor = null;
            foreach (var item in playerData.ActiveActors)
            {
                if (item != null && item.UpdateSpine(releaseID, targetInfo.Stack))
                {
                    actor = item;
                    break;
                }
            }

            if (actor == null) return;

            if (actor.IsSameStackEffect(targetInfo))
            {
                actor.SetBuffStackEffectInfo(targetInfo);
            }
            else
            {
                actor.SetBuffStackEffectInfo(targetInfo);
                actor.SetSkeletonData(targetInfo.SkeletonDataAsset);
                actor.PlayBuffSpine(buffClass.EFFECT_PRIORITY, releaseID, targetInfo.EffectName, target, _layer, true, targetInfo.StageName);
            }
        }

        /// <summary>
        /// Moves the first available actor to the active list and plays the effect; returns false
        /// without changing anything when no actor is free.
        /// </summary>
        private bool UpdateActor(List<CustomizationBuffActor> availableActors,
                                List<CustomizationBuffActor> activeActors,
                                BuffClass buffClass, string target, int releaseID,
                                string effectName, Spine.Unity.SkeletonDataAsset skeletonDataAsset,
                                BuffStackEffectInfo buffStackEffectInfo,
                                bool sort, string stage = "")
        {
            if (availableActors.Count == 0) return false;

            var actor = availableActors[0];
            availableActors.RemoveAt(0);
            activeActors.Add(actor);

            if (buffStackEffectInfo != null)
                actor.SetBuffStackEffectInfo(buffStackEffectInfo);

            actor.SetSkeletonData(skeletonDataAsset);
            actor.PlayBuffSpine(buffClass.EFFECT_PRIORITY, releaseID, effectName, target, _layer, true, stage);

            if (sort) SortActiveActors(activeActors);

            actor.ShowCanvas();
            return true;
        }

        /// <summary>
        /// Reorders siblings by ascending Priority, so higher values sit later in the hierarchy,
        /// which Unity UI draws on top.
        /// </summary>
        private void SortActiveActors(List<CustomizationBuffActor> activeActors)
        {
            var sorted = activeActors.OrderBy(actor => actor.Priority).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].transform.SetSiblingIndex(i);
            }
        }

        #endregion

        #region Coroutines

        /// <summary>
        /// Loads 1P, then 2P, in sequence; the pool is marked ready even if some instantiations
        /// failed.
        /// </summary>
        private IEnumerator LoadAllPrefabs()
        {
            yield return LoadPlayerPrefabs(_player1Data, "1P");
            yield return LoadPlayerPrefabs(_player2Data, "2P");
            _poolReady = true;
            FlushPendingBuffActions();
        }

        private void FlushPendingBuffActions()
        {
            if (_pendingBuffActions.Count == 0) return;

            // Replays from a copy and clears the list first, so the queue can change during the
            // calls.
            var actions = new List<Action>(_pendingBuffActions);
            _pendingBuffActions.Clear();

            foreach (var action in actions)
            {
                action?.Invoke();
            }
        }

        /// <summary>
        /// Instantiates BuffCloneCount copies under BuffRect, one at a time. A failed load, or a
        /// prefab without the actor component, is logged and skipped, leaving a smaller pool.
        /// </summary>
        private IEnumerator LoadPlayerPrefabs(PlayerBuffData playerData, string playerLabel)
        {
            int buffCount = GameData.Inst.BuffCloneCount;

            for (int i = 0; i < buffCount; i++)
            {
                var handle = Addressables.InstantiateAsync(BUFF_PREFAB_KEY, playerData.BuffRect, false, true);
                yield return handle;

                if (handle.Status == AsyncOperationStatus.Succeeded)
                {
                    var actor = handle.Result.GetComponent<CustomizationBuffActor>();
                    if (actor != null)
                    {
                        actor.InitializeUI();
                        playerData.AvailableActors.Add(actor);
                        // The handle is kept so Release can free the instance later.
                        playerData.LoadedHandles.Add(handle);
                    }
                    else
                    {
                        Debug.LogError("[CustomizationBuffController] CustomizationBuffActor component not found on loaded prefab");
                        Addressables.ReleaseInstance(handle);
                    }
                }
                else
                {
                    Debug.LogError($"[CustomizationBuffController] Failed to load buff prefab for {playerLabel}: {handle.OperationException}");
                }
            }
        }

        #endregion

        #region PlayerBuffData Class

        /// <summary>
        /// Per-side pool: actors move between AvailableActors and ActiveActors, and ReleaseIDs
        /// lists the IDs currently shown.
        /// </summary>
        private class PlayerBuffData
        {
            public List<int> ReleaseIDs { get; } = new();
            public List<CustomizationBuffActor> AvailableActors { get; } = new();
            public List<CustomizationBuffActor> ActiveActors { get; } = new();
            public RectTransform BuffRect { get; set; }
            public List<AsyncOperationHandle<GameObject>> LoadedHandles { get; } = new();

            /// <summary>
            /// Null entries are dropped instead of being returned to the pool.
            /// </summary>
            public void Clear()
            {
                ReleaseIDs.Clear();
                foreach (var actor in ActiveActors)
                {
                    if (actor != null)
                    {
                        actor.Clear();
                        AvailableActors.Add(actor);
                    }
                }
                ActiveActors.Clear();
            }

            /// <summary>
            /// Frees all instances and empties both lists; the pool must be loaded again before it
            /// can be used.
            /// </summary>
            public void Release()
            {
                Clear();
                foreach (var handle in LoadedHandles)
                {
                    if (handle.IsValid())
                        Addressables.ReleaseInstance(handle);
                }
                LoadedHandles.Clear();
                AvailableActors.Clear();
            }
        }

        #endregion
    }
}
