/*
 * Shows a full-screen overlay for one character and skin: two Spine graphics, the character's
 * name, a skin name and an owned or locked state. ShowWithData sets the labels, hides both Spine
 * nodes and starts two asynchronous loads from SpineCacheData. Each load callback shows its node
 * only if its request id still matches the latest call, so reopening the view discards older
 * results. The full-body figure is scaled and placed from bounds sampled across its starting
 * animation, and those bounds are cached in a static dictionary shared by all instances. A lobby
 * panel switch, a logout event or the close button hides the canvas.
 */
using DG.Tweening;
using Spine;
using Spine.Unity;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.Event;
using Utility.Extensions;
using Utility.Localization;
using Utility.Other;
using Utility.Singleton;
using Utility.UI;

namespace Lobby
{
    /// <summary>
    /// Full-screen character display triggered from the achievement list.
    /// - EasySpine_Character shows the character's default skin easy spine.
    /// - FullBodySpine_Character swaps to the target skin's full body spine.
    /// </summary>
    public class CanvasCharacterFullImage : BaseUIController, IEventListener<LobbyEvent>, IEventListener<BaseService.BaseServiceEvent>
    {
        /// <summary>
        /// Idle Spine graphic driven by the character's first listed skin; it stays null if the
        /// node or component is missing, and each use checks for that.
        /// </summary>
        private SkeletonGraphic _easySpineCharacter;
        private SkeletonGraphic _fullBodySpineCharacter;
        /// <summary>
        /// Incremented by each ShowWithData; async callbacks capture the value at call time and
        /// drop their result once it no longer matches.
        /// </summary>
        private int _currentRequestId;

        // 顯示資訊
        private Text _txtCharacterName;
        private Text _txtSkinName;
        private GameObject _objOwned;
        private GameObject _objLocked;
        /// <summary>
        /// Static, so bounds measured once per asset name and starting animation are reused across
        /// instances and reopenings; entries are never removed here.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Rect> FigureBoundsCache = new System.Collections.Generic.Dictionary<string, Rect>();
        private const string EasySpineAnimName = "game_idle";
        private const string CardKeyTitle = "03_ui_home_txt_collection_dressing_title_outline_0084";
        /// <summary>
        /// Layout values in design pixels of a 1080 by 2400 canvas: the target visible height of
        /// the figure, a foot line that FitFullBodyFigure treats as measured down from the top
        /// edge, and a preferred center measured from the left edge.
        /// </summary>
        private const float FigureTargetHeight = 1595f;
        private const float FigureFootY = 1892f;
        private const float FigureCenterX = 445f;
        private const float DesignWidth = 1080f;
        private const float DesignHeight = 2400f;
        /// <summary>
        /// The starting animation is sampled at this many equal steps plus its start, giving 31
        /// poses.
        /// </summary>
        private const int FigureBoundsSamples = 30;
        /// <summary>
        /// Skeletons, slots or attachments at or below this alpha are left out of the measured
        /// bounds.
        /// </summary>
        private const float MinVisibleAlpha = 0.01f;
        /// <summary>
        /// Converts Spine units to UI pixels when the graphic has no canvas to supply
        /// referencePixelsPerUnit.
        /// </summary>
        private const float DefaultPixelsPerUnit = 100f;
        /// <summary>
        /// Captured in InitializeUI and restored whenever bounds cannot be measured, so a failed
        /// fit does not keep the previous skin's transform.
        /// </summary>
        private Vector2 _fullBodyDefaultPosition;
        private Vector3 _fullBodyDefaultScale;

        public void OnEventTrigger(LobbyEvent events)
        {
            if (events.Type == LobbyEventType.SwitchLobbyPanel)
            {
                HideCanvas();
            }
        }

        public void OnEventTrigger(BaseService.BaseServiceEvent events)
        {
            if (events.Type == BaseService.BaseServiceEventType.TriggerLogOut)
            {
                HideCanvas();
            }
        }

        /// <summary>
        /// Subscribes to the two event types handled above; UnregisterEvent removes the same two.
        /// </summary>
        protected override void RegisterEvent()
        {
            base.RegisterEvent();
            EventMGR.Subscribe<LobbyEvent>(this);
            EventMGR.Subscribe<BaseService.BaseServiceEvent>(this);
        }

        protected override void UnregisterEvent()
        {
            base.UnregisterEvent();
            EventMGR.UnSubscribe<LobbyEvent>(this);
            EventMGR.UnSubscribe<BaseService.BaseServiceEvent>(this);
        }

        /// <summary>
        /// Resolves child nodes by name through Utilities.Select and caches their components;
        /// missing spine or label nodes leave their fields null.
        /// </summary>
        protected override void InitializeUI()
        {
            base.InitializeUI();

            // Cache the two spine graphics.
            GameObject easyNode = Utilities.Select(RootTransformCache, transform, "EasySpine_Character");
            if (easyNode != null)
            {
                _easySpineCharacter = easyNode.GetComponent<SkeletonGraphic>();
            }

            GameObject fullNode = Utilities.Select(RootTransformCache, transform, "FullBodySpine_Character");
            if (fullNode != null)
            {
                _fullBodySpineCharacter = fullNode.GetComponent<SkeletonGraphic>();
            }

            // Stored before any skin is loaded so FitFullBodyFigure can fall back to the transform
            // authored in the scene.
            if (_fullBodySpineCharacter != null)
            {
                _fullBodyDefaultPosition = _fullBodySpineCharacter.rectTransform.anchoredPosition;
                _fullBodyDefaultScale = _fullBodySpineCharacter.rectTransform.localScale;
            }

            // Cache info labels.
            GameObject nameNode = Utilities.Select(RootTransformCache, transform, "txt_CharacterName");
            if (nameNode != null)
            {
                _txtCharacterName = nameNode.GetComponent<Text>();
            }

            GameObject skinNode = Utilities.Select(RootTransformCache, transform, "txt_SkinName");
            if (skinNode != null)
            {
                _txtSkinName = skinNode.GetComponent<Text>();
            }

            _objOwned = Utilities.Select(RootTransformCache, transform, "obj_Owned");
            _objLocked = Utilities.Select(RootTransformCache, transform, "obj_Locked");

            // The close button hides the canvas and plays the cancel sound.
            Utilities.Select(RootTransformCache, transform, "btn_CloseView").GetOrAddComponent<ClickEventWithSound>().OnClickCall = OnCloseClicked;
            Utilities.Select(RootTransformCache, transform, "btn_CloseView").GetOrAddComponent<ClickEventWithSound>().SoundType = SoundType.Cancel;
        }

        protected override void InitializeData()
        {
            base.InitializeData();
            // The overlay starts hidden until ShowWithData is called.
            HideCanvas();
        }

        /// <summary>
        /// Entry point used by the achievement item to open this view.
        /// characterId  -> character to display (easy spine uses its default skin),
        /// skinId       -> target skin (for full body spine),
        /// skinName     -> localized skin name,
        /// owned        -> whether the player owns the target character/skin.
        /// </summary>
        public void ShowWithData(int characterId, int skinId, string skinName, bool owned)
        {
            // Bump the request id so any pending async callback from previous
            // overlay invocations no longer applies.
            int requestId = ++_currentRequestId;

            // Text and owned state come straight from table data and the arguments; only the Spine
            // assets below arrive later.
            ApplyInfo(characterId, skinName, owned);
            ApplyLocalizedSpriteNativeSize("img_PreviewTitle", CardKeyTitle);
            ApplyLocalizedSpriteNativeSize("img_OwnedLabel", SkinAchieveItemActor.CardKeyOwned);

            // Hide both spine nodes first so the user doesn't see stale art while
            // waiting for the async cache to resolve.
            HideSpineNodes();

            // Both loads share one request id, so a reopen invalidates the pending easy and
            // full-body callbacks together.
            LoadEasySpine(characterId, requestId);
            LoadFullBodySpine(skinId, requestId);

            // The canvas is shown at once with both Spine nodes hidden; each node appears only
            // when its own asset has been applied.
            ShowCanvas();
        }

        /// <summary>
        /// The character name is looked up by using the table's name id as a localization key; an
        /// unknown character or a missing translation gives an empty string.
        /// </summary>
        private void ApplyInfo(int characterId, string skinName, bool owned)
        {
            if (_txtCharacterName != null)
            {
                CharacterClass data = CharacterTable.Inst.FindDataByID(characterId);
                _txtCharacterName.text = data == null
                    ? string.Empty
                    : MonoSingleton<LocalizationMGR>.Inst.GetLocalizedString(
                        string.Format("{0}", data.CHARACTERS_NAME_ID)) ?? string.Empty;
            }

            if (_txtSkinName != null)
            {
                _txtSkinName.text = skinName ?? string.Empty;
            }

            // Owned and locked nodes are kept opposite to each other, and SetActive is called only
            // when a node's state actually differs.
            if (_objOwned != null && _objOwned.activeSelf != owned)
            {
                _objOwned.SetActive(owned);
            }

            if (_objLocked != null && _objLocked.activeSelf == owned)
            {
                _objLocked.SetActive(!owned);
            }
        }

        private void HideSpineNodes()
        {
            if (_easySpineCharacter != null && _easySpineCharacter.gameObject.activeSelf)
            {
                _easySpineCharacter.gameObject.SetActive(false);
            }

            if (_fullBodySpineCharacter != null && _fullBodySpineCharacter.gameObject.activeSelf)
            {
                _fullBodySpineCharacter.gameObject.SetActive(false);
            }
        }

        // Easy spine always uses the character's default (first) skin.
        private void LoadEasySpine(int characterId, int requestId)
        {
            // A missing graphic, a non-positive character id or a character without skins leaves
            // the easy node hidden.
            if (_easySpineCharacter == null || characterId <= 0)
            {
                return;
            }

            int skinId = ResolveDefaultSkinId(characterId);
            if (skinId <= 0) return;

            // Easy spine assets are cached under the skin id followed by "_character", for example
            // "100101_character".
            string key = string.Format("{0}_character", skinId);
            SpineCacheData.Inst.LoadData(key, (asset) =>
            {
                // View may have been destroyed by then.
                if (this == null) return;

                // Drop stale results when the caller reopened the view with another
                // character/skin in between async invocations.
                if (requestId != _currentRequestId) return;

                if (asset == null || _easySpineCharacter == null) return;

                // Initialize(true) rebuilds the skeleton from the new data asset before the idle
                // animation is set looping on track 0.
                _easySpineCharacter.skeletonDataAsset = asset;
                _easySpineCharacter.Initialize(true);
                _easySpineCharacter.AnimationState.SetAnimation(0, EasySpineAnimName, true);

                if (!_easySpineCharacter.gameObject.activeSelf)
                {
                    _easySpineCharacter.gameObject.SetActive(true);
                }
            }, true);
        }

        /// <summary>
        /// Returns the first id in the character's skin list, or 0 when the character or its list
        /// is missing or empty; callers treat 0 as nothing to load.
        /// </summary>
        private static int ResolveDefaultSkinId(int characterId)
        {
            CharacterClass data = CharacterTable.Inst.FindDataByID(characterId);
            if (data == null || data.CHARACTERS_SKINS == null || data.CHARACTERS_SKINS.Count == 0) return 0;

            return data.CHARACTERS_SKINS[0];
        }

        // Full body spine: swap to the target skin's full body archive and scale to the
        // reference visual height, with the feet aligned to the reference foot line.
        private void LoadFullBodySpine(int skinId, int requestId)
        {
            if (_fullBodySpineCharacter == null || skinId <= 0) return;

            // Full-body assets use the skin id followed by "_FullBody", unlike the "_character"
            // key of the easy spine.
            string key = string.Format("{0}_FullBody", skinId);
            SpineCacheData.Inst.LoadData(key, (asset) =>
            {
                if (this == null) return;
                if (requestId != _currentRequestId) return;
                if (asset == null || _fullBodySpineCharacter == null) return;

                _fullBodySpineCharacter.skeletonDataAsset = asset;
                _fullBodySpineCharacter.Initialize(true);

                // Fitting runs after Initialize so the bounds read the new asset and skin, and
                // before the node is shown so it never appears at the old size.
                FitFullBodyFigure();

                if (!_fullBodySpineCharacter.gameObject.activeSelf)
                {
                    _fullBodySpineCharacter.gameObject.SetActive(true);
                }
            }, true);
        }

        /// <summary>
        /// Scales the figure so its visible height is 1595 design pixels and moves it so the bottom
        /// of its bounds sits on the foot line. Example at 100 pixels per unit with bounds 5.5
        /// units tall and 2 wide: scale is 1595 / 550 = 2.9, half the visual width is 290, so the
        /// center stays at 445, i.e. 445 - 540 = -95 from the canvas center on x and 1200 - 1892 =
        /// -692 on y, before the slot offset is subtracted.
        /// </summary>
        private void FitFullBodyFigure()
        {
            RectTransform figureRect = _fullBodySpineCharacter.rectTransform;
            RectTransform slot = figureRect.parent as RectTransform;
            // Without a RectTransform parent or measurable bounds, the figure goes back to its
            // scene-authored position and scale.
            if (slot == null || !TryGetFigureBounds(_fullBodySpineCharacter, out Rect bounds))
            {
                figureRect.anchoredPosition = _fullBodyDefaultPosition;
                figureRect.localScale = _fullBodyDefaultScale;
                return;
            }

            float pixelsPerUnit = _fullBodySpineCharacter.canvas != null
                ? _fullBodySpineCharacter.canvas.referencePixelsPerUnit
                : DefaultPixelsPerUnit;
            float scale = FigureTargetHeight / (bounds.height * pixelsPerUnit);

            // Keep the figure center at the reference position, but push it right so the
            // left edge stays on screen, never past the screen center.
            float visualHalfWidth = bounds.width * pixelsPerUnit * scale * 0.5f;
            // Example: a visual half width of 580 exceeds 445 and is then clamped to 540, which
            // centers the figure on the screen.
            float desiredCenterX = Mathf.Min(
                DesignWidth * 0.5f,
                Mathf.Max(FigureCenterX, visualHalfWidth));
            // Both targets turn design coordinates into offsets from the canvas center, then
            // subtract the slot's anchored position because the figure is placed inside that slot.
            float targetCenterX = desiredCenterX - (DesignWidth * 0.5f) - slot.anchoredPosition.x;
            float targetFootY = ((DesignHeight * 0.5f) - FigureFootY) - slot.anchoredPosition.y;

            figureRect.localScale = new Vector3(scale, scale, scale);
            // Bounds are in skeleton units around the skeleton origin, so their center x and
            // bottom y, in scaled pixels, are subtracted to put those points, not the origin, on
            // the targets.
            figureRect.anchoredPosition = new Vector2(
                targetCenterX - (bounds.center.x * pixelsPerUnit * scale),
                targetFootY - (bounds.yMin * pixelsPerUnit * scale));
        }

        /// <summary>
        /// Measures the union of visible attachment bounds over the starting animation on a fresh
        /// Skeleton, leaving the displayed skeleton's pose untouched; false means no asset, no
        /// skeleton data, or nothing visible.
        /// </summary>
        private static bool TryGetFigureBounds(SkeletonGraphic graphic, out Rect bounds)
        {
            bounds = default;
            SkeletonDataAsset asset = graphic.skeletonDataAsset;
            if (asset == null) return false;

            string startingAnimation = graphic.startingAnimation;
            // For example, an asset named "hero" with starting animation "idle" is cached under
            // "hero|idle".
            string cacheKey = asset.name + "|" + startingAnimation;
            if (FigureBoundsCache.TryGetValue(cacheKey, out bounds)) return true;

            SkeletonData data = asset.GetSkeletonData(true);
            if (data == null) return false;

            Skeleton skeleton = new Skeleton(data);
            // The displayed skin is copied so attachments belonging to that skin are measured.
            if (graphic.Skeleton != null && graphic.Skeleton.Skin != null)
            {
                skeleton.SetSkin(graphic.Skeleton.Skin);
            }

            Spine.Animation animation = string.IsNullOrEmpty(startingAnimation)
                ? null
                : data.FindAnimation(startingAnimation);
            // Without a starting animation, samples is 0 and the loop runs once on the setup pose;
            // with a 1.5 second animation the step is 0.05 seconds and poses are taken at 0, 0.05,
            // up to 1.5.
            int samples = animation != null ? FigureBoundsSamples : 0;
            float duration = animation != null ? animation.Duration / FigureBoundsSamples : 0f;
            float[] vertexBuffer = null;
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            for (int frame = 0; frame <= samples; frame++)
            {
                // Resetting to the setup pose each sample makes every pose start from the same
                // state rather than from the previous sample.
                skeleton.SetToSetupPose();
                if (animation != null)
                {
                    animation.Apply(skeleton, 0f, frame * duration, true, null, 1f, Spine.MixBlend.Setup, Spine.MixDirection.In);
                }
                // World transforms must be current before attachment vertices are computed from
                // the bones.
                skeleton.UpdateWorldTransform();
                AccumulateVisibleBounds(skeleton, ref vertexBuffer, ref minX, ref minY, ref maxX, ref maxY);
            }

            // If nothing visible was found, min and max keep their initial extremes, so this
            // rejects the result and nothing is cached.
            if (maxX <= minX || maxY <= minY) return false;
            bounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
            FigureBoundsCache[cacheKey] = bounds;
            return true;
        }

        /// <summary>
        /// Extends the running min and max with the world vertices of each visible region or mesh
        /// attachment in draw order; the shared buffer grows only when an attachment needs more
        /// floats and is reused for later slots and samples.
        /// </summary>
        private static void AccumulateVisibleBounds(
            Skeleton skeleton,
            ref float[] vertexBuffer,
            ref float minX,
            ref float minY,
            ref float maxX,
            ref float maxY)
        {
            // A nearly transparent skeleton contributes nothing at all.
            if (skeleton.A <= MinVisibleAlpha) return;

            Slot[] slots = skeleton.DrawOrder.Items;
            for (int i = 0, count = skeleton.DrawOrder.Count; i < count; i++)
            {
                Slot slot = slots[i];
                // Slots on inactive bones or with near-zero alpha are skipped, as are attachments
                // of any type other than region or mesh.
                if (!slot.Bone.Active || slot.A <= MinVisibleAlpha) continue;

                int worldVertexLength;
                if (slot.Attachment is RegionAttachment region)
                {
                    if (region.A <= MinVisibleAlpha) continue;
                    // A region attachment yields its four corners as eight x,y floats.
                    worldVertexLength = 8;
                    if (vertexBuffer == null || vertexBuffer.Length < worldVertexLength)
                    {
                        vertexBuffer = new float[worldVertexLength];
                    }
                    region.ComputeWorldVertices(slot.Bone, vertexBuffer, 0, 2);
                }
                else if (slot.Attachment is MeshAttachment mesh)
                {
                    if (mesh.A <= MinVisibleAlpha) continue;
                    worldVertexLength = mesh.WorldVerticesLength;
                    if (vertexBuffer == null || vertexBuffer.Length < worldVertexLength)
                    {
                        vertexBuffer = new float[worldVertexLength];
                    }
                    // Mesh world vertices are written as interleaved x,y pairs with stride 2,
                    // matching the loop below.
                    mesh.ComputeWorldVertices(slot, 0, worldVertexLength, vertexBuffer, 0, 2);
                }
                else
                {
                    continue;
                }

                for (int j = 0; j < worldVertexLength; j += 2)
                {
                    minX = Mathf.Min(minX, vertexBuffer[j]);
                    minY = Mathf.Min(minY, vertexBuffer[j + 1]);
                    maxX = Mathf.Max(maxX, vertexBuffer[j]);
                    maxY = Mathf.Max(maxY, vertexBuffer[j + 1]);
                }
            }
        }

        private void OnCloseClicked()
        {
            HideCanvas();
        }
    }
}
