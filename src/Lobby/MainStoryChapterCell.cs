/*
 * Builds one chapter cell of a main-story map. It places up to ten level nodes along the chapter's
 * waypoints or in an even vertical column, lays dotted road markers between them, and loads two
 * background sprites. ConfigureCell drives the rest in order: it bumps a version counter, sets the
 * cloud overlay and lock tip from the next chapter's unlock state, rebuilds nodes and markers from
 * index-based pools, then places or hides the Spine character. Async loads for backgrounds, reward
 * previews and Spine capture a version number and drop results from an earlier configuration.
 * Callers look up nodes by scene ID and walk the character between them.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// State persists across ConfigureCell calls, so one instance can be pointed at another
    /// chapter; the pools, caches and lookups below are reused rather than rebuilt.
    /// </summary>
    public class MainStoryChapterCell : MonoBehaviour
    {
        /// <summary>
        /// Joined with the background key and _01 or _02 to form the two texture keys; for example,
        /// key "map" gives "map_bg_01" and "map_bg_02".
        /// </summary>
        private const string BgSuffix            = "_bg";
        /// <summary>
        /// Only the first ten entries of ChapterScenes get positions, nodes and markers;
        /// BuildLevels ignores any later entries.
        /// </summary>
        private const int    MaxLevelsPerChapter = 10;
        // Base number of road markers per segment; per-segment counts are
        // distributed proportionally to segment length.
        private const int    BaseMarkersPerSegment = 6;

        [Header("Background")]
        [SerializeField] private Image _imgBG_1;
        [SerializeField] private Image _imgBG_2;

        [Header("Levels")]
        [Tooltip("關卡節點容器（蛇行座標掛於此）")]
        [SerializeField] private RectTransform _levelContainer;
        [Tooltip("關卡節點 prefab（含 MainStoryItemActor）")]
        [SerializeField] private GameObject _levelNodePrefab;

        [Header("Path Config")]
        [Tooltip("各章地圖曲線路徑設定（以背景圖 key 查 waypoints）")]
        [SerializeField] private MainStoryPathConfig _pathConfig;

        [Header("Path Markers")]
        [Tooltip("已完成段落的道路標記 prefab（img_PointFinish）")]
        [SerializeField] private GameObject _prefabFinish;
        [Tooltip("未完成段落的道路標記 prefab（img_PointWatting）")]
        [SerializeField] private GameObject _prefabWatting;

        // Child names inside the main-story cell hierarchy
        private const string SpineNodeName         = "spine_character";
        /// <summary>
        /// Child looked up under this cell; the alpha setter and the fade act on its CanvasGroup.
        /// </summary>
        private const string CloudOverlayNodeName  = "img_Cloud";
        // Main-story Spine asset suffix (asset: {CharacterID}_mainstory)
        private const string SpineMainStorySuffix  = "_mainstory";
        /// <summary>
        /// Preferred loop name; PlaySpineLoop falls back to the skeleton's first animation when no
        /// animation has this name.
        /// </summary>
        private const string AnimMainStoryLoop     = "animation";
        // Fallback when no fight character is set
        private const int    FallbackCharacterID   = 100001;

        // Cloud actor on this cell: plays the burn-up animation and shows the lock
        // state and the next chapter's title.
        [SerializeField] private MainStoryCloudActor _cloudActor;

        // Lookup cache for child nodes found by name in this cell.
        private readonly Dictionary<string, GameObject> _selectCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// ConfigureCell compares this with the incoming key to decide whether to reset the
        /// character's facing, and the semester and next-chapter lookups read it.
        /// </summary>
        private string _chapterKey = string.Empty;
        private string _bgImageKey = string.Empty;
        private ChapterMainStory _sceneData;

        /// <summary>
        /// _levelNodes and _levelActors are parallel lists indexed by scene slot, and every add or
        /// set touches both, so their indexes stay aligned; null marks an empty slot or a node not
        /// yet created.
        /// </summary>
        private readonly List<GameObject>        _levelNodes   = new List<GameObject>();
        private readonly List<MainStoryItemActor> _levelActors = new List<MainStoryItemActor>();
        /// <summary>
        /// Separate pools for the finished and waiting prefabs; each is consumed from index 0 by
        /// its counter, and entries past the counter are hidden after a rebuild.
        /// </summary>
        private readonly List<GameObject>        _finishMarkers = new List<GameObject>();
        private readonly List<GameObject>        _wattingMarkers = new List<GameObject>();
        /// <summary>
        /// Maps scene.ID to its node for the current configuration only; it is cleared at the start
        /// of each rebuild, so IDs from a previous chapter return null.
        /// </summary>
        private readonly Dictionary<int, GameObject> _sceneNodes = new Dictionary<int, GameObject>();
        /// <summary>
        /// Incremented on every ConfigureCell with a non-null chapter; background and
        /// reward-preview callbacks capture it and return early once it has moved on.
        /// </summary>
        private int _configVersion;
        /// <summary>
        /// One past the highest slot whose node was acquired in this rebuild; HideUnusedLevels
        /// hides nodes from this index onward.
        /// </summary>
        private int _activeLevelCount;
        private int _finishMarkerUsed;
        private int _wattingMarkerUsed;
        private Action<MainStoryData, Transform> _onLevelClick;
        private GameObject _currentLevelNode;
        private CanvasGroup _cloudOverlayGroup;
        private bool _cloudOverlayGrabbed;

        // Spine state (track 0)
        private SkeletonGraphic _spine;
        private bool _spineGrabbed;
        /// <summary>
        /// -1 means no character is loaded yet, so the first EnsureSpineCharacter call requests a
        /// load for any real ID.
        /// </summary>
        private int _spineCharacterID = -1;
        /// <summary>
        /// Bumped once per load request; a callback whose captured value differs is discarded.
        /// </summary>
        private int _spineLoadVersion = -1;

        public string ChapterKey => _chapterKey;

        // ═══════════════════════ Level lookups (used by container) ═══════════════════════

        public RectTransform CurrentLevelRect =>
            _currentLevelNode != null ? _currentLevelNode.GetComponent<RectTransform>() : null;

        public RectTransform GetLevelRect(int sceneId)
        {
            // The node != null test also rejects nodes that Unity has destroyed while they are
            // still listed in the map.
            return _sceneNodes.TryGetValue(sceneId, out GameObject node) && node != null
                ? node.GetComponent<RectTransform>()
                : null;
        }

        public MainStoryItemActor GetLevelActor(int sceneId)
        {
            return _sceneNodes.TryGetValue(sceneId, out GameObject node) && node != null
                ? node.GetComponent<MainStoryItemActor>()
                : null;
        }

        // ═══════════════════════ Cloud overlay ═══════════════════════
        //
        // The cloud overlay (img_Cloud) lives on this cell.
        // Resets and plays the cloud animation; onComplete runs when it finishes.

        public void PlayNextBurnUp(Action onComplete)
        {
            // The cloud is reset before playing, so each call starts the animation from its reset
            // state.
            _cloudActor.ResetCloudAnimation();
            _cloudActor.PlayCloudAnimationAsync(() =>
            {
                onComplete?.Invoke();
            });
        }

        // Looked up once per cell; returns null when the node is missing (callers
        // must null-check).
        private CanvasGroup GrabCloudOverlay()
        {
            // The flag is set even when the lookup fails, so a missing img_Cloud node is searched
            // for only once per cell.
            if (_cloudOverlayGrabbed)
            {
                return _cloudOverlayGroup;
            }
            _cloudOverlayGrabbed = true;

            GameObject cloudNode = Utilities.Select(_selectCache, transform, CloudOverlayNodeName);
            _cloudOverlayGroup = cloudNode != null ? cloudNode.GetComponent<CanvasGroup>() : null;

            return _cloudOverlayGroup;
        }

        // Set / fade cloud alpha, killing any running tween first.
        public void SetCloudOverlayAlpha(float alpha)
        {
            CanvasGroup group = GrabCloudOverlay();
            if (group == null)
            {
                return;
            }

            // Killing the tween first stops a running FadeOutCloudOverlay from overwriting the
            // alpha set here on later frames.
            group.DOKill();
            group.alpha = alpha;
        }

        public void FadeOutCloudOverlay(float duration)
        {
            CanvasGroup group = GrabCloudOverlay();
            if (group == null)
            {
                return;
            }

            group.DOKill();
            // With the earlier tween killed, only one fade runs at a time; a later
            // SetCloudOverlayAlpha cancels this fade.
            group.DOFade(0f, duration);
        }

        // ═══════════════════════ Spine character ═════
        //
        // Single character skin on track 0, looping "animation". Movement is
        // position-only.

        private SkeletonGraphic GrabSpine()
        {
            if (_spineGrabbed)
            {
                return _spine;
            }
            // The first lookup also hides the Spine node, so the character stays hidden until
            // ShowSpineAtScene or WalkSpine activates it.
            _spineGrabbed = true;

            GameObject spineNode = Utilities.Select(_selectCache, transform, SpineNodeName);
            _spine = spineNode != null ? spineNode.GetComponent<SkeletonGraphic>() : null;

            if (_spine != null)
            {
                _spine.gameObject.SetActive(false);
            }

            return _spine;
        }

        // Load the fight character's main-story Spine once per character ID.
        private void EnsureSpineCharacter()
        {
            if (GrabSpine() == null)
            {
                return;
            }

            // A missing user handler and an unset fight character (0) both fall back to
            // FallbackCharacterID.
            int charId = UserEditorHandler.Inst != null ? UserEditorHandler.Inst.FightCharacterID : 0;
            if (charId == 0)
            {
                charId = FallbackCharacterID;
            }
            // _spineCharacterID changes only inside the load callback, so a failed or dropped load
            // leaves it as it was, and the next call requests the asset again.
            if (charId == _spineCharacterID)
            {
                return;
            }

            // New request supersedes any earlier in-flight load for this cell.
            _spineLoadVersion++;
            int version = _spineLoadVersion;

            // Synchronous load; the version check drops stale callbacks.
            SpineCacheData.Inst.LoadData($"{charId}{SpineMainStorySuffix}", (asset) =>
            {
                // For example, character A is requested as version 1, then B as version 2; if A's
                // callback arrives afterward, 1 != 2 and it is ignored, so B's skeleton stays.
                if (version != _spineLoadVersion || _spine == null || asset == null)
                {
                    return;
                }
                _spineCharacterID = charId;
                _spine.skeletonDataAsset = asset;
                // Initialize(true) rebuilds the skeleton from the newly assigned asset before the
                // loop animation is set on it.
                _spine.Initialize(true);
                PlaySpineLoop();
            });
        }

        // Loop the main-story animation on track 0.
        private void PlaySpineLoop()
        {
            if (_spine == null || _spine.Skeleton == null)
            {
                return;
            }

            // Fall back to the first animation if absent.
            Spine.SkeletonData data = _spine.Skeleton.Data;
            Spine.Animation anim = data.FindAnimation(AnimMainStoryLoop);
            if (anim != null)
            {
                _spine.AnimationState.SetAnimation(0, anim, true);
            }
            else if (data.Animations.Count > 0)
            {
                // Items is the backing array of Spine's ExposedList; index 0 is valid because
                // Count > 0 was checked.
                _spine.AnimationState.SetAnimation(0, data.Animations.Items[0], true);
            }
        }

        // Show the character on a route node.
        public void ShowSpineAtScene(int sceneId)
        {
            SkeletonGraphic spine = GrabSpine();
            if (spine == null)
            {
                return;
            }

            // The lookup goes through _sceneNodes, so this works only after RebuildLevels has run
            // for the current chapter; an unknown scene hides the character instead of leaving it
            // at a stale spot.
            RectTransform node = GetLevelRect(sceneId);
            if (node == null)
            {
                HideSpine();
                return;
            }

            // The character load is requested before positioning; if the skeleton arrives later,
            // it appears at the position set here.
            EnsureSpineCharacter();

            // Draw the Spine above its siblings.
            spine.rectTransform.position = node.position;
            spine.rectTransform.SetAsLastSibling();

            if (!spine.gameObject.activeSelf)
            {
                spine.gameObject.SetActive(true);
            }
        }

        public void HideSpine()
        {
            SkeletonGraphic spine = GrabSpine();
            if (spine != null && spine.gameObject.activeSelf)
            {
                spine.gameObject.SetActive(false);
            }
        }

        // Move the Spine from one route node to another over duration.
        public async UniTask WalkSpine(int fromScene, int toScene, float duration, System.Threading.CancellationToken ct)
        {
            SkeletonGraphic spine = GrabSpine();
            if (spine == null)
            {
                return;
            }

            RectTransform toNode = GetLevelRect(toScene);
            if (toNode == null)
            {
                return;
            }

            EnsureSpineCharacter();

            RectTransform fromNode = GetLevelRect(fromScene);
            // Without a from node, the walk starts wherever the character currently stands.
            Vector3 startPos = fromNode != null ? fromNode.position : spine.rectTransform.position;
            spine.rectTransform.position = startPos;
            spine.rectTransform.SetAsLastSibling();

            if (!spine.gameObject.activeSelf)
            {
                spine.gameObject.SetActive(true);
            }

            // Facing is decided once, from the start and target x; it does not change mid-walk
            // even if the nodes move.
            UpdateSpineFacing(startPos.x, toNode.position.x);

            float elapsed = 0f;
            // A duration of zero or less skips the loop, and the character lands on the target
            // below. For example, a duration of 0.5 with steady 0.1 s frames gives t = 0.2, 0.4,
            // 0.6, 0.8 and 1.0 over five frames.
            while (elapsed < duration)
            {
                // Ends the walk if the Spine component has been destroyed during it.
                if (_spine == null)
                {
                    return;
                }
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Re-resolve the route endpoints every frame so the walk follows the
                // live node positions.
                RectTransform fromNow = GetLevelRect(fromScene);
                RectTransform toNow   = GetLevelRect(toScene);
                Vector3 from = fromNow != null ? fromNow.position : startPos;
                // If a node disappears mid-walk, the start falls back to startPos and the target
                // to the target node's position captured before the loop.
                Vector3 to   = toNow   != null ? toNow.position   : toNode.position;
                spine.rectTransform.position = Vector3.Lerp(from, to, t);
                // Cancelling ct makes this wait throw OperationCanceledException, so the final
                // snap below is skipped.
                await UniTask.NextFrame(ct);
            }

            // Refresh to the final node's live position so the character lands exactly on it.
            RectTransform finalNode = GetLevelRect(toScene);
            if (_spine != null && finalNode != null)
            {
                _spine.rectTransform.position = finalNode.position;
            }
        }

        private void ResetSpineFacing()
        {
            SkeletonGraphic spine = GrabSpine();
            if (spine == null)
            {
                return;
            }

            Vector3 scale = spine.rectTransform.localScale;
            // Abs restores a positive x scale, which undoes any mirroring UpdateSpineFacing
            // applied in the previous chapter.
            scale.x = Mathf.Abs(scale.x);
            spine.rectTransform.localScale = scale;
        }

        private void UpdateSpineFacing(float fromX, float toX)
        {
            // A purely vertical move keeps the current facing.
            if (_spine == null || Mathf.Approximately(fromX, toX))
            {
                return;
            }

            // Keep the asset's authored scale magnitude; only the sign of x changes.
            Vector3 scale = _spine.rectTransform.localScale;
            float baseScaleX = Mathf.Abs(scale.x);
            // A zero x scale has no sign to flip, so 1 is used as the magnitude.
            if (baseScaleX <= 0f)
            {
                baseScaleX = 1f;
            }

            // A move toward larger x gives a negative x scale, and a move toward smaller x a
            // positive one. For example, scale.x 1.2 and a move from x=100 to x=300 gives -1.2.
            scale.x = fromX < toX ? -baseScaleX : baseScaleX;
            _spine.rectTransform.localScale = scale;
        }

        // ═══════════════════════ Configure ═══════════════════════

        public void ConfigureCell(
            ChapterMainsClass chapter,
            ChapterMainStory sceneData,
            int chapterIndex,
            Action<MainStoryData, Transform> onLevelClick,
            bool showNext = false,
            int currentSceneId = -1,
            bool holdCloudState = false,
            bool coverCloudOverlay = false)
        {
            // A null chapter leaves the cell exactly as it was; the version is not bumped, so
            // pending callbacks from the last configuration still apply.
            if (chapter == null)
            {
                return;
            }

            // Pin the cloud overlay alpha synchronously: covered cells to 1, others to 0.
            SetCloudOverlayAlpha(coverCloudOverlay ? 1f : 0f);

            // The version is bumped before any async load starts, so callbacks from the previous
            // configuration see a mismatch.
            _configVersion++;
            // Staying on the same chapter keeps the character's facing; a new chapter starts with
            // a positive x scale.
            if (_chapterKey != chapter.CHAPTER_MAIN_KEY)
            {
                ResetSpineFacing();
            }
            _chapterKey = chapter.CHAPTER_MAIN_KEY;
            _bgImageKey = chapter.BACKGROUND_IMAGE;
            _sceneData = sceneData;
            _onLevelClick = onLevelClick;

            // Cloud stays until the next chapter is actually unlocked, not merely until
            // the player reaches the final station of the current chapter.
            if (_cloudActor != null)
            {
                // nextKey is null when no next chapter exists in this semester; lockReason is then
                // None and requiredScore stays 0.
                string nextKey = GetNextChapterKeyInSemester();
                int requiredScore = 0;
                MainChapterLockReason lockReason = nextKey == null
                    ? MainChapterLockReason.None
                    : MainChapterUnlock.Evaluate(nextKey, out requiredScore);
                bool locked = lockReason != MainChapterLockReason.None;

                // holdCloudState: leave the cloud animation and lock state untouched.
                if (!holdCloudState)
                {
                    // Next chapter unlocked → end the cloud animation; otherwise reset it.
                    if (nextKey != null && !locked)
                    {
                        // The cloud animation is ended only when a next chapter exists and is
                        // unlocked; a locked next chapter and a missing next chapter both take the
                        // reset branch.
                        _cloudActor.EndCloudAnimation();
                    }
                    else
                    {
                        _cloudActor.ResetCloudAnimation();
                    }
                    // Lock tip: the not-open tip, a score hint while the player's
                    // score is short, otherwise none.
                    string lockTip = lockReason == MainChapterLockReason.NotOpen
                        ? MainChapterUnlock.BuildNotOpenTip()
                        : MainChapterUnlock.GetPlayerScore() < requiredScore
                            ? MainChapterUnlock.BuildScoreHint(requiredScore)
                            : string.Empty;
                    _cloudActor.SetLockState(locked, lockTip);
                }
                // The title is set outside the holdCloudState branch, so it is refreshed even
                // while the cloud state is held.
                _cloudActor.SetNextTitle(GetNextChapterTitle());
            }

            // Levels are rebuilt before the character is placed, because ShowSpineAtScene resolves
            // nodes through the _sceneNodes map that RebuildLevels refills.
            RebuildLevels();

            // Passing the freshly bumped version lets each background callback ignore results that
            // arrive after a later ConfigureCell.
            LoadBackgrounds(_configVersion);

            // Any non-positive scene ID, including the default -1, hides the character.
            if (currentSceneId > 0)
            {
                ShowSpineAtScene(currentSceneId);
            }
            else
            {
                HideSpine();
            }
        }

        // Next chapter key in the same semester; null at season end (cloud then holds
        // on the last cell with no next title).
        private string GetNextChapterKeyInSemester()
        {
            string nextKey = ChapterMainsTable.Inst.GetNextChapterKey(_chapterKey);
            if (string.IsNullOrEmpty(nextKey))
            {
                return null;
            }
            // For example, "X1C04" and "X1C05" both parse to "X1", so the next key is kept;
            // "X2C01" parses to "X2" and gives null.
            return ParseSemester(nextKey) != ParseSemester(_chapterKey) ? null : nextKey;
        }

        private static string ParseSemester(string chapterKey)
        {
            if (string.IsNullOrEmpty(chapterKey))
            {
                return string.Empty;
            }
            // Only the first 'C' counts, and the match is case-sensitive; a key with no 'C', or
            // one starting with 'C', is returned whole as its own semester.
            int idx = chapterKey.IndexOf('C');
            return idx > 0 ? chapterKey.Substring(0, idx) : chapterKey;
        }

        // Localized name of the next chapter: first line only, brackets trimmed.
        private string GetNextChapterTitle()
        {
            string nextKey = GetNextChapterKeyInSemester();
            if (string.IsNullOrEmpty(nextKey))
            {
                return string.Empty;
            }
            ChapterMainsClass nextData = ChapterMainsTable.Inst.FindDataByKey(nextKey);
            if (nextData == null || string.IsNullOrEmpty(nextData.NAME))
            {
                return string.Empty;
            }
            string title = LocalizationMGR.Inst.GetLocalizedString(nextData.NAME);
            if (string.IsNullOrEmpty(title))
            {
                return string.Empty;
            }
            // For example, a localized "＜Title＞\nSubtitle" keeps "＜Title＞", and trimming gives
            // "Title"; brackets inside the text stay, because Trim removes them only at the ends.
            int nl = title.IndexOf('\n');
            if (nl >= 0)
            {
                title = title.Substring(0, nl);
            }
            return title.Trim('＜', '＞', '<', '>');
        }

        // ═══════════════════════ Levels & Path ═══════════════════════

        private void RebuildLevels()
        {
            // Resets the pool counters, the current node and the scene map, so BuildLevels refills
            // them from index 0.
            BeginReuseLevels();
            try
            {
                BuildLevels();
            }
            finally
            {
                // finally runs the hide pass even when BuildLevels returns early or throws; after
                // an early return, every pooled node and marker is hidden because the counters
                // were reset to zero.
                HideUnusedLevels();
            }
        }

        private void BuildLevels()
        {
            if (_levelNodePrefab == null || _levelContainer == null)
            {
                return;
            }

            if (_sceneData == null || _sceneData.ChapterScenes == null)
            {
                return;
            }

            List<ChapterMainSceneInfo> chapterScenes = _sceneData.ChapterScenes;

            // Waypoints for this chapter's map, looked up by background image key and
            // sorted by y ascending so the first level lands at the bottom.
            List<Vector2> waypoints = null;
            if (_pathConfig != null)
            {
                List<Vector2> cfg = _pathConfig.GetWaypoints(_bgImageKey);
                if (cfg != null)
                {
                    waypoints = new List<Vector2>(cfg);
                    // Waypoints are ordered by y only, with x playing no part; sorting a copy
                    // leaves the configured list untouched.
                    waypoints.Sort((a, b) => a.y.CompareTo(b.y));
                }
            }

            // Per-scene data for this chapter (name, SceneID list).
            List<ChapterSceneData> chapterSceneData =
                ChapterMainsTable.Inst.FindAllScenesByKey(_chapterKey);

            // For example, 12 scenes give count 10; 0 scenes give count 0, which builds nothing
            // and leaves every pooled node to be hidden.
            int count = Mathf.Min(chapterScenes.Count, MaxLevelsPerChapter);

            Vector2[] positions = new Vector2[count];
            bool[] done = new bool[count];

            for (int i = 0; i < count; i++)
            {
                positions[i] = GetNodePosition(waypoints, i, count);
                // An empty slot counts as not done.
                done[i] = chapterScenes[i] != null && chapterScenes[i].IsDone;
            }

            // Road markers are placed before the level nodes are drawn above them.
            GenerateRoadMarkers(positions, done, count);

            for (int i = 0; i < count; i++)
            {
                ChapterMainSceneInfo scene = chapterScenes[i];
                if (scene == null)
                {
                    // An empty slot gets no node; hide any pooled node left in it. A new slot is
                    // padded with null so later nodes keep their index.
                    if (i >= _levelNodes.Count)
                    {
                        _levelNodes.Add(null);
                        _levelActors.Add(null);
                    }
                    else if (_levelNodes[i] != null)
                    {
                        _levelNodes[i].SetActive(false);
                    }
                    continue;
                }

                // Scene data lives at index ID - 1; a missing entry yields null.
                int dataIndex = scene.ID - 1;
                ChapterSceneData sceneData = chapterSceneData != null &&
                    dataIndex >= 0 &&
                    dataIndex < chapterSceneData.Count ?
                    chapterSceneData[dataIndex] : null;

                string levelName = sceneData != null ? sceneData.SceneName ?? string.Empty : string.Empty;

                // Entry scene: last entry of the SceneID list; falls back to the marker ID.
                int entrySceneId = scene.ID;
                // For example, a SceneID list of "1001" and "1002" gives entry scene 1002; an
                // unparsable last entry keeps scene.ID.
                if (sceneData != null && sceneData.SceneID != null && sceneData.SceneID.Count > 0 &&
                    int.TryParse(sceneData.SceneID[sceneData.SceneID.Count - 1], out int parsedSceneId))
                {
                    entrySceneId = parsedSceneId;
                }

                // IsNow marks the first scene after the last cleared one: LastChapterSceneID 3
                // makes scene ID 4 current.
                MainStoryData storyData = new MainStoryData
                {
                    ChapterMainKey = _chapterKey,
                    Index          = scene.ID,
                    SceneID        = entrySceneId,
                    IsDone         = scene.IsDone,
                    IsNow          = _sceneData.LastChapterSceneID + 1 == scene.ID,
                    LevelName      = levelName,
                    Position       = positions[i]
                };

                // Pooled nodes are reused by index; actor state is rewritten every rebuild.
                GameObject node = AcquireLevelNode(i, out MainStoryItemActor actor);

                if (actor != null)
                {
                    // RegisterEvent runs on every rebuild, including for reused actors, with the
                    // click handler from the latest ConfigureCell.
                    actor.RegisterEvent(_onLevelClick);
                    actor.ConfigureCell(storyData, i);
                    // The preview uses scene.ID, not the slot index, as the level number, and the
                    // version guards its async loads.
                    ApplyRewardPreview(actor, scene.ID, storyData.IsDone, _configVersion);
                }

                RectTransform nodeRect = node.GetComponent<RectTransform>();
                if (nodeRect != null)
                {
                    // Nodes take their positions from the same array that placed the markers, so
                    // each node sits at the end of its marker segments.
                    nodeRect.anchoredPosition = storyData.Position;
                }

                if (storyData.IsNow)
                {
                    // Only a scene with IsNow set assigns this; if none matches, CurrentLevelRect
                    // stays null after the reset in BeginReuseLevels.
                    _currentLevelNode = node;
                }

                // If two slots share an ID, the later slot's node wins the map entry.
                _sceneNodes[scene.ID] = node;
            }

            // Draw the level nodes above the road markers.
            for (int i = _activeLevelCount - 1; i >= 0; i--)
            {
                // Walking from the highest slot down leaves slot 0 as the last sibling, so earlier
                // levels draw over later ones where they overlap; null padding slots are skipped.
                if (_levelNodes[i] != null)
                {
                    _levelNodes[i].transform.SetAsLastSibling();
                }
            }
        }

        private GameObject AcquireLevelNode(int index, out MainStoryItemActor actor)
        {
            // A slot beyond the list, or one holding null, gets a fresh instance; InitializeUI
            // runs once per instance, only when it is created.
            GameObject node = index < _levelNodes.Count ? _levelNodes[index] : null;
            if (node == null)
            {
                node = UnityEngine.Object.Instantiate(_levelNodePrefab, _levelContainer);
                actor = node.GetComponent<MainStoryItemActor>();
                if (actor != null)
                {
                    actor.InitializeUI();
                }
                // Filling a null slot in place keeps node indexes aligned with chapter scene
                // indexes.
                if (index < _levelNodes.Count)
                {
                    _levelNodes[index] = node;
                    _levelActors[index] = actor;
                }
                else
                {
                    _levelNodes.Add(node);
                    _levelActors.Add(actor);
                }
            }
            else
            {
                actor = _levelActors[index];
                if (!node.activeSelf)
                {
                    node.SetActive(true);
                }
            }
            // Set, not maxed: BuildLevels acquires slots in increasing order, so the last call
            // leaves the highest acquired index plus one.
            _activeLevelCount = index + 1;
            return node;
        }

        private GameObject AcquireMarker(List<GameObject> pool, GameObject prefab, ref int used)
        {
            // Pool slots are handed out in order; used is the caller's counter, advanced here by
            // one per marker.
            GameObject marker = used < pool.Count ? pool[used] : null;
            if (marker == null)
            {
                marker = UnityEngine.Object.Instantiate(prefab, _levelContainer);
                if (used < pool.Count)
                {
                    pool[used] = marker;
                }
                else
                {
                    pool.Add(marker);
                }
            }
            else if (!marker.activeSelf)
            {
                marker.SetActive(true);
            }
            used++;
            // Draw each marker above the ones placed before it.
            marker.transform.SetAsLastSibling();
            return marker;
        }

        private void ApplyRewardPreview(MainStoryItemActor actor, int levelIndex, bool isDone, int version)
        {
            // Finished levels, and levels the preview rules reject, get no preview set here.
            if (isDone || !MainStoryRewardPreview.ShouldShow(_chapterKey, levelIndex))
            {
                return;
            }
            PreviewInfo info = MainStoryRewardPreview.Resolve(_chapterKey, levelIndex);
            if (info == null)
            {
                return;
            }

            string rewardTitle = MainStoryRewardPreview.ResolveTitle();
            string displayName = MainStoryRewardPreview.ResolveDisplayName(info);
            actor.SetRewardInfoItem(info.Item?.ITEM_NAME);
            if (MainStoryRewardPreview.IsCharacterReward(info))
            {
                // Character rewards: show the Spine model once it loads, if a key exists.
                string spineKey = MainStoryRewardPreview.GetCharacterSpineKey(info);
                // The preview is first set with no skeleton, so the title and name show while the
                // model loads or when there is no spine key.
                actor.SetRewardPreviewSpine(null, null, rewardTitle, displayName);
                if (string.IsNullOrEmpty(spineKey))
                {
                    return;
                }
                SpineCacheData.Inst.LoadData(spineKey, (asset) =>
                {
                    // actor == null uses Unity's null check and catches an actor destroyed before
                    // the load finished; a newer configuration also drops the result.
                    if (version != _configVersion || actor == null || asset == null)
                    {
                        return;
                    }
                    actor.SetRewardPreviewSpine(asset, "2p_win_loop", rewardTitle, displayName);
                }, true);
            }
            else if (info.PrizeType == "SkillCurrency")
            {
                // The text appears at once with a null sprite; the version check stops a callback
                // from an older configuration from overwriting a newer preview.
                actor.SetRewardPreview(null, rewardTitle, displayName);
                // Fill in the skill icon once it loads.
                ResourceService.Inst.GetSkillIconByType(info.PrizeType, info.TargetID, (sprite) =>
                {
                    if (version != _configVersion || actor == null)
                    {
                        return;
                    }
                    actor.SetRewardPreview(sprite, rewardTitle, displayName);
                });
            }
            else
            {
                // Every other prize type is handed to the actor as its type and target ID in one
                // call.
                actor.SetRewardPreviewItem(info.PrizeType, info.TargetID, rewardTitle, displayName);
            }
        }

        // Road markers are dots between node points, colored by the node they leave
        // from: done → img_PointFinish, not done → img_PointWatting.
        private void GenerateRoadMarkers(Vector2[] positions, bool[] isDone, int count)
        {
            if (_levelContainer == null || positions == null || count < 2)
            {
                return;
            }

            // For example, count 3 gives two segments; lengths 100 and 300 give a totalLength of
            // 400 and 12 markers, split as round(100/400*12)=3 and round(300/400*12)=9.
            int segmentCount = count - 1;
            float[] segmentLengths = new float[segmentCount];
            float totalLength = 0f;

            for (int i = 0; i < segmentCount; i++)
            {
                segmentLengths[i] = Vector2.Distance(positions[i], positions[i + 1]);
                totalLength += segmentLengths[i];
            }

            // Distance-proportional distribution: a segment's marker count follows its
            // share of the total path length, so long gaps are no longer visually sparse.
            int totalMarkerCount = BaseMarkersPerSegment * segmentCount;

            for (int i = 0; i < segmentCount; i++)
            {
                // A segment takes the done state of its starting node, so the segment from a
                // cleared level to the next uncleared one uses the finish prefab.
                bool done = isDone != null && i < isDone.Length && isDone[i];
                GameObject prefab = done ? _prefabFinish : _prefabWatting;

                // A missing prefab skips the whole segment, and the pools' used counters do not
                // advance for it.
                if (prefab == null)
                {
                    continue;
                }

                // Each segment gets at least one marker, and if all points coincide (totalLength
                // 0), every segment falls back to BaseMarkersPerSegment; because each segment is
                // rounded on its own, the sum can differ slightly from totalMarkerCount.
                int segmentMarkerCount = totalLength > 0f
                    ? Mathf.Max(1, Mathf.RoundToInt((segmentLengths[i] / totalLength) * totalMarkerCount))
                    : BaseMarkersPerSegment;

                for (int m = 1; m <= segmentMarkerCount; m++)
                {
                    // Markers sit strictly inside the segment and never on the nodes: three
                    // markers land at t = 0.25, 0.5 and 0.75.
                    float t = (float)m / (segmentMarkerCount + 1);
                    Vector2 pos = Vector2.Lerp(positions[i], positions[i + 1], t);

                    GameObject marker = done
                        ? AcquireMarker(_finishMarkers, prefab, ref _finishMarkerUsed)
                        : AcquireMarker(_wattingMarkers, prefab, ref _wattingMarkerUsed);

                    RectTransform markerRect = marker.GetComponent<RectTransform>();
                    if (markerRect != null)
                    {
                        // Centre anchors and a centre pivot make anchoredPosition measure the
                        // marker's centre from the container's centre.
                        markerRect.anchorMin = new Vector2(0.5f, 0.5f);
                        markerRect.anchorMax = new Vector2(0.5f, 0.5f);
                        markerRect.pivot = new Vector2(0.5f, 0.5f);
                        markerRect.anchoredPosition = pos;
                    }
                }
            }
        }

        // Primary source: the chapter's waypoints from _pathConfig.
        // Fallback (no waypoint): even vertical division over the container height.
        private Vector2 GetNodePosition(List<Vector2> waypoints, int i, int count)
        {
            // Waypoints are used by index; when the config has fewer points than levels, the
            // remaining levels take the fallback column, which ignores the waypoints.
            if (waypoints != null && i < waypoints.Count)
            {
                return waypoints[i];
            }

            // A container not yet laid out (height 1 or less) uses 1600 as its height.
            float containerHeight = _levelContainer != null && _levelContainer.rect.height > 1f
                ? _levelContainer.rect.height
                : 1600f;
            float start = -containerHeight * 0.5f;
            // For example, height 1600 and count 4 give start -800 and spacing 320, so y = -480,
            // -160, 160 and 480; a single level gets spacing 800 and sits at y 0.
            float spacing = count > 1 ? containerHeight / (count + 1) : containerHeight * 0.5f;

            return new Vector2(0f, start + spacing * (i + 1));
        }

        private void BeginReuseLevels()
        {
            _activeLevelCount = 0;
            _finishMarkerUsed = 0;
            _wattingMarkerUsed = 0;
            // Cleared here so CurrentLevelRect cannot point at a node from the previous
            // configuration.
            _currentLevelNode = null;
            _sceneNodes.Clear();
        }

        private void HideUnusedLevels()
        {
            // Slots from _activeLevelCount up are hidden, including the tail left by a longer
            // previous chapter.
            for (int i = _activeLevelCount; i < _levelNodes.Count; i++)
            {
                GameObject node = _levelNodes[i];
                if (node != null && node.activeSelf)
                {
                    // Clear the reward preview before hiding.
                    if (_levelActors[i] != null)
                    {
                        // Hidden nodes have their reward preview cleared, so a node reused later
                        // does not start with the old reward content.
                        _levelActors[i].HideRewardPreview();
                    }
                    node.SetActive(false);
                }
            }

            HideUnusedMarkers(_finishMarkers, _finishMarkerUsed);
            HideUnusedMarkers(_wattingMarkers, _wattingMarkerUsed);
        }

        private static void HideUnusedMarkers(List<GameObject> pool, int used)
        {
            for (int i = used; i < pool.Count; i++)
            {
                if (pool[i] != null && pool[i].activeSelf)
                {
                    pool[i].SetActive(false);
                }
            }
        }

        // ═══════════════════════ Backgrounds ═══════════════════════

        private void LoadBackgrounds(int version)
        {
            // An empty background key skips loading and leaves whatever sprites the images already
            // hold.
            if (string.IsNullOrEmpty(_bgImageKey))
            {
                return;
            }

            // The two halves load independently; each callback sets only its own image and ignores
            // null sprites, so a failed load keeps the previous sprite.
            string key1 = _bgImageKey + BgSuffix + "_01";
            TextureCacheData.Inst.LoadData(key1, (sprite) =>
            {
                // A newer configuration makes this result stale, so it is dropped rather than
                // shown on the wrong chapter.
                if (version != _configVersion)
                {
                    return;
                }
                if (_imgBG_1 != null && sprite != null)
                {
                    _imgBG_1.sprite = sprite;
                }
            }, true);

            string key2 = _bgImageKey + BgSuffix + "_02";
            TextureCacheData.Inst.LoadData(key2, (sprite) =>
            {
                if (version != _configVersion)
                {
                    return;
                }
                if (_imgBG_2 != null && sprite != null)
                {
                    _imgBG_2.sprite = sprite;
                }
            }, true);
        }
    }
}
