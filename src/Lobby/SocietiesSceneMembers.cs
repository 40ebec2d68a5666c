/*
 * Places up to five lobby member avatars, found by name under a root, on a grid and animates them.
 * Each one enters from the left or right edge along its row, then keeps waiting and walking in a
 * straight line to a new cell until cancelled. Restart reads the roster from SocietiesMemberCache,
 * puts the local player first and fills the rest at random. It binds names, click handlers and
 * spine assets, then starts one cancellable RunAsync that runs a WalkLoopAsync per visible slot.
 * The loops share _cellOwner so no two members stand on or head for the same cell. Overlapping
 * members pause each other, and sibling order is re-sorted by height against the furniture; Stop
 * cancels everything and resets the slot state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;

namespace Lobby
{
    /// <summary>
    /// The walk loops resume on the Update player loop, so they share _cellOwner, _depthOrder and
    /// the slot fields without locks.
    /// </summary>
    public class SocietiesSceneMembers
    {
        /// <summary>
        /// An entrance starts this far outside the 0..1 u range: at u = -0.12 from the left and u =
        /// 1.12 from the right, which ToLocal turns into 0.62 of the root width from its center.
        /// </summary>
        private const float OffscreenU = 0.12f;
        /// <summary>
        /// The constructor looks up SceneMember_0 to SceneMember_4 and stops at the first name that
        /// is missing.
        /// </summary>
        private const int MaxScan = 5;
        private const int SceneNameMinFontSize = 20;
        private const string FurniturePrefix = "img_furniture";
        private const string SpineKeySuffix = "_mainstory";
        private const string SpineLoopAnim = "animation";
        /// <summary>
        /// The fallback id is used two ways: ResolveSpineKey skips the character lookup for it, and
        /// it is the prefix of the fallback key "100001_mainstory".
        /// </summary>
        private const int FallbackCharacterID = 100001;
        /// <summary>
        /// Character spine keys are built from a skin id, so skin 3 gives "3_character".
        /// </summary>
        private const string CharacterSpineKeyFormat = "{0}_character";
        private const string CharacterIdleAnim = "game_idle";
        private const string CharacterWalkAnim = "walk";
        private const bool MainStorySpineFacesLeft = true;
        private const bool CharacterSpineFacesLeft = true;
        /// <summary>
        /// ApplySpineScale applies these sizes to the spine and keeps the current facing sign.
        /// </summary>
        private const float MainStorySpineScale = 1f;
        private const float CharacterSpineScale = 0.8f;

        // 격자는 항상 가로 GridCols 세로 GridRows (그 아래 BlockedCells는 가로x세로)
        public static int GridCols = 8; // 격자 가로 칸 수
        public static int GridRows = 7; // 격자 세로 칸 수
        // 이동이 닿을 수 없는 칸(가로x세로) — 아무도 닿지 않고 이 칸을 지나갈 수도 없다.
        public static Vector2Int[] BlockedCells = new[]
        {
            new Vector2Int(2, 0), new Vector2Int(3, 0), new Vector2Int(4, 0), new Vector2Int(5, 0),
            new Vector2Int(2, 1), new Vector2Int(3, 1), new Vector2Int(4, 1), new Vector2Int(5, 1),
            new Vector2Int(2, 2), new Vector2Int(5, 2),
            new Vector2Int(3, 2), new Vector2Int(4, 2),
            new Vector2Int(3, 3), new Vector2Int(4, 3),
        };
        /// <summary>
        /// StepRange turns these bounds into a range of step counts. With 1 s, 3 s and CellDuration
        /// 0.6, a move must cover between ceil(1.67) = 2 and floor(5) = 5 cells.
        /// </summary>
        public static float MinMoveSeconds = 1f;
        public static float MaxMoveSeconds = 3f;
        public static float CellJitter = 0f; // 칸 중심에서 이 비율만큼 흔들림(0 = 정확히 중심, 1 = 칸 전체)
        // 유닛 한 명이 한 칸(셀 중심 간격)을 건너는 시간(초). 작을수록 빠르다.
        // 대각선은 가로 칸 수 + 세로 칸 수만큼 걸린다.
        public static float CellDuration = 0.6f;
        // 연출 입장: 화면 밖에서 목표 칸으로 들어오는 데 걸리는 시간. 칸 수만큼 추가된다.
        public static float EnterBaseDuration = 0.5f;
        // wait -> 새 칸으로 이동 -> wait 를 반복한다. 아래 둘이 그 wait 에 대한 설정이다.
        public static float WaitDuration = 5f;
        // 대기(WaitDuration)를 매번 이 비율만큼 무작위로 늘리거나 줄인다(0 = 항상 정확히 WaitDuration).
        public static float WaitRandomScale = 0.3f;
        // 연출 입장 시작 시각을 여기까지의 무작위 시간만큼 늦춘다.
        public static float StaggerMax = 0.3f;
        // 이동 중 서로 부딪히면 양쪽이 이 시간만큼 제자리에서 멈춘다(이동 안 하고 대기로 전환).
        public static float CollidePauseSeconds = 1f;
        // 충돌 판정 영역을 타일 크기에서 이 비율만큼 줄인다. 0이면 충돌하지 않는다.
        public static float CollideDistanceScale = 0.6f;
        // 부딪혔을 때 재생할 애니메이션 이름. 비우거나 스켈레톤에 없으면 대기(idle) 유지.
        public static string CollideAnim = string.Empty;
        // true면 부딪힌 둘이 서로를 바라본다.
        public static bool CollideFaceEachOther = true;
        // 배치의 깊이 정렬 기준 높이 보정값.
        public static float FurnitureBaseOffset = 0f;

        private readonly RectTransform _root;
        /// <summary>
        /// A non-null value means the walk loops are running. Restart checks it together with
        /// _rosterKey to skip a restart that would change nothing.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _rosterKey;
        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Indexed by cell, this holds the slot that reserved the cell, whether standing on it or
        /// walking to it. It is an empty array while stopped.
        /// </summary>
        private Slot[] _cellOwner = Array.Empty<Slot>();
        private readonly List<RectTransform> _furniture = new List<RectTransform>();
        /// <summary>
        /// Holds the last sibling order that was applied, so UpdateDepthOrder can skip calls to
        /// SetSiblingIndex when nothing changed.
        /// </summary>
        private readonly List<RectTransform> _depthOrder = new List<RectTransform>();
        /// <summary>
        /// A reused buffer that is refilled on every UpdateDepthOrder call.
        /// </summary>
        private readonly List<DepthEntry> _depthSort = new List<DepthEntry>();

        private static int CellCount
        {
            // Each dimension is clamped to at least 1, so a zero setting still yields one cell.
            get { return Mathf.Max(1, GridCols) * Mathf.Max(1, GridRows); }
        }

        // 한 번 이동에 허용되는 칸 수 범위(MinMoveSeconds~MaxMoveSeconds 를 CellDuration 으로 나눈 값).
        private static void StepRange(out int minSteps, out int maxSteps)
        {
            // Flooring the divisor avoids dividing by zero when CellDuration is zero or negative.
            var cellSeconds = Mathf.Max(0.0001f, CellDuration);
            // Rounding up keeps the shortest move at least MinMoveSeconds long. A non-positive
            // setting allows single-cell moves.
            minSteps = MinMoveSeconds > 0f ? Mathf.Max(1, Mathf.CeilToInt(MinMoveSeconds / cellSeconds)) : 1;
            // A non-positive maximum means no upper limit. The maximum is never allowed below
            // minSteps.
            maxSteps = MaxMoveSeconds > 0f ? Mathf.Max(minSteps, Mathf.FloorToInt(MaxMoveSeconds / cellSeconds)) : int.MaxValue;
        }

        /// <summary>
        /// Converts the index back to x and y with the same column count as CellCenter, then scans
        /// the whole BlockedCells list on every call.
        /// </summary>
        private static bool IsBlocked(int index)
        {
            if (BlockedCells == null || BlockedCells.Length == 0)
            {
                return false;
            }

            var cols = Mathf.Max(1, GridCols);
            var x = index % cols;
            var y = index / cols;
            for (var i = 0; i < BlockedCells.Length; i++)
            {
                if (BlockedCells[i].x == x && BlockedCells[i].y == y)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only entries that fall inside the grid are counted. Blocked entries that are out of
        /// range or repeated do not raise the count.
        /// </summary>
        private static int BlockedCount()
        {
            var count = 0;
            for (var i = 0; i < CellCount; i++)
            {
                if (IsBlocked(i))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// select maps an object name to a scene GameObject. A null root or a null select leaves
        /// the member with no slots, and every later call then returns early.
        /// </summary>
        public SocietiesSceneMembers(RectTransform root, Func<string, GameObject> select)
        {
            _root = root;
            if (_root == null || select == null)
            {
                return;
            }

            for (var i = 0; i < MaxScan; i++)
            {
                var go = select(string.Format("SceneMember_{0}", i));
                if (go == null)
                {
                    break;
                }

                // Spine and Name are optional. Only a slot with a RectTransform is kept.
                var slot = new Slot
                {
                    Rt = go.GetComponent<RectTransform>(),
                    Spine = select(string.Format("spine_SceneMember_{0}", i))?.GetComponent<SkeletonGraphic>(),
                    Name = select(string.Format("txt_SceneMemberName_{0}", i))?.GetComponent<Text>(),
                    Button = go.GetComponent<Button>(),
                };
                if (slot.Name != null)
                {
                    // The authored font size is kept as the upper size for LegacyTextSingleLine.
                    slot.NameFontSize = slot.Name.fontSize;
                }

                if (slot.Rt != null)
                {
                    // Centering the anchors and pivot makes anchoredPosition measure from the
                    // root's center, which matches ToLocal.
                    slot.Rt.anchorMin = new Vector2(0.5f, 0.5f);
                    slot.Rt.anchorMax = new Vector2(0.5f, 0.5f);
                    slot.Rt.pivot = new Vector2(0.5f, 0.5f);
                    _slots.Add(slot);
                }

                // Every found object stays hidden until Restart shows the ones that receive a
                // member.
                go.SetActive(false);
            }

            CacheFurniture();
        }

        // root 바로 아래의 배치(img_furniture*)를 모아 깊이 정렬에 쓴다.
        private void CacheFurniture()
        {
            _furniture.Clear();
            if (_root == null)
            {
                return;
            }

            for (var i = 0; i < _root.childCount; i++)
            {
                var child = _root.GetChild(i);
                if (child == null || !child.name.StartsWith(FurniturePrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                var rt = child as RectTransform;
                if (rt == null)
                {
                    continue;
                }

                _furniture.Add(rt);
                var graphic = child.GetComponent<Graphic>();
                if (graphic != null)
                {
                    graphic.raycastTarget = false;
                }
            }
        }

        public void Restart()
        {
            if (_slots.Count == 0)
            {
                return;
            }

            // The key is built from the current cache. An unchanged roster while the loops are
            // running keeps the current animation going.
            var rosterKey = RosterKey(SocietiesMemberCache.GetAll());
            if (_cts != null && rosterKey == _rosterKey)
            {
                return;
            }

            // Stop clears _rosterKey, so the new key is stored only after it.
            Stop();
            _rosterKey = rosterKey;
            var cellCount = CellCount;
            var openCells = Mathf.Max(1, cellCount - BlockedCount());
            // The member count is capped by the slot count and by one fewer than the open cells,
            // and at least one member is requested. With 42 open cells and 5 slots, that is 5.
            var members = PickMembers(Mathf.Min(_slots.Count, Mathf.Max(1, openCells - 1)));
            // A fresh ownership array covers the full grid. It includes blocked cells, which are
            // never reserved.
            _cellOwner = new Slot[cellCount];
            for (var i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                var visible = i < members.Count;
                s.Info = visible ? members[i] : null;
                s.CellIndex = -1;
                s.Rt.gameObject.SetActive(visible);
                if (visible)
                {
                    Apply(s);
                }
            }

            // With no members, _cts stays null, so the next Restart tries again even if the roster
            // key is the same.
            if (members.Count == 0)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            // The loop runs without being awaited. Only the token stops it.
            RunAsync(_cts.Token).Forget();
        }

        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }

            // Clearing the key makes the next Restart rebuild even if the roster is the same.
            _rosterKey = null;
            _cellOwner = Array.Empty<Slot>();
            _depthOrder.Clear();
            // Each slot's SpineKey and SpineLoadVersion are kept, so ApplySpine skips reloading
            // when the same spine is needed again.
            for (var i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Rt != null)
                {
                    _slots[i].Rt.gameObject.SetActive(false);
                }

                _slots[i].Info = null;
                _slots[i].CellIndex = -1;
                _slots[i].Moving = false;
                _slots[i].Collided = false;
                _slots[i].PauseUntil = 0f;
            }
        }

        // 멤버 구성이 바뀌었는지 비교하기 위한 키(정렬된 PlayerID 목록).
        private static string RosterKey(List<SocietiesMemberInfo> all)
        {
            // Null entries and ids of zero or less are dropped. Sorting makes the key independent
            // of order, so ids 30 and 12 give "12,30".
            var ids = new List<long>(all.Count);
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].PlayerID > 0L)
                {
                    ids.Add(all[i].PlayerID);
                }
            }

            ids.Sort();
            return string.Join(",", ids);
        }

        // 자신을 먼저 넣고 나머지는 무작위로 limit 명까지 고른다.
        private static List<SocietiesMemberInfo> PickMembers(int limit)
        {
            var picked = new List<SocietiesMemberInfo>(Mathf.Max(0, limit));
            var all = SocietiesMemberCache.GetAll();
            if (limit <= 0 || all.Count == 0)
            {
                return picked;
            }

            // selfID is 0 when there is no local self info. Because the loop only takes ids above
            // zero, 0 never matches a roster entry.
            long selfID = Singleton<CacheData>.Inst?.SelfInfo != null ? Singleton<CacheData>.Inst.SelfInfo.ID : 0;
            var others = new List<SocietiesMemberInfo>(all.Count);
            SocietiesMemberInfo selfFromRoster = null;
            for (var i = 0; i < all.Count; i++)
            {
                var info = all[i];
                if (info == null || info.PlayerID <= 0L)
                {
                    continue;
                }

                if (info.PlayerID == selfID)
                {
                    selfFromRoster = info;
                }
                else
                {
                    others.Add(info);
                }
            }

            // Self is added even when the local player is missing from the roster, provided local
            // self info has a positive ID.
            var self = SelfMember(selfFromRoster);
            if (self != null)
            {
                picked.Add(self);
            }

            // The count is the slots left after self, bounded by how many other members exist.
            var count = Mathf.Clamp(limit - picked.Count, 0, others.Count);
            // This is a partial Fisher-Yates shuffle. Only the first count positions are filled,
            // each with a uniform pick from the rest.
            for (var i = 0; i < count; i++)
            {
                var j = UnityEngine.Random.Range(i, others.Count);
                var tmp = others[i];
                others[i] = others[j];
                others[j] = tmp;
            }

            for (var i = 0; i < count; i++)
            {
                picked.Add(others[i]);
            }

            return picked;
        }

        private static SocietiesMemberInfo SelfMember(SocietiesMemberInfo fromRoster)
        {
            // With no valid local self, the roster entry is returned as is, and it may be null.
            var self = Singleton<CacheData>.Inst?.SelfInfo;
            if (self == null || self.ID <= 0)
            {
                return fromRoster;
            }

            // Live local data is preferred field by field, and each empty field falls back to the
            // roster entry.
            return new SocietiesMemberInfo
            {
                PlayerID = self.ID,
                Account = !string.IsNullOrEmpty(self.Account) ? self.Account : fromRoster != null ? fromRoster.Account : null,
                NickName = !string.IsNullOrEmpty(self.NickName) ? self.NickName : fromRoster != null ? fromRoster.NickName : null,
                Icon = self.Icon != 0 ? self.Icon : fromRoster != null ? fromRoster.Icon : 0,
                CharacterID = SelfFightCharacterID(fromRoster),
                CharacterSkinID = SelfFightSkinID(fromRoster),
            };
        }

        private static int SelfFightCharacterID(SocietiesMemberInfo fromRoster)
        {
            // Uses the character currently set for fights, and falls back to the roster's
            // character when that is 0.
            var characterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;
            if (characterID != 0)
            {
                return characterID;
            }

            return fromRoster != null ? fromRoster.CharacterID : 0;
        }

        private static int SelfFightSkinID(SocietiesMemberInfo fromRoster)
        {
            var characterID = Singleton<UserEditorHandler>.Inst.FightCharacterID;
            // The equipped skin is looked up only when a fight character is set.
            var skinID = characterID != 0 ? Singleton<UserEditorHandler>.Inst.GetEquippedSkinID(characterID) : 0;
            if (skinID != 0)
            {
                return skinID;
            }

            return fromRoster != null ? fromRoster.CharacterSkinID : 0;
        }

        private void Apply(Slot s)
        {
            // The nickname is shown, or the account name when the nickname is empty.
            var displayName = !string.IsNullOrEmpty(s.Info.NickName) ? s.Info.NickName : s.Info.Account;
            LegacyTextSingleLine.Set(s.Name, displayName, s.NameFontSize, SceneNameMinFontSize, 0f);
            if (s.Button != null)
            {
                // Listeners are cleared so that repeated Restart calls don't stack click handlers.
                s.Button.onClick.RemoveAllListeners();
                // Copying into a local makes the click open the member bound now, not whatever
                // s.Info holds later.
                var info = s.Info;
                s.Button.onClick.AddListener(() => OpenProfile(info));
            }

            ApplySpine(s);
        }

        private static void ApplySpine(Slot s)
        {
            if (s.Spine == null)
            {
                return;
            }

            var key = ResolveSpineKey(s.Info, out var isCharacter);
            // SpineKey is set only after a successful load, so a match here means that asset is
            // already showing.
            if (key == s.SpineKey)
            {
                return;
            }

            // Bumping the version invalidates callbacks from earlier requests that are still
            // loading.
            s.SpineLoadVersion++;
            var version = s.SpineLoadVersion;
            var bound = s.Info;
            Singleton<SpineCacheData>.Inst.LoadData(key, (SkeletonDataAsset asset) =>
            {
                // 로드 중에 멤버가 바뀌었거나 더 새 요청이 있으면 버린다.
                if (s.Spine == null || s.Info != bound || version != s.SpineLoadVersion)
                {
                    return;
                }

                if (asset == null)
                {
                    return;
                }

                s.SpineKey = key;
                s.IdleAnim = isCharacter ? CharacterIdleAnim : SpineLoopAnim;
                s.WalkAnim = isCharacter ? CharacterWalkAnim : SpineLoopAnim;
                s.FacesLeft = isCharacter ? CharacterSpineFacesLeft : MainStorySpineFacesLeft;
                ApplySpineScale(s.Spine, isCharacter ? CharacterSpineScale : MainStorySpineScale);
                s.Spine.skeletonDataAsset = asset;
                s.Spine.Initialize(true);
                // If the load finishes during an unpaused move, the spine starts on the walk
                // animation instead of idle.
                s.WalkAnimOn = s.Moving && Time.time >= s.PauseUntil;
                PlaySpineLoop(s.Spine, s.WalkAnimOn ? s.WalkAnim : s.IdleAnim, s.IdleAnim);
            }, true);
        }

        // 장착 스킨 → 기본 스킨 순으로 캐릭터 스파인을 찾고, 없으면 기본 스파인을 쓴다.
        private static string ResolveSpineKey(SocietiesMemberInfo info, out bool isCharacter)
        {
            isCharacter = false;
            var characterID = info.DisplayCharacterID;
            // The fallback character goes straight to the main-story key without any skin lookups.
            if (characterID != FallbackCharacterID)
            {
                var skinID = info.CharacterSkinID;
                // The skin is used only if the character table says it belongs to this character.
                if (skinID != 0 && Singleton<CharacterTable>.Inst.FindSkinByID(skinID) == characterID)
                {
                    var skinKey = string.Format(CharacterSpineKeyFormat, skinID);
                    if (AddressablesManager.ContainsKey(skinKey))
                    {
                        isCharacter = true;
                        return skinKey;
                    }
                }

                var defaultSkinID = DefaultSkinID(characterID);
                // The default skin is skipped when it is the skin that was already tried.
                if (defaultSkinID != 0 && defaultSkinID != skinID)
                {
                    var defaultKey = string.Format(CharacterSpineKeyFormat, defaultSkinID);
                    if (AddressablesManager.ContainsKey(defaultKey))
                    {
                        isCharacter = true;
                        return defaultKey;
                    }
                }
            }

            return string.Format("{0}{1}", FallbackCharacterID, SpineKeySuffix);
        }

        // 보는 방향(scale.x 부호)은 유지하고 크기만 바꾼다.
        private static void ApplySpineScale(SkeletonGraphic spine, float size)
        {
            var tr = spine.transform;
            var scale = tr.localScale;
            scale.x = scale.x < 0f ? -size : size;
            scale.y = size;
            tr.localScale = scale;
        }

        private static int DefaultSkinID(int characterID)
        {
            var data = Singleton<CharacterTable>.Inst.FindDataByID(characterID);
            if (data == null || data.CHARACTERS_SKINS == null || data.CHARACTERS_SKINS.Count == 0)
            {
                return 0;
            }

            // The first skin in the table's list counts as the default. 0 means there is no skin.
            return data.CHARACTERS_SKINS[0];
        }

        private static void SetWalkAnim(Slot s, bool walking)
        {
            if (s.WalkAnimOn == walking)
            {
                return;
            }

            s.WalkAnimOn = walking;
            // When idle and walk share one name, as with the main-story spine's "animation", only
            // the flag changes. The running loop is not restarted.
            if (s.IdleAnim == s.WalkAnim)
            {
                return;
            }

            PlaySpineLoop(s.Spine, walking ? s.WalkAnim : s.IdleAnim, s.IdleAnim);
        }

        // 멤버와 배치를 아래쪽(y가 작은 것)이 앞에 오도록 형제 순서를 맞춘다. 순서가 같으면 건드리지 않는다.
        private void UpdateDepthOrder()
        {
            _depthSort.Clear();
            for (var i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.Info == null || s.Rt == null)
                {
                    continue;
                }

                var pos = s.Rt.anchoredPosition;
                _depthSort.Add(new DepthEntry { Rt = s.Rt, Y = pos.y, X = pos.x });
            }

            for (var i = 0; i < _furniture.Count; i++)
            {
                var furniture = _furniture[i];
                if (furniture == null)
                {
                    continue;
                }

                _depthSort.Add(new DepthEntry { Rt = furniture, Y = FurnitureBaseY(furniture), X = furniture.localPosition.x });
            }

            if (_depthSort.Count < 2)
            {
                return;
            }

            _depthSort.Sort((lhs, rhs) =>
            {
                // Sorting by y descending places higher entries first, at lower sibling indices,
                // so entries lower on screen are drawn on top. Ties are ordered left to right by
                // x.
                var byY = rhs.Y.CompareTo(lhs.Y);
                return byY != 0 ? byY : lhs.X.CompareTo(rhs.X);
            });

            // Compares against the previous order so an unchanged layout causes no sibling
            // changes.
            var same = _depthOrder.Count == _depthSort.Count;
            for (var i = 0; same && i < _depthSort.Count; i++)
            {
                same = _depthOrder[i] == _depthSort[i].Rt;
            }

            if (same)
            {
                return;
            }

            _depthOrder.Clear();
            for (var i = 0; i < _depthSort.Count; i++)
            {
                _depthOrder.Add(_depthSort[i].Rt);
                // Each entry gets sibling index i under its own parent, in sorted order.
                _depthSort[i].Rt.SetSiblingIndex(i);
            }
        }

        private static float FurnitureBaseY(RectTransform rt)
        {
            // Gives the bottom edge in the parent's space. For example, a 200-high piece with a
            // centered pivot at y = 50 gives -50.
            return rt.localPosition.y + rt.rect.yMin + FurnitureBaseOffset;
        }

        // 이동 방향(dx)에 맞춰 scale.x 부호로 좌우를 뒤집는다.
        private static void FaceByDirection(Slot s, float dx)
        {
            // Near-zero dx, as in a vertical move, keeps the current facing.
            if (s.Spine == null || Mathf.Abs(dx) < 0.01f)
            {
                return;
            }

            var tr = s.Spine.transform;
            var scale = tr.localScale;
            var size = Mathf.Abs(scale.x);
            // A zero scale is left untouched, because its sign could not be read back later.
            if (size <= 0f)
            {
                return;
            }

            var toRight = dx > 0f;
            // A spine drawn facing left must be flipped to face right. With FacesLeft and dx =
            // +30, scale.x turns negative.
            var flip = s.FacesLeft ? toRight : !toRight;
            scale.x = flip ? -size : size;
            tr.localScale = scale;
        }

        private static void PlaySpineLoop(SkeletonGraphic spine, string animName, string fallbackName)
        {
            if (spine == null || spine.Skeleton == null)
            {
                return;
            }

            var data = spine.Skeleton.Data;
            // Tries the requested name, then the fallback, then the skeleton's first animation,
            // each looping on track 0.
            var animation = data.FindAnimation(animName) ?? data.FindAnimation(fallbackName);
            if (animation != null)
            {
                spine.AnimationState.SetAnimation(0, animation, true);
                return;
            }

            if (data.Animations.Count > 0)
            {
                spine.AnimationState.SetAnimation(0, data.Animations.Items[0], true);
            }
        }

        private static void OpenProfile(SocietiesMemberInfo info)
        {
            // Members without an account name open nothing.
            if (info == null || string.IsNullOrEmpty(info.Account))
            {
                return;
            }

            var account = info.Account;
            // Once CloneUserProfile invokes its callback, the captured account is passed to
            // ResultStatistics with the tag "SocietiesMember".
            Singleton<LobbyCreate>.Inst.CloneUserProfile(() =>
            {
                Singleton<ClientSend>.Inst.ResultStatistics(account, 0, "SocietiesMember");
            });
        }

        // 칸 번호 → uv(0~1). 0번 칸은 왼쪽 위.
        private static Vector2 CellCenter(int index)
        {
            var cols = Mathf.Max(1, GridCols);
            var rows = Mathf.Max(1, GridRows);
            var x = index % cols;
            // The modulo by rows wraps any index past the last row back into the grid.
            var y = index / cols % rows;
            // For example, index 10 on 8 x 7 is x = 2, y = 1, giving u = 2.5 / 8 = 0.3125 and v =
            // 1 - 1.5 / 7 ≈ 0.786.
            var u = (x + 0.5f) / cols;
            var v = 1f - (y + 0.5f) / rows;
            if (CellJitter > 0f)
            {
                var jitter = Mathf.Clamp01(CellJitter);
                // Jitter at most 1 shifts the point by up to half a cell each way, so it stays
                // inside its own cell.
                u += UnityEngine.Random.Range(-jitter, jitter) * 0.5f / cols;
                v += UnityEngine.Random.Range(-jitter, jitter) * 0.5f / rows;
            }

            return new Vector2(u, v);
        }

        /// <summary>
        /// A candidate must be unowned, not blocked and, when fromCell is set, reachable in a
        /// straight line. The slot's current cell is owned by the slot itself, so it is never a
        /// candidate. The cell is reserved before returning so other loops skip it.
        /// </summary>
        private int ReserveCell(Slot s, int fromCell)
        {
            var free = new List<int>(_cellOwner.Length);
            for (var i = 0; i < _cellOwner.Length; i++)
            {
                if (_cellOwner[i] != null)
                {
                    continue;
                }

                if (IsBlocked(i))
                {
                    continue;
                }

                if (fromCell >= 0 && !CanWalkStraight(fromCell, i))
                {
                    continue;
                }

                free.Add(i);
            }

            // 이동 중인 멤버가 전부 칸을 잡고 있으면 제자리에서 기다린다.
            // 강제로 점유·순간이동시키지 않는다.
            if (free.Count == 0)
            {
                return -1;
            }

            var cell = free[UnityEngine.Random.Range(0, free.Count)];
            _cellOwner[cell] = s;
            return cell;
        }

        // 닿을 수 있는 목표는 직선(가로 또는 세로) 칸뿐이라 일정 범위 안의 칸만 고른다.
        // 대각선·긴 이동은 제외한다. 사이 칸(지나가는 칸)에 사람이 있으면 그 칸을 지나갈 수 없어 뽑지 않는다.
        private bool CanWalkStraight(int from, int to)
        {
            if (from == to)
            {
                return false;
            }

            if (IsBlocked(to)) // 갈 수 없는 칸에는 서지 않는다
            {
                return false;
            }

            var cols = Mathf.Max(1, GridCols);
            var fx = from % cols;
            var fy = from / cols;
            var tx = to % cols;
            var ty = to / cols;
            // horizontal holds when x matches, so that case moves along a column with step ±cols.
            // vertical holds when y matches and moves along the row with step ±1.
            var horizontal = fx == tx;
            var vertical = fy == ty;
            if (!horizontal && !vertical)
            {
                return false;
            }

            // For example, from 9 to 41 on 8 columns is the same column, 4 rows apart. That is
            // within 2..5, so cells 17, 25 and 33 are checked.
            var distance = Mathf.Abs(horizontal ? ty - fy : tx - fx);
            StepRange(out var minSteps, out var maxSteps);
            if (distance < minSteps || distance > maxSteps)
            {
                return false;
            }

            var step = horizontal ? (ty > fy ? cols : -cols) : (tx > fx ? 1 : -1);
            // Only the cells strictly between the two ends are checked. A cell counts as occupied
            // if its owner is either standing there or heading there.
            for (var cell = from + step; cell != to; cell += step)
            {
                if (_cellOwner[cell] != null || IsBlocked(cell))
                {
                    return false;
                }
            }

            return true;
        }

        // 왼쪽 끝 또는 오른쪽 끝에서 같은 줄을 따라 들어올 빈 칸을 고른다.
        // 경로에 사람이 없는 쪽을 먼저 쓰고, 그런 쪽이 없으면 갈 수 없는 칸만 피한 경로를 쓴다.
        // 들어올 칸이 없으면 -1. fromLeft는 들어올 쪽(왼쪽 참/오른쪽 거짓).
        private int ReserveEntryCell(Slot s, out bool fromLeft)
        {
            var cols = Mathf.Max(1, GridCols);
            var clear = new List<int>();
            var passable = new List<int>();
            for (var cell = 0; cell < _cellOwner.Length; cell++)
            {
                if (_cellOwner[cell] != null || IsBlocked(cell))
                {
                    continue;
                }

                for (var side = 0; side < 2; side++)
                {
                    var left = side == 0;
                    // Both lists require a path with no blocked cell. Only the clear list also
                    // requires that nobody owns a cell on the path.
                    if (!EntryPathClear(cell, left, cols, false))
                    {
                        continue;
                    }

                    if (EntryPathClear(cell, left, cols, true))
                    {
                        clear.Add(cell * 2 + side);
                    }
                    else
                    {
                        passable.Add(cell * 2 + side);
                    }
                }
            }

            var candidates = clear.Count > 0 ? clear : passable;
            if (candidates.Count == 0)
            {
                fromLeft = true;
                return -1;
            }

            var picked = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // For example, a pick of 25 has its low bit set, so the member enters from the right
            // toward cell 12.
            fromLeft = (picked & 1) == 0;
            var target = picked / 2;
            _cellOwner[target] = s;
            return target;
        }

        // 끝에서 갈 칸 앞까지 갈 수 없는 칸이 없는지. checkOccupied면 사람이 있는 칸도 막힌 것으로 본다.
        private bool EntryPathClear(int cell, bool fromLeft, int cols, bool checkOccupied)
        {
            var targetX = cell % cols;
            var row = cell / cols;
            var startX = fromLeft ? 0 : cols - 1;
            var step = fromLeft ? 1 : -1;
            // Walks from the edge column up to the target, not including it, so a target on the
            // entry edge needs no checks. In row 0, target x = 6 from the left meets blocked x = 2
            // and fails.
            for (var x = startX; x != targetX; x += step)
            {
                var index = row * cols + x;
                if (IsBlocked(index))
                {
                    return false;
                }

                if (checkOccupied && _cellOwner[index] != null)
                {
                    return false;
                }
            }

            return true;
        }

        private void ReleaseCell(int cell, Slot s)
        {
            // Covers -1 and the empty array left by Stop.
            if (cell < 0 || cell >= _cellOwner.Length)
            {
                return;
            }

            // The cell is cleared only if this slot still owns it, so another member's reservation
            // is left alone.
            if (_cellOwner[cell] == s)
            {
                _cellOwner[cell] = null;
            }
        }

        // 멤버들의 이동상자(칸 크기의 CollideDistanceScale 배). 충돌 판정에 쓴다.
        private Vector2 CollideBox()
        {
            if (_root == null)
            {
                return Vector2.zero;
            }
            
            var scale = Mathf.Max(0f, CollideDistanceScale);
            var rect = _root.rect;
            return new Vector2(rect.width / Mathf.Max(1, GridCols) * scale, rect.height / Mathf.Max(1, GridRows) * scale);
        }

        // 이동 중인 멤버가 다른 멤버의 이동상자(CollideBox)와 겹치면 서로 CollidePauseSeconds만큼 멈추고 충돌 애니메이션을 튼다.
        // 멈추는 것은 이동(MoveToAsync)만 간섭하며 목표 칸은 그대로 유지된다(겹침이 풀리면 이어서 도착한다).
        private void TryCollide(Slot s)
        {
            // Collided is reset only at the start of MoveToAsync, so a moving member collides at
            // most once per move.
            if (s.Collided || CollidePauseSeconds <= 0f)
            {
                return;
            }
            
            var box = CollideBox();
            if (box.x <= 0f || box.y <= 0f)
            {
                return;
            }
            
            var pos = s.Rt.anchoredPosition;
            for (var j = 0; j < _slots.Count; j++)
            {
                var o = _slots[j];
                if (o == s || o.Info == null || o.Rt == null || !o.Rt.gameObject.activeSelf)
                {
                    continue;
                }
                
                // Members already paused or already collided are skipped, so one bump never chains
                // into a third member.
                if (o.Collided || Time.time < o.PauseUntil)
                {
                    continue;
                }

                var delta = o.Rt.anchoredPosition - pos;
                if (Mathf.Abs(delta.x) > box.x || Mathf.Abs(delta.y) > box.y)
                {
                    continue;
                }

                // Both members share the same pause end. MoveToAsync freezes their progress until
                // then, and a standing member is held in idle.
                var until = Time.time + CollidePauseSeconds;
                s.Collided = true;
                s.PauseUntil = until;
                o.PauseUntil = until;
                // A standing member is not marked, so it can be bumped again by later walkers.
                if (o.Moving)
                {
                    o.Collided = true;
                }

                if (CollideFaceEachOther)
                {
                    // delta points from s to o, so each member turns toward the other.
                    FaceByDirection(s, delta.x);
                    FaceByDirection(o, -delta.x);
                }

                PlayCollideAnim(s);
                PlayCollideAnim(o);
                // Only the first overlapping member is handled per call.
                return;
            }
        }

        // 충돌 애니메이션을 튼 뒤 idle 트랙을 이어 붙여 제자리 대기로 돌아온다.
        private static void PlayCollideAnim(Slot s)
        {
            if (s.Spine == null || s.Spine.Skeleton == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(CollideAnim))
            {
                return;
            }

            var data = s.Spine.Skeleton.Data;
            var animation = data.FindAnimation(CollideAnim);
            if (animation == null)
            {
                return;
            }

            s.Spine.AnimationState.SetAnimation(0, animation, false);
            // Clearing the flag makes the next SetWalkAnim(true) restart the walk animation after
            // the bump.
            s.WalkAnimOn = false;
            var idle = data.FindAnimation(s.IdleAnim);
            if (idle != null)
            {
                // Idle is queued as a loop after the one-shot bump animation.
                s.Spine.AnimationState.AddAnimation(0, idle, true, 0f);
            }
        }

        private async UniTaskVoid RunAsync(CancellationToken token)
        {
            var tasks = new List<UniTask>();
            for (var i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Info == null || _slots[i].Rt == null)
                {
                    continue;
                }

                // Only slots bound to a member get a loop. Each loop reserves its entry cell
                // synchronously, up to its first await, so the slots reserve one after another.
                tasks.Add(WalkLoopAsync(_slots[i], token));
            }

            if (tasks.Count == 0)
            {
                return;
            }

            // Finishes when every loop has ended, either by cancellation or because it found no
            // entry cell.
            await UniTask.WhenAll(tasks);
        }

        // 화면 밖에서 들어온 뒤 대기 → 새 칸으로 이동을 취소될 때까지 반복한다.
        private async UniTask WalkLoopAsync(Slot s, CancellationToken token)
        {
            var cell = ReserveEntryCell(s, out var fromLeft);
            if (cell < 0)
            {
                // With no free entry path, this member never moves.
                return;
            }

            s.CellIndex = cell;
            var uv = CellCenter(cell);
            // The member starts off screen on the same row as its target.
            s.Rt.anchoredPosition = ToLocal(new Vector2(fromLeft ? -OffscreenU : 1f + OffscreenU, uv.y));
            UpdateDepthOrder();

            var cols = Mathf.Max(1, GridCols);
            var x = cell % cols;
            // For example, on 8 columns and target x = 2, entering from the left crosses 3 cells
            // and from the right 6.
            var steps = fromLeft ? x + 1 : cols - x;
            var enterDuration = Mathf.Max(0f, EnterBaseDuration) + Mathf.Max(0f, CellDuration) * steps;
            // The entry cell is already reserved during the stagger delay, so other members won't
            // pick it.
            if (StaggerMax > 0f && await DelayAsync(UnityEngine.Random.Range(0f, StaggerMax), token))
            {
                return;
            }

            if (await MoveToAsync(s, uv, enterDuration, true, token))
            {
                return;
            }

            while (!token.IsCancellationRequested)
            {
                if (await DelayAsync(RollWait(WaitDuration), token))
                {
                    return;
                }

                // The member keeps its current cell while searching. With no reachable free cell,
                // it simply waits another cycle.
                var next = ReserveCell(s, s.CellIndex);
                if (next < 0)
                {
                    continue;
                }

                var old = s.CellIndex;
                // During the move the member owns both the old and the new cell. The old cell is
                // freed only after arrival or cancellation.
                s.CellIndex = next;
                // For a straight move this equals the distance. Three cells at 0.6 s take 1.8 s.
                var duration = Mathf.Max(0f, CellDuration) * CellSteps(old, next);
                var cancelled = await MoveToAsync(s, CellCenter(next), duration, false, token);
                ReleaseCell(old, s);
                if (cancelled)
                {
                    return;
                }
            }
        }

        private static float RollWait(float baseSeconds)
        {
            var seconds = Mathf.Max(0f, baseSeconds);
            // The random spread is clamped to 0..1, so a wait is never negative.
            var range = Mathf.Clamp01(WaitRandomScale);
            if (range <= 0f)
            {
                return seconds;
            }

            return seconds * UnityEngine.Random.Range(1f - range, 1f + range);
        }

        // 칸 수 단위 거리(가로 칸 수 + 세로 칸 수, 최소 1).
        private static int CellSteps(int from, int to)
        {
            var cols = Mathf.Max(1, GridCols);
            var dx = Mathf.Abs((to % cols) - (from % cols));
            var dy = Mathf.Abs((to / cols) - (from / cols));
            // Manhattan distance, never below 1.
            return Mathf.Max(1, dx + dy);
        }
        
        // seconds만큼 기다리고 그 사이 취소되면 true
        private static async UniTask<bool> DelayAsync(float seconds, CancellationToken token)
        {
            if (seconds <= 0f)
            {
                // A non-positive time returns at once without yielding a frame.
                return token.IsCancellationRequested;
            }

            // SuppressCancellationThrow turns a cancellation into a true result instead of an
            // exception.
            return await UniTask.Delay(TimeSpan.FromSeconds(seconds), false, PlayerLoopTiming.Update, token).SuppressCancellationThrow();
        }

        // 일을 마치면(도착) false, 그 전에 token 취소하면 true
        private async UniTask<bool> MoveToAsync(Slot s, Vector2 uv, float duration, bool easeOut, CancellationToken token)
        {
            // The start is captured once, so pauses resume along the same line.
            var fromLocked = s.Rt.anchoredPosition;
            var toLocked = ToLocal(uv);
            FaceByDirection(s, toLocked.x - fromLocked.x);
            // Clearing the flag lets this new move collide once.
            s.Collided = false;
            // With zero time, or less than one unit to go, the member snaps straight to the
            // target.
            if (duration <= 0f || Vector2.Distance(fromLocked, toLocked) <= 1f)
            {
                s.Rt.anchoredPosition = toLocked;
                UpdateDepthOrder();
                return token.IsCancellationRequested;
            }

            var elapsed = 0f;
            // Moving lets other members' TryCollide mark this one, and lets a late spine load
            // choose the walk animation.
            s.Moving = true;
            try
            {
                while (elapsed < duration)
                {
                    if (token.IsCancellationRequested)
                    {
                        return true;
                    }

                    // 부딪혀서 멈춘 동안은 이동하지 않고 대기 애니메이션을 튼다(경과 시간은 늘리지 않음).
                    if (Time.time < s.PauseUntil)
                    {
                        SetWalkAnim(s, false);
                        // This branch yields a frame, so the continue at the collision check below
                        // does not spin.
                        if (await UniTask.Yield(PlayerLoopTiming.Update, token).SuppressCancellationThrow())
                        {
                            return true;
                        }

                        continue;
                    }

                    FaceByDirection(s, toLocked.x - fromLocked.x);
                    TryCollide(s);
                    if (Time.time < s.PauseUntil)
                    {
                        continue;
                    }

                    SetWalkAnim(s, true);

                    elapsed += Time.deltaTime;
                    var t = Mathf.Clamp01(elapsed / duration);
                    // The entrance uses a cubic ease-out, so t = 0.5 gives 0.875. Normal moves use
                    // SmoothStep, so 0.5 stays 0.5.
                    t = easeOut ? 1f - Mathf.Pow(1f - t, 3f) : Mathf.SmoothStep(0f, 1f, t);
                    s.Rt.anchoredPosition = Vector2.Lerp(fromLocked, toLocked, t);
                    UpdateDepthOrder();
                    if (await UniTask.Yield(PlayerLoopTiming.Update, token).SuppressCancellationThrow())
                    {
                        return true;
                    }
                }
            }
            finally
            {
                // Runs on cancellation too, so no slot is left flagged as moving or walking.
                s.Moving = false;
                SetWalkAnim(s, false);
            }

            // Snaps exactly to the target, because the last lerp step may stop short.
            s.Rt.anchoredPosition = toLocked;
            UpdateDepthOrder();
            return false;
        }

        // uv(0~1) → root 로컬 좌표 (anchoredPosition 그대로 채움)
        private Vector2 ToLocal(Vector2 uv)
        {
            var rect = _root.rect;
            // For example, uv (0.25, 0.75) on an 800 x 700 root gives (-200, 175).
            return new Vector2((uv.x - 0.5f) * rect.width, (uv.y - 0.5f) * rect.height);
        }

        /// <summary>
        /// Per-avatar state shared between the walk loop, spine load callbacks and other members'
        /// collision checks. PauseUntil is compared with Time.time, SpineLoadVersion only
        /// increases, and CellIndex is -1 when no cell is held.
        /// </summary>
        private class Slot
        {
            public RectTransform Rt;
            public SkeletonGraphic Spine;
            public Text Name;
            public int NameFontSize;
            public Button Button;
            public SocietiesMemberInfo Info;
            public string SpineKey;
            public bool WalkAnimOn;
            public int SpineLoadVersion;
            public bool Moving;
            public bool Collided;
            public float PauseUntil;
            public string IdleAnim = SpineLoopAnim;
            public string WalkAnim = SpineLoopAnim;
            public bool FacesLeft = true;
            public int CellIndex = -1;
        }

        /// <summary>
        /// One sort key for UpdateDepthOrder. Y is a slot's anchored y or a furniture piece's
        /// bottom edge, and X breaks ties.
        /// </summary>
        private struct DepthEntry
        {
            public RectTransform Rt;
            public float Y;
            public float X;
        }
    }
}
