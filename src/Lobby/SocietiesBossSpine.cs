/*
 * Displays a boss Spine portrait inside a UI frame. Bind attaches the SkeletonGraphic, the frame
 * and the ceiling and floor transforms. Apply then loads skeleton data asynchronously through the
 * Spine cache and plays the idle loop. Play samples that loop to measure body, full and reach
 * rectangles in pixels, and Fit scales and places the graphic using one of three layouts fixed in
 * the constructor: portrait, fill-width or the default bottom-anchored fit. A token made from the
 * key and the skin flag, together with the cache release version, decides whether a later Apply
 * reloads or keeps the running animation. Layout is only recomputed on Play or when Refit is
 * called.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Singleton;
namespace Lobby
{
    // 萬象之匣 頭目 Spine 立繪.
    public class SocietiesBossSpine
    {
        /// <summary>
        /// 週王立繪預設放大比例.
        /// </summary>
        public const float WeekEnlargeRatio = 1.35f;

        /// <summary>
        /// Idle loop played on track 0. Play rejects skeleton data without it, and both measurement
        /// paths sample it.
        /// </summary>
        private const string IdleAnimation = "2p_wait01";
        /// <summary>
        /// Gap kept between the graphic and each ceiling, floor and screen edge, in frame-local
        /// units.
        /// </summary>
        private const float EdgeMargin = 8f;
        /// <summary>
        /// Root canvas width above which the screen-edge and fill-width limits shrink to a centered
        /// span derived from ScreenMetrics.Design.x instead of the full canvas width.
        /// </summary>
        private const float WideCanvasWidth = 1400f;
        // 小頭目以身體寬度佔頁面寬度的比例定大小.
        private const float SmallBossWidthRatio = 0.8f;
        /// <summary>
        /// Starting scale in portrait mode, before any width or height limit lowers it.
        /// </summary>
        private const float SmallBossMaxScale = 1.8f;
        /// <summary>
        /// Number of intervals the idle animation is split into for measuring. Sampling includes
        /// both ends, so 17 poses are taken.
        /// </summary>
        private const int BoundsSamples = 16;
        // 小頭目立繪置中的框, 四邊內縮.
        private const float PortraitInsetSide = 0.05f;
        private const float PortraitInsetTop = 0.07f;
        private const float PortraitInsetBottom = 0.05f;
        // 「陰影」靠圖層名稱結尾辨識.
        private const string ShadowSlotSuffix = "shadow";
        // 名稱含以下關鍵字的圖層視為觸手/背部延伸, 不計入身體範圍.
        private static readonly string[] ReachSlotKeywords = { "tentacle", "_back_" };
        /// <summary>
        /// Only true when fitPortrait is false. Fit also checks portrait mode first.
        /// </summary>
        private readonly bool _fillWidth;
        private readonly float _enlargeRatio;
        private readonly bool _fitPortrait;
        /// <summary>
        /// Null until Bind. The public methods that touch it check for null first.
        /// </summary>
        private Spine.Unity.SkeletonGraphic _spine;
        private RectTransform _frame;
        /// <summary>
        /// Key and skin flag of the request being loaded or shown, as "key/flag". An empty value
        /// forces the next Apply to reload, and a load callback whose token no longer matches is
        /// dropped.
        /// </summary>
        private string _token = string.Empty;
        /// <summary>
        /// Cache release version captured at the last Apply. A different current version means the
        /// loaded asset may have been released.
        /// </summary>
        private int _assetVersion;

        // 頭頂需避讓的元件.
        private readonly List<RectTransform> _ceilings = new List<RectTransform>();

        // 地板元件, 計算取最高的一個.
        private readonly List<RectTransform> _floors = new List<RectTransform>();

        /// <summary>
        /// Shared scratch array for GetWorldCorners. TryFillHalfWidth reads the root corners that
        /// TryScreenHalfWidth leaves in it, so no other corner query may run between those two.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        // 外層壓縮模式用的地板, 與 _floors 分開, 不變更原有填寬短邊行為.
        private readonly List<RectTransform> _compactFloors = new List<RectTransform>();
        /// <summary>
        /// Vertex scratch buffer, grown to the largest attachment seen and never shrunk. It is also
        /// passed by ref to Skeleton.GetBounds.
        /// </summary>
        private float[] _boundsBuffer = new float[8];
        /// <summary>
        /// Body rectangle in canvas pixels relative to the skeleton origin. A zero width or height
        /// makes Fit return without moving the graphic.
        /// </summary>
        private Rect _bounds;
        // 不含觸手/背部延伸的 Bounds(身體 + 陰影).
        private Rect _fullBounds;
        // 含所有圖層的 Bounds.
        private Rect _reachBounds;
        /// <summary>
        /// Uses activeSelf, so this can be true while a parent object is inactive.
        /// </summary>
        public bool IsShowing { get { return _spine != null && _spine.gameObject.activeSelf; } }
        // 外層壓縮程度, 0 不壓縮, 1 完全收進天花板與壓縮地板之間.

        public Func<float> CompactAmount;
        /// <summary>
        /// Fill-width is dropped when portrait fitting is requested, so the three layouts in Fit
        /// never combine.
        /// </summary>
        public SocietiesBossSpine(float enlargeRatio = 1.35f, bool fitPortrait = false, bool fillWidth = false)
        {
            _enlargeRatio = enlargeRatio;
            _fitPortrait = fitPortrait;
            _fillWidth = fillWidth && !fitPortrait;
        }

        /// <summary>
        /// Replaces both obstacle lists; null sequences leave them empty. It clears the token so
        /// the next Apply reloads even for the same key, and hides the graphic until that load
        /// completes.
        /// </summary>
        public void Bind(Spine.Unity.SkeletonGraphic spine, RectTransform frame, IEnumerable<RectTransform> ceilings = null, IEnumerable<RectTransform> floors = null)
        {
            _spine = spine;
            _frame = frame;
            _token = string.Empty;
            Collect(_ceilings, ceilings);
            Collect(_floors, floors);
            Hide();
        }

        /// <summary>
        /// Replaces the floors used only for compaction in fill-width mode. Passing null clears
        /// them, after which compaction uses the regular floors.
        /// </summary>
        public void BindCompactFloors(IEnumerable<RectTransform> floors)
        {
            Collect(_compactFloors, floors);
        }

        /// <summary>
        /// Clears the list first, so each call replaces rather than appends. Null entries are
        /// skipped.
        /// </summary>
        private static void Collect(List<RectTransform> list, IEnumerable<RectTransform> source)
        {
            list.Clear();
            if (source == null)
            {
                return;
            }
            foreach (RectTransform item in source)
            {
                if (item != null)
                {
                    list.Add(item);
                }
            }
        }

        // 可避讓元件隨版面開合而移動時呼叫重算, 避免尺寸停在開啟時的快照.
        public void Refit()
        {
            // Skipped while hidden; the next successful Play runs Fit anyway.
            if (IsShowing)
            {
                Fit();
            }
        }

        public void Apply(string key, Action<bool> onApplied)
        {
            Apply(key, false, onApplied);
        }

        /// <summary>
        /// The graphic stays hidden while loading, and onApplied reports whether the idle animation
        /// ended up playing. A null spine or empty key hides the graphic, clears the token and
        /// reports false synchronously.
        /// </summary>
        public void Apply(string key, bool battleEntrySkin, Action<bool> onApplied)
        {
            if (_spine == null || string.IsNullOrEmpty(key))
            {
                _token = string.Empty;
                Hide();
                onApplied?.Invoke(false);
                return;
            }
            // Example: key "a" with the battle-entry skin gives "a/True". The same key without
            // that skin gives "a/False", which forces a reload.
            string token = string.Format("{0}/{1}", key, battleEntrySkin);
            int version = Singleton<SpineCacheData>.Inst.ReleaseVersion;
            // 同一 key 與 skin 且頭目資產未釋出時不重載, 動畫保持連續.
            if (_token == token && _assetVersion == version)
            {
                // Reports the current visibility, so repeating a request whose load failed reports
                // false again without retrying.
                onApplied?.Invoke(IsShowing);
                return;
            }
            // Set before loading, so an Apply issued during the load replaces the token and this
            // load's callback exits.
            _token = token;
            _assetVersion = version;
            Hide();
            Singleton<SpineCacheData>.Inst.LoadData(key, (Spine.Unity.SkeletonDataAsset asset) =>
            {
                // Covers Bind having replaced the graphic with null while the load was pending.
                if (_spine == null)
                {
                    return;
                }
                // A later Apply or HideIfReleased changed the token. This result is discarded and
                // onApplied is not called.
                if (_token != token)
                {
                    return;
                }
                bool played = asset != null && Play(asset, battleEntrySkin);
                if (!played)
                {
                    Hide();
                }
                onApplied?.Invoke(played);
            }, !battleEntrySkin);
        }

        /// <summary>
        /// If the cache release version changed since Apply, this hides the graphic and clears the
        /// token, so the next Apply reloads instead of reusing the cached state.
        /// </summary>
        public void HideIfReleased()
        {
            int version = Singleton<SpineCacheData>.Inst.ReleaseVersion;
            if (_assetVersion == version)
            {
                return;
            }
            _token = string.Empty;
            Hide();
        }

        public void SetColor(Color color)
        {
            if (_spine != null)
            {
                _spine.color = color;
            }
        }

        /// <summary>
        /// Fails without touching the graphic when the data lacks the idle animation or the
        /// requested skin. Otherwise it assigns asset and skin, activates and reinitializes the
        /// graphic, starts the idle loop, measures bounds for the layout mode, and fits.
        /// </summary>
        private bool Play(Spine.Unity.SkeletonDataAsset asset, bool battleEntrySkin)
        {
            var data = asset.GetSkeletonData(true);
            if (data == null || data.FindAnimation(IdleAnimation) == null)
            {
                return false;
            }
            string skin = battleEntrySkin ? BattleEntrySkin(data) : IdleSkin(data);
            if (skin == null)
            {
                return false;
            }
            _spine.skeletonDataAsset = asset;
            _spine.initialSkinName = skin;
            _spine.gameObject.SetActive(true);
            _spine.Initialize(true);
            // Returning false here leaves the graphic active; the Apply callback then hides it.
            if (_spine.AnimationState == null)
            {
                return false;
            }
            _spine.AnimationState.SetAnimation(0, IdleAnimation, true);
            _spine.Update(0f);
            // Portrait mode keeps all three rectangles. The other modes measure only the reach
            // rectangle, via MeasureBounds.
            if (_fitPortrait)
            {
                MeasureIdleBounds(data.FindAnimation(IdleAnimation));
            }
            else
            {
                MeasureBounds(data.FindAnimation(IdleAnimation));
            }
            Fit();
            return true;
        }

        /// <summary>
        /// Uses the first non-default skin when one exists, else the empty name. Play accepts the
        /// empty name because only null fails.
        /// </summary>
        private static string IdleSkin(SkeletonData data)
        {
            return BattleEntrySkin(data) ?? string.Empty;
        }

        /// <summary>
        /// Returns the first non-default skin in data order. When the default is the only skin it
        /// returns null, which makes a battle-entry request fail.
        /// </summary>
        private static string BattleEntrySkin(SkeletonData data)
        {
            var skins = data.Skins;
            for (int i = 0; i < skins.Count; i++)
            {
                var skin = skins.Items[i];
                if (skin != null && skin != data.DefaultSkin)
                {
                    return skin.Name;
                }
            }
            return null;
        }
        // 取含所有圖層的範圍作 Bounds, 取不到時退回整個骨架的 AABB.
        private void MeasureBounds(Spine.Animation idle)
        {
            // Reuses the sampling pass, keeps only the all-slot rectangle as _bounds, and clears
            // the body and full rectangles that portrait mode uses.
            MeasureIdleBounds(idle);
            var poses = _reachBounds;
            _bounds = Rect.zero;
            _fullBounds = Rect.zero;
            _reachBounds = Rect.zero;
            if (poses.width > 0f && poses.height > 0f)
            {
                _bounds = poses;
                return;
            }
            // 取樣沒有範圍時退回目前姿勢整個骨架的 AABB.
            var skeleton = _spine.Skeleton;
            if (skeleton == null)
            {
                return;
            }
            // Only reached when sampling found no vertex, for example when every slot is hidden or
            // uses other attachment kinds. This measures only the current pose.
            skeleton.GetBounds(out float x, out float y, out float width, out float height, ref _boundsBuffer);
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            _bounds = ToPixels(Rect.MinMaxRect(x, y, x + width, y + height));
        }

        /// <summary>
        /// 主動計算待機動畫逐框的世界座標包圍範圍.
        /// </summary>
        private void MeasureIdleBounds(Spine.Animation idle)
        {
            // All three rectangles are zeroed first, so a missing skeleton or animation leaves Fit
            // with zero size and the graphic unplaced.
            _bounds = Rect.zero;
            _fullBounds = Rect.zero;
            _reachBounds = Rect.zero;
            var skeleton = _spine.Skeleton;
            if (skeleton == null || idle == null)
            {
                return;
            }
            MinMax body = new MinMax();
            MinMax full = new MinMax();
            MinMax reach = new MinMax();
            for (int i = 0; i <= BoundsSamples; i++)
            {
                // Example: a 2 s idle with 16 intervals is sampled at 0, 0.125, …, 2 s, and the
                // last sample equals the duration.
                float time = idle.Duration * i / BoundsSamples;
                // Each sample starts from the setup pose and is applied with MixBlend.Setup, so
                // properties without keys fall back to setup values rather than to the previous
                // sample.
                skeleton.SetToSetupPose();
                idle.Apply(skeleton, time, time, false, null, 1f, MixBlend.Setup, MixDirection.In);
                skeleton.UpdateWorldTransform();
                AccumulateBounds(skeleton, ref body, ref full, ref reach);
            }
            // 量測會改動骨架姿勢, 立即歸位.
            skeleton.SetToSetupPose();
            // Restores the pose from the live animation state after sampling overwrote it.
            _spine.Update(0f);
            if (body.Valid)
            {
                _bounds = ToPixels(body.ToRect());
            }
            if (full.Valid)
            {
                _fullBounds = ToPixels(full.ToRect());
            }
            if (reach.Valid)
            {
                _reachBounds = ToPixels(reach.ToRect());
            }
        }

        // 骨架單位依 canvas 的 referencePixelsPerUnit 換算為像素, 無 canvas 時以 100 計.
        private Rect ToPixels(Rect units)
        {
            var canvas = _spine.canvas;
            // Example: a 1.5-unit width becomes 150 pixels at 100 pixels per unit.
            float pixels = canvas != null ? canvas.referencePixelsPerUnit : 100f;
            return new Rect(units.x * pixels, units.y * pixels, units.width * pixels, units.height * pixels);
        }

        // 依圖層分類累計: reach 收全部, full 略去觸手/背部延伸, body 再略去陰影.
        private void AccumulateBounds(Skeleton skeleton, ref MinMax body, ref MinMax full, ref MinMax reach)
        {
            // Walks the draw order. A slot whose bone is inactive or whose alpha is zero adds
            // nothing.
            var slots = skeleton.DrawOrder;
            for (int i = 0; i < slots.Count; i++)
            {
                var slot = slots.Items[i];
                if (!slot.Bone.Active || slot.A <= 0f)
                {
                    continue;
                }
                string name = slot.Data.Name;
                // The shadow test runs first, so a slot ending in the shadow suffix counts as
                // shadow even if it matches a reach keyword. Both tests are case-sensitive.
                bool isShadow = name.EndsWith(ShadowSlotSuffix, StringComparison.Ordinal);
                bool isReach = !isShadow && IsReachSlot(name);
                int length;
                // Region attachments yield 4 corners (8 floats), and meshes yield their world
                // vertex length. Any other attachment kind is skipped.
                if (slot.Attachment is RegionAttachment region)
                {
                    length = 8;
                    if (_boundsBuffer.Length < length)
                    {
                        _boundsBuffer = new float[length];
                    }
                    region.ComputeWorldVertices(slot.Bone, _boundsBuffer, 0, 2);
                }
                else if (slot.Attachment is MeshAttachment mesh)
                {
                    length = mesh.WorldVerticesLength;
                    if (_boundsBuffer.Length < length)
                    {
                        _boundsBuffer = new float[length];
                    }
                    mesh.ComputeWorldVertices(slot, 0, length, _boundsBuffer, 0, 2);
                }
                else
                {
                    continue;
                }
                // Vertices are interleaved x,y pairs. Every pair goes to reach; pairs from
                // non-reach slots also go to full; pairs from slots that are neither reach nor
                // shadow also go to body.
                for (int v = 0; v < length; v += 2)
                {
                    reach.Add(_boundsBuffer[v], _boundsBuffer[v + 1]);
                    if (isReach)
                    {
                        continue;
                    }
                    full.Add(_boundsBuffer[v], _boundsBuffer[v + 1]);
                    if (!isShadow)
                    {
                        body.Add(_boundsBuffer[v], _boundsBuffer[v + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Ordinal substring match against each keyword; any hit marks the slot as reach.
        /// </summary>
        private static bool IsReachSlot(string slotName)
        {
            for (int i = 0; i < ReachSlotKeywords.Length; i++)
            {
                if (slotName.IndexOf(ReachSlotKeywords[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Needs a frame and positive bounds, otherwise the graphic is left where it was. Portrait
        /// and fill-width modes hand off to their own methods; the default path anchors the bounds'
        /// bottom in the frame.
        /// </summary>
        private void Fit()
        {
            if (_frame == null)
            {
                return;
            }
            float width = _bounds.width;
            float height = _bounds.height;
            if (width <= 0f || height <= 0f)
            {
                return;
            }
            if (_fitPortrait)
            {
                FitSmallBoss();
                return;
            }
            if (_fillWidth)
            {
                FitFillWidth();
                return;
            }
            var frame = _frame.rect;
            // Example: a 1000×800 frame with 500×400 bounds gives baseScale 2 and bottomY at
            // center − 400.
            float baseScale = Mathf.Min(frame.width / width, frame.height / height);
            // 角色本身與框底嵌合(絕對定位), 但仍受元件限制.
            float bottomY = frame.center.y - height * 0.5f * baseScale;
            // With the 1.35 ratio the example becomes 2.7, then the ceiling and screen-width
            // limits may lower it.
            float scale = baseScale * _enlargeRatio;
            float ceilingY;
            if (TryCeilingY(out ceilingY))
            {
                // Example: frame center y 0 and a ceiling bottom at 300 give (300 − 8 + 400) / 400
                // = 1.73.
                scale = Mathf.Min(scale, (ceilingY - EdgeMargin - bottomY) / height);
            }
            float halfWidth;
            if (TryScreenHalfWidth(frame.center.x, out halfWidth))
            {
                scale = Mathf.Min(scale, (halfWidth - EdgeMargin) * 2f / width);
            }
            // The unenlarged short-side fit is a minimum. In the example, 1.73 is raised back to 2
            // even though the figure then reaches past the ceiling limit.
            scale = Mathf.Max(scale, baseScale);
            PlaceSpine(scale, frame.center.x, bottomY);
        }

        /// <summary>
        /// Scales the bounds to span the available screen width minus margins, then places them
        /// vertically between ceiling and floor. CompactAmount then blends toward a size that fits
        /// between the ceiling and the compact floor.
        /// </summary>
        private void FitFillWidth()
        {
            var frame = _frame.rect;
            float width = _bounds.width;
            float height = _bounds.height;
            float shortSide = Mathf.Min(frame.width / width, frame.height / height);
            float widthScale = float.MaxValue;
            float halfWidth;
            if (TryFillHalfWidth(frame.center.x, out halfWidth))
            {
                // Example: halfWidth 500 and bounds width 400 give (500 − 8) × 2 / 400 = 2.46.
                widthScale = (halfWidth - EdgeMargin) * 2f / width;
            }

            float ceilingY;
            bool hasCeiling = TryCeilingY(out ceilingY);
            float floorY;
            bool hasFloor = TryFloorY(out floorY);
            float topLimit = ceilingY - EdgeMargin;
            float bottomLimit = floorY + EdgeMargin;
            // A channel exists only when both obstacles are present and a positive gap remains
            // after the margins.
            bool verticalChannel = hasCeiling && hasFloor && topLimit > bottomLimit;

            float scale = widthScale;
            // float.MaxValue means no screen width was available.
            if (scale <= 0f || scale == float.MaxValue)
            {
                // 取不到左右限制時退回既有短邊填滿並保留增大比例.
                scale = shortSide * _enlargeRatio;
            }
            float fittedHeight = height * scale;
            float bottomY;
            if (verticalChannel)
            {
                // The figure is centered in the channel when it fits; otherwise its top meets the
                // ceiling limit and it extends below the floor. Example: with a 600-high channel
                // and a fitted height of 400, bottomY is bottomLimit + 100.
                bottomY = fittedHeight <= topLimit - bottomLimit
                    ? bottomLimit + (topLimit - bottomLimit - fittedHeight) * 0.5f
                    : topLimit - fittedHeight;
            }
            else if (hasCeiling)
            {
                // Centered on the frame unless that would cross the ceiling limit; in that case it
                // is pushed down.
                bottomY = Mathf.Min(frame.center.y - fittedHeight * 0.5f, topLimit - fittedHeight);
            }
            else
            {
                bottomY = frame.center.y - fittedHeight * 0.5f;
            }

            // 依外層壓縮程度, 在天花板與壓縮地板之間內插大小與位置.
            // 未設定壓縮時不受影響.
            float compactAmount = CompactAmount != null ? Mathf.Clamp01(CompactAmount()) : 0f;
            // Compaction needs a ceiling. It uses the compact floors first and falls back to the
            // regular floors when none is active.
            if (compactAmount > 0f && hasCeiling)
            {
                float compactFloorY;
                if (TryFloorY(_compactFloors, out compactFloorY) || TryFloorY(out compactFloorY))
                {
                    float compactBottomLimit = compactFloorY + EdgeMargin;
                    float compactChannel = topLimit - compactBottomLimit;
                    if (compactChannel > 0f)
                    {
                        // The compact scale is never larger than the width-based scale.
                        float compactScale = Mathf.Min(scale, compactChannel / height);
                        float compactBottomY = compactBottomLimit + (compactChannel - height * compactScale) * 0.5f;
                        // Example: scale 2, compactScale 1 and CompactAmount 0.5 give 1.5. bottomY
                        // blends the same way.
                        scale = Mathf.Lerp(scale, compactScale, compactAmount);
                        bottomY = Mathf.Lerp(bottomY, compactBottomY, compactAmount);
                    }
                }
            }
            PlaceSpine(scale, frame.center.x, bottomY);
        }

        /// <summary>
        /// Scales uniformly and offsets so the bounds' horizontal center lands on centerX and the
        /// bounds' bottom on bottomY. The position is expressed relative to the frame rect's
        /// center.
        /// </summary>
        private void PlaceSpine(float scale, float centerX, float bottomY)
        {
            var pivot = _frame.rect.center;
            var rect = _spine.rectTransform;
            rect.localScale = new Vector3(scale, scale, 1f);
            // Example: bounds x −100 and width 200 center the bounds on the skeleton origin, so
            // the origin lands exactly on centerX at any scale.
            rect.anchoredPosition = new Vector2(centerX - pivot.x - (_bounds.x + _bounds.width * 0.5f) * scale,
                bottomY - pivot.y - _bounds.y * scale);
        }

        // 以身體範圍置中於立繪框, 大小受畫面寬度與上下元件限制,
        // 觸手/背部延伸超出畫面左右時再推回畫面內.
        private void FitSmallBoss()
        {
            var body = PortraitBodyRect();
            // Full falls back to body, and reach falls back to full. As accumulated, reach
            // contains full, which contains body.
            var fit = _fullBounds.width > 0f && _fullBounds.height > 0f ? _fullBounds : _bounds;
            var reach = _reachBounds.width > 0f && _reachBounds.height > 0f ? _reachBounds : fit;
            float scale = SmallBossMaxScale;
            float left, right;
            bool hasScreen = TryScreenEdges(out left, out right);
            if (hasScreen)
            {
                left += EdgeMargin;
                right -= EdgeMargin;
                // Body width is limited to SmallBossWidthRatio of the screen span multiplied by
                // the frame's absolute x scale (1 if that is zero). The reach width must fit the
                // plain span.
                float frameScale = Mathf.Abs(_frame.localScale.x) > 0f ? Mathf.Abs(_frame.localScale.x) : 1f;
                // Example: span 1000, frame scale 1 and body width 500 give 1000 × 0.8 / 500 =
                // 1.6.
                scale = Mathf.Min(scale, (right - left) * frameScale * SmallBossWidthRatio / _bounds.width);
                scale = Mathf.Min(scale, (right - left) / reach.width);
            }
            // Missing obstacles leave these at ±float.MaxValue, and the checks below then skip
            // them.
            float upper = TryCeilingY(out float ceilingY) ? ceilingY - EdgeMargin : float.MaxValue;
            float reachUpper = TryCeilingTopY(out float ceilingTop) ? ceilingTop - EdgeMargin : float.MaxValue;
            float lower = TryFloorY(out float floorY) ? floorY + EdgeMargin : float.MinValue;
            if (upper < float.MaxValue && lower > float.MinValue && upper > lower)
            {
                // The body-plus-shadow height must fit between the ceiling bottom and the floor.
                scale = Mathf.Min(scale, (upper - lower) / fit.height);
            }
            if (reachUpper < float.MaxValue && lower > float.MinValue && reachUpper > lower && reach.yMax > fit.yMin)
            {
                // The reach may rise into the ceiling up to the ceiling's top edge, measured from
                // the bottom of the full rectangle.
                scale = Mathf.Min(scale, (reachUpper - lower) / (reach.yMax - fit.yMin));
            }
            // A non-positive limit leaves the graphic at its previous placement.
            if (scale <= 0f)
            {
                return;
            }
            // Puts the body's horizontal center at the portrait rect's center and the body's
            // bottom on the rect's bottom edge.
            float x = body.center.x - _bounds.center.x * scale;
            float y = body.yMin - _bounds.yMin * scale;
            float bottom = y + fit.yMin * scale;
            float overlap = Mathf.Max(y + fit.yMax * scale - upper, y + reach.yMax * scale - reachUpper);
            // The floor takes priority. When the full rectangle sinks below the floor it is
            // raised, and ceiling overlap is not checked afterwards.
            if (bottom < lower)
            {
                y += lower - bottom;
            }
            else if (overlap > 0f)
            {
                y -= overlap;
            }
            if (hasScreen)
            {
                // Only the reach extents are clamped to the screen. The left edge is checked
                // first, so a shape wider than the span ends up aligned to the left edge.
                float shapeLeft = x + reach.xMin * scale;
                float shapeRight = x + reach.xMax * scale;
                if (shapeLeft < left)
                {
                    x += left - shapeLeft;
                }
                else if (shapeRight > right)
                {
                    x -= shapeRight - right;
                }
            }
            var rect = _spine.rectTransform;
            rect.localScale = new Vector3(scale, scale, 1f);
            var pivot = _frame.rect.center;
            rect.anchoredPosition = new Vector2(x - pivot.x, y - pivot.y);
        }

        private bool TryFloorY(out float y)
        {
            return TryFloorY(_floors, out y);
        }

        /// <summary>
        /// Returns the highest top edge among active floors, in frame-local y, or false when none
        /// is active. Example: floor tops at −300 and −250 give −250.
        /// </summary>
        private bool TryFloorY(List<RectTransform> floors, out float y)
        {
            y = float.MinValue;
            foreach (var floor in floors)
            {
                if (floor == null || !floor.gameObject.activeInHierarchy)
                {
                    continue;
                }
                floor.GetWorldCorners(_corners);
                y = Mathf.Max(y, _frame.InverseTransformPoint(_corners[1]).y);
            }
            return y > float.MinValue;
        }

        /// <summary>
        /// Returns the root canvas's left and right edges in frame-local x. On a root wider than
        /// WideCanvasWidth, the span shrinks around its center to ScreenMetrics.Design.x scaled by
        /// the ratio of frame-local span to root width.
        /// </summary>
        private bool TryScreenEdges(out float left, out float right)
        {
            left = right = 0f;
            var canvas = _spine.canvas;
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null)
            {
                return false;
            }
            root.GetWorldCorners(_corners);
            left = _frame.InverseTransformPoint(_corners[0]).x;
            right = _frame.InverseTransformPoint(_corners[2]).x;
            float worldWidth = root.rect.width;
            if (right > left && worldWidth > WideCanvasWidth)
            {
                float center = (left + right) * 0.5f;
                float bUnits = ScreenMetrics.Design.x * 0.5f * (right - left) / worldWidth;
                left = center - bUnits;
                right = center + bUnits;
            }
            return right > left;
        }

        // 小頭目立繪置中的矩形(框內 width*SideInset..1-SideInset, height*BottomInset..1-TopInset), 以像素.
        private Rect PortraitBodyRect()
        {
            var frame = _frame.rect;
            // Example: a frame half the design size gives uniform 0.5 and a 684×574.5 area, inset
            // by 34.2 at each side, 28.725 at the bottom and 40.215 at the top.
            float uniform = Mathf.Min(frame.width / PortraitSize.x, frame.height / PortraitSize.y);
            var fit = PortraitSize * uniform;
            var origin = frame.center - fit * 0.5f;
            return Rect.MinMaxRect(
                origin.x + fit.x * PortraitInsetSide,
                origin.y + fit.y * PortraitInsetBottom,
                origin.x + fit.x * (1f - PortraitInsetSide),
                origin.y + fit.y * (1f - PortraitInsetTop));
        }

        /// <summary>
        /// Returns the lowest top edge among active ceilings. FitSmallBoss uses it as the limit for
        /// the top of the reach.
        /// </summary>
        private bool TryCeilingTopY(out float y)
        {
            y = float.MaxValue;
            foreach (var ceiling in _ceilings)
            {
                if (ceiling == null || !ceiling.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ceiling.GetWorldCorners(_corners);
                y = Mathf.Min(y, _frame.InverseTransformPoint(_corners[1]).y);
            }
            return y < float.MaxValue;
        }

        /// <summary>
        /// Returns the lowest bottom edge among active ceilings, in frame-local y, or false when
        /// none is active.
        /// </summary>
        private bool TryCeilingY(out float y)
        {
            y = float.MaxValue;
            foreach (var ceiling in _ceilings)
            {
                if (ceiling == null || !ceiling.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ceiling.GetWorldCorners(_corners);
                y = Mathf.Min(y, _frame.InverseTransformPoint(_corners[0]).y);
            }
            return y < float.MaxValue;
        }
        /// <summary>
        /// Returns the distance from centerX to the nearer root edge, so the width is symmetric. It
        /// returns false when centerX is at or beyond an edge.
        /// </summary>
        private bool TryScreenHalfWidth(float centerX, out float halfWidth)
        {
            halfWidth = 0f;
            var canvas = _spine.canvas;
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null)
            {
                return false;
            }
            root.GetWorldCorners(_corners);
            float left = _frame.InverseTransformPoint(_corners[0]).x;
            float right = _frame.InverseTransformPoint(_corners[2]).x;
            halfWidth = Mathf.Min(centerX - left, right - centerX);
            return halfWidth > 0f;
        }
        /// <summary>
        /// Adds the wide-canvas cap to the symmetric half width. Example: when the frame-local span
        /// equals a root width above WideCanvasWidth, the cap is half of ScreenMetrics.Design.x.
        /// </summary>
        private bool TryFillHalfWidth(float centerX, out float halfWidth)
        {
            if (!TryScreenHalfWidth(centerX, out halfWidth))
            {
                return false;
            }
            var canvas = _spine.canvas;
            var root = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
            if (root == null)
            {
                return true;
            }
            float   worldWidth = root.rect.width;
            if (worldWidth <= WideCanvasWidth)
            {
                return true;
            }
            // Reads the root corners that TryScreenHalfWidth left in _corners.
            float  frameWidth = _frame.InverseTransformPoint(_corners[2]).x - _frame.InverseTransformPoint(_corners[0]).x;
            halfWidth = Mathf.Min(halfWidth, ScreenMetrics.Design.x * 0.5f * frameWidth / worldWidth);
            return halfWidth > 0f;
        }
        /// <summary>
        /// Only deactivates the graphic. Token and bounds stay as they are, and Refit does nothing
        /// until the next Play shows it.
        /// </summary>
        private void Hide()
        {
            if (_spine != null && _spine.gameObject.activeSelf)
            {
                _spine.gameObject.SetActive(false);
            }
        }

        // 小頭目立繪框的設計尺寸.
        private static readonly Vector2 PortraitSize = new Vector2(1368f, 1149f);

        /// <summary>
        /// Running axis-aligned box that starts invalid. ToRect on an invalid box gives a zero
        /// rectangle, so callers check Valid first.
        /// </summary>
        private struct MinMax
        {
            public bool Valid;
            private float _minX, _minY, _maxX, _maxY;

            public void Add(float x, float y)
            {
                if (!Valid)
                {
                    _minX = _maxX = x;
                    _minY = _maxY = y;
                    Valid = true;
                    return;
                }
                if (x < _minX) _minX = x;
                if (x > _maxX) _maxX = x;
                if (y < _minY) _minY = y;
                if (y > _maxY) _maxY = y;
            }

            public Rect ToRect()
            {
                return Rect.MinMaxRect(_minX, _minY, _maxX, _maxY);
            }
        }

    }
}
