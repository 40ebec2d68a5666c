/*
 * Drives the pool background. Show requests a pool by suffix and loads one cached image per key
 * prefix for that suffix. Once every load has called back, ApplyPool swaps the images in,
 * refreshes the name, quote and promo texts, and runs PlayEntrance. PlayEntrance builds one
 * DOTween sequence that puts each layer in its start pose and inserts its tween at a fixed offset,
 * eased by the CubicBezier evaluator. Show, ApplyPool, Unload and OnDestroy share _shownSuffix,
 * _pendingSuffix and _loadToken to drop stale loads and keep the shown and any pending pool pinned
 * in the texture cache.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    // Sub-pool selection background. Each hand-off loads the pool's suffix
    // images, then plays the geometry, nameplate, character, labels and promo
    // entrance as one sequence.
    public class GachaPoolScene : MonoBehaviour
    {
        /// <summary>
        /// Piece i starts sliding at GeometryRanks[i] times this, so rank 6 starts at 0.675 s and,
        /// with GeometryDuration, lands at 1.0 s.
        /// </summary>
        private const float GeometryRankDelay = 0.1125f;            // 108f / 960f.
        private const float GeometryDuration = 0.325f;              // 312f / 960f.
        private const float HalftoneDelay = 0.116667f;
        private const float HalftoneDuration = 0.105f;
        /// <summary>
        /// The nameplate runs from 0.42 s to 0.536667 s, which is exactly LabelDelay, so the labels
        /// start fading in as the nameplate lands.
        /// </summary>
        private const float NameplateDelay = 0.42f;
        private const float NameplateDuration = 0.116667f;
        /// <summary>
        /// The nameplate starts 130 units left of its base position and slides right to it.
        /// </summary>
        private const float NameplateEntryX = -130f;
        private const float CharacterDelay = 0.21f;
        private const float CharacterDuration = 0.151667f;
        /// <summary>
        /// The portrait starts 1080 units right of its base position, so a base of (0, 0) begins at
        /// (1080, 0).
        /// </summary>
        private const float CharacterEntryX = 1080f;
        /// <summary>
        /// The labels end at 0.6125 s, which equals PromoDelay. The promo then ends at 1.6125 s,
        /// the latest end of any tween in the sequence.
        /// </summary>
        private const float LabelDelay = 0.536667f;
        private const float LabelDuration = 0.075833f;
        private const float PromoDelay = 0.6125f;
        private const float PromoDuration = 1f;
        /// <summary>
        /// The promo scales up from 0.94 to 1 while it fades in.
        /// </summary>
        private const float PromoEntryScale = 0.94f;
        /// <summary>
        /// The general pool is the only one that shows the general character, and it hides the
        /// promo.
        /// </summary>
        private const string GeneralPoolSuffix = "all";
        /// <summary>
        /// EnsureInitialized looks this node up once, anywhere under this transform. If the node is
        /// absent, the watermark step is skipped.
        /// </summary>
        private const string ArchiveWatermarkNodeName = "img_ArchiveWatermark";

        private const string LocKeyPromoLine1 = "7164";
        private const string LocKeyPromoCharacterOnly = "7166";

        /// <summary>
        /// Index i of this array feeds _poolImages[i], and each load key is prefix plus suffix. Its
        /// length sets how many loads Show waits for.
        /// </summary>
        private static readonly string[] PoolKeyPrefixes =
        {
            "library_bg_geometry_main_field_",
            "library_bg_geometry_lower_wide_",
            "library_bg_geometry_lower_thin_",
            "library_bg_geometry_lower_wedge_",
            "library_bg_geometry_corner_piece_",
            "library_bg_halftone_lower_",
            "library_bg_nameplate_",
            "library_shape_name_slashes_",
        };

        // Entry offsets of each geometry piece relative to its base position.
        private static readonly Vector2[] GeometryEntryOffsets =
        {
            new Vector2(-761.765f, -1750f),
            new Vector2(1260f, 548.333f),
            new Vector2(1260f, 548.333f),
            new Vector2(-1260f, -268.333f),
            new Vector2(-1260f, -332.5f),
            new Vector2(-1080.739f, -469f),
            new Vector2(-550f, -185.059f),
        };

        /// <summary>
        /// Rank per geometry index, read by the same index as GeometryEntryOffsets. Both arrays
        /// hold seven entries, so _geometry must not be longer. For example, index 2 has rank 4 and
        /// starts at 0.45 s.
        /// </summary>
        private static readonly int[] GeometryRanks = { 0, 1, 4, 2, 5, 3, 6 };

        // Motion curves: geometry cubic-bezier(.12, .86, .22, 1); all other
        // layers cubic-bezier(.22, .7, .26, 1); labels cubic-bezier(0, 0, .58, 1).
        private static readonly EaseFunction GeometryEase = CubicBezier(0.12f, 0.86f, 0.22f, 1f);
        private static readonly EaseFunction LayerEase = CubicBezier(0.22f, 0.7f, 0.26f, 1f);
        private static readonly EaseFunction LabelEase = CubicBezier(0f, 0f, 0.58f, 1f);

        [SerializeField] private GameObject _back;
        [SerializeField] private GameObject _front;
        /// <summary>
        /// ApplyPool reads sprites[i] for each entry, so this array must not be longer than
        /// PoolKeyPrefixes.
        /// </summary>
        [SerializeField] private Image[] _poolImages; // Pool-prefix ordered.
        [SerializeField] private RectTransform[] _geometry;
        [SerializeField] private Image _halftoneLower;
        [SerializeField] private RectTransform _nameplateGroup;
        [SerializeField] private RectMask2D _nameplateMask; // Mask-wipe entry.
        [SerializeField] private CanvasGroup _nameplateCanvasGroup;
        [SerializeField] private Text _txtNumber;
        [SerializeField] private Text _txtName;
        [SerializeField] private Text _txtQuote;
        [SerializeField] private RectTransform _generalCharacter; // active only on the general pool
        [SerializeField] private RectTransform _promo;
        [SerializeField] private CanvasGroup _promoCanvasGroup;
        [SerializeField] private Text[] _promoLine1; // localized literal line 1
        [SerializeField] private Text[] _promoLine2;
        [SerializeField] private Text[] _promoLine3; // localized line formatted with the pool name
        /// <summary>
        /// EnsureInitialized captures these rest positions. A null array means initialization has
        /// not run yet.
        /// </summary>
        private Vector2[] _geometryBasePositions;
        private Vector2 _nameplateBasePosition;
        private Vector2 _generalCharacterBasePosition;
        /// <summary>
        /// Fetched in EnsureInitialized. HideGeneralCharacter treats null as not yet initialized.
        /// </summary>
        private Image _generalCharacterImage;
        private Image _archiveWatermark;

        /// <summary>
        /// Suffix whose images are currently applied. Empty means nothing is shown, which makes
        /// Replay a no-op and SetPoolPinned skip it.
        /// </summary>
        private string _shownSuffix = "";
        /// <summary>
        /// Most recently requested suffix. It equals _shownSuffix when no load is outstanding;
        /// otherwise it names a pool that is pinned but not yet applied.
        /// </summary>
        private string _pendingSuffix = "";
        private string _poolName = "";
        private string _quote = "";
        /// <summary>
        /// Current entrance sequence. It is killed before a new one is built and completed when the
        /// scene is hidden.
        /// </summary>
        private Sequence _entrance;
        /// <summary>
        /// Generation counter bumped by every Show and by Unload. A load callback whose captured
        /// token no longer matches drops its sprite.
        /// </summary>
        private int _loadToken;

        private void OnDestroy()
        {
            // The sequence is killed first, then both pins are released. The pending pin is
            // released only when it names a different pool, so the same pool is not unpinned
            // twice.
            _entrance?.Kill();
            SetPoolPinned(_shownSuffix, false);

            if (_pendingSuffix != _shownSuffix)
            {
                SetPoolPinned(_pendingSuffix, false);
            }
        }

        /// <summary>
        /// Visibility is read from _back alone; SetVisible keeps _back and _front in step.
        /// </summary>
        public bool IsVisible => _back.activeSelf;

        // A different suffix loads the new images first and applies them once
        // all have arrived. The shown suffix delivered again updates the texts
        // and replays its keyframes when replayIfSame.
        public void Show(string suffix, string poolName, string quote, bool replayIfSame = true)
        {
            // Must run before the portrait and entrance calls below, which rely on the captured
            // rest positions.
            EnsureInitialized();
            _poolName = poolName;
            _quote = quote;

            // Compared with the pending suffix rather than the shown one, so a repeated request
            // for a pool that is already loading does not restart the portrait. Switching away
            // from the general pool hides the portrait at once, before the new images load.
            if (suffix != _pendingSuffix)
            {
                // Reset the portrait before the new layer becomes current.
                SetGeneralCharacterActive(suffix == GeneralPoolSuffix);
            }

            if (suffix == _shownSuffix)
            {
                // Bumping the token drops any load still running for another pool, since that pool
                // is no longer wanted.
                _loadToken++;

                // That abandoned pool was pinned by its own Show call; release it unless it is the
                // shown pool.
                if (_pendingSuffix != _shownSuffix)
                {
                    SetPoolPinned(_pendingSuffix, false);
                }

                _pendingSuffix = suffix;
                ApplyTexts();

                if (replayIfSame)
                {
                    // Replays every layer, including the general character when it is active.
                    PlayEntrance(true);
                }

                return;
            }

            // An older pending pool is released, but the shown pool stays pinned until ApplyPool
            // replaces it. A repeat request for the suffix already loading keeps its pin, since it
            // is pinned again just below.
            if (_pendingSuffix != _shownSuffix && _pendingSuffix != suffix)
            {
                SetPoolPinned(_pendingSuffix, false);
            }

            _pendingSuffix = suffix;
            // Each request captures its own token; the callbacks below compare it with the current
            // _loadToken.
            var token = ++_loadToken;
            // Pinned before loading so the cache keeps these images for as long as they are shown.
            SetPoolPinned(suffix, true);

            // Slots fill by prefix index in whatever order the callbacks come. remaining counts
            // down from the prefix count, and only the last arrival applies the pool.
            var sprites = new Sprite[PoolKeyPrefixes.Length];
            var remaining = sprites.Length;

            for (var i = 0; i < PoolKeyPrefixes.Length; i++)
            {
                // The for-loop variable is shared across iterations, so this copy gives each
                // callback its own slot index instead of the loop's final value.
                var index = i;

                TextureCacheData.Inst.LoadData(PoolKeyPrefixes[i] + suffix, sprite =>
                {
                    // Owner destroyed or a newer request was made.
                    if (this == null || token != _loadToken)
                    {
                        return;
                    }

                    sprites[index] = sprite;

                    if (--remaining > 0)
                    {
                        return;
                    }

                    // A null sprite still counts as arrived; ApplyPool then disables that layer.
                    ApplyPool(suffix, sprites);
                }, true);
            }
        }

        // Replays the built-in keyframe streams from zero/base pose on demand.
        public void Replay()
        {
            // There is nothing to replay before a pool has been applied or after Unload.
            if (_shownSuffix == "")
            {
                return;
            }

            EnsureInitialized();
            // Passing true also restarts the portrait slide when the portrait is active.
            PlayEntrance(true);
        }

        // Fades the general character out over twice the given duration and
        // scales it down over four times the given duration.
        public void HideGeneralCharacter(float speed)
        {
            // Skipped before EnsureInitialized has run and whenever the portrait is inactive, as
            // on any non-general pool.
            if (_generalCharacterImage == null || !_generalCharacter.gameObject.activeSelf)
            {
                return;
            }

            // Completing the entrance and then the portrait's slide snaps both to their end pose,
            // so the shrink starts from the rest position. With speed 0.1, the fade takes 0.2 s
            // and the scale 0.4 s.
            _entrance?.Complete();
            _generalCharacter.DOComplete();
            // Both tweens are linked to the portrait object so they end with it.
            // PlayGeneralCharacterEntrance later restores alpha 1 and scale 1.
            _generalCharacterImage.DOFade(0f, speed * 2f).SetLink(_generalCharacter.gameObject);
            _generalCharacter.DOScale(0f, speed * 4f).SetLink(_generalCharacter.gameObject);
        }

        // Unpins the pool images and clears every pool layer.
        public void Unload()
        {
            // Bumping the token makes any load still in flight discard its result.
            _loadToken++;
            _entrance?.Kill();
            SetPoolPinned(_shownSuffix, false);

            if (_pendingSuffix != _shownSuffix)
            {
                SetPoolPinned(_pendingSuffix, false);
            }

            // Clearing both suffixes makes the next Show of any pool, including the previous one,
            // load from scratch, and makes Replay a no-op.
            _shownSuffix = "";
            _pendingSuffix = "";

            foreach (var image in _poolImages)
            {
                image.sprite = null;
                image.enabled = false;
            }
        }

        // Direct show/hide; hiding completes a running entrance first.
        public void SetVisible(bool visible)
        {
            if (!visible)
            {
                // Completing instead of killing leaves every layer at its final pose rather than
                // frozen mid-entrance when shown again.
                _entrance?.Complete();
            }

            _back.SetActive(visible);
            _front.SetActive(visible);
        }

        private void EnsureInitialized()
        {
            // Runs only once. The layers must be at rest on the first call, because PlayEntrance
            // offsets them and returns them to the positions captured here.
            if (_geometryBasePositions != null)
            {
                return;
            }

            _geometryBasePositions = new Vector2[_geometry.Length];

            for (var i = 0; i < _geometry.Length; i++)
            {
                _geometryBasePositions[i] = _geometry[i].anchoredPosition;
            }

            _nameplateBasePosition = _nameplateGroup.anchoredPosition;
            _generalCharacterBasePosition = _generalCharacter.anchoredPosition;
            _generalCharacterImage = _generalCharacter.GetComponent<Image>();

            // Null when no such node exists, which PlayEntrance checks before animating the
            // watermark.
            _archiveWatermark = FindChildByName(transform, ArchiveWatermarkNodeName)?.GetComponent<Image>();
        }

        private static Transform FindChildByName(Transform root, string nodeName)
        {
            // Depth-first search: each child is tested before its own subtree and before later
            // siblings, so the first match in that order wins. The root itself is never tested.
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);

                if (child.name == nodeName)
                {
                    return child;
                }

                var found = FindChildByName(child, nodeName);

                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        // Every pool layer receives its suffix image as-is; an empty sprite
        // hides that layer.
        private void ApplyPool(string suffix, Sprite[] sprites)
        {
            // Images and sprites are paired by the same index, so each image gets the sprite for
            // its matching prefix.
            for (var i = 0; i < _poolImages.Length; i++)
            {
                _poolImages[i].sprite = sprites[i];
                _poolImages[i].enabled = sprites[i] != null;
            }

            // The old pool is unpinned only once its images have been replaced; reapplying the
            // same suffix keeps its pin.
            if (_shownSuffix != suffix)
            {
                SetPoolPinned(_shownSuffix, false);
            }

            // Set before ApplyTexts, because ApplyPromo decides visibility from _shownSuffix.
            _shownSuffix = suffix;
            ApplyTexts();
            // Passes false because Show already started the portrait slide when the suffix
            // changed.
            PlayEntrance(false);
        }

        private void SetGeneralCharacterActive(bool active)
        {
            // Deactivating alone hides the portrait for other pools; only activating it restarts
            // the slide.
            _generalCharacter.gameObject.SetActive(active);

            if (active)
            {
                PlayGeneralCharacterEntrance();
            }
        }

        private void PlayGeneralCharacterEntrance()
        {
            // Killing without completing discards any running fade or shrink from
            // HideGeneralCharacter. Alpha, scale and position are then reset by hand.
            _generalCharacterImage.DOKill(false);
            _generalCharacter.DOKill(false);
            SetAlpha(_generalCharacterImage, 1f);
            _generalCharacter.localScale = Vector3.one;
            // This tween is separate from _entrance, so killing or completing the entrance does
            // not stop it.
            _generalCharacter.anchoredPosition = _generalCharacterBasePosition + new Vector2(CharacterEntryX, 0f);
            _generalCharacter.DOAnchorPos(_generalCharacterBasePosition, CharacterDuration)
                .SetEase(LayerEase)
                .SetDelay(CharacterDelay)
                .SetLink(_generalCharacter.gameObject);
        }

        private void ApplyTexts()
        {
            _txtName.text = _poolName;
            _txtQuote.text = _quote;
            // The promo depends on _poolName, so it is rebuilt whenever the texts are.
            ApplyPromo();
        }

        private void ApplyPromo()
        {
            // Hidden on the general pool and when the pool name is null or empty. This active
            // state also decides whether PlayEntrance animates the promo.
            var show = _shownSuffix != GeneralPoolSuffix && !string.IsNullOrEmpty(_poolName);
            _promo.gameObject.SetActive(show);

            if (!show)
            {
                return;
            }

            SetTexts(_promoLine1, LocalizationMGR.Inst.GetLocalizedString(LocKeyPromoLine1));

            SetTexts(_promoLine3, LocalizationMGR.Inst.GetLocalizedStringFormat(
                LocKeyPromoCharacterOnly,
                _poolName));
        }

        private static void SetTexts(Text[] texts, string value)
        {
            foreach (var text in texts)
            {
                text.text = value;
            }
        }

        /// <summary>
        /// Killing the previous sequence first ensures two sequences never drive the same layers.
        /// Linking to this object kills the sequence on destroy.
        /// </summary>
        private void PlayEntrance(bool withGeneralCharacter)
        {
            _entrance?.Kill();
            _entrance = DOTween.Sequence().SetLink(gameObject);

            // Geometry: each piece slides in from its entry offset, staggered by rank.
            for (var i = 0; i < _geometry.Length; i++)
            {
                // The start pose is set immediately, not inside the sequence, so each piece sits
                // off-screen even before its staggered tween begins.
                _geometry[i].anchoredPosition = _geometryBasePositions[i] + GeometryEntryOffsets[i];

                // Insert places each tween at an absolute time, so the pieces overlap instead of
                // running one after another.
                _entrance.Insert(GeometryRanks[i] * GeometryRankDelay,
                    _geometry[i].DOAnchorPos(_geometryBasePositions[i], GeometryDuration)
                        .SetEase(GeometryEase));
            }

            // Archive watermark: opacity only, no movement.
            if (_archiveWatermark != null)
            {
                SetAlpha(_archiveWatermark, 0f);
                _entrance.Insert(0f,
                    _archiveWatermark.DOFade(1f, GeometryDuration).SetEase(LayerEase));
            }

            // Halftone: opacity 0 → 1.
            SetAlpha(_halftoneLower, 0f);
            _entrance.Insert(HalftoneDelay, _halftoneLower.DOFade(1f, HalftoneDuration).SetEase(LayerEase));

            // Nameplate: parallel opacity + translate-x, and the width
            // retraction plays separately as a RectMask2D wipe.
            var nameplateWidth = _nameplateGroup.rect.width;
            _nameplateCanvasGroup.alpha = 0f;
            _nameplateGroup.anchoredPosition = _nameplateBasePosition + new Vector2(NameplateEntryX, 0f);
            // A reveal of 0 pads the right edge by the full width, hiding the nameplate until the
            // wipe begins.
            SetNameplateReveal(0f, nameplateWidth);
            _entrance.Insert(NameplateDelay,
                _nameplateCanvasGroup.DOFade(1f, NameplateDuration).SetEase(LayerEase));
            _entrance.Insert(NameplateDelay,
                _nameplateGroup.DOAnchorPos(_nameplateBasePosition, NameplateDuration).SetEase(LayerEase));
            // The getter always returns 0, so the wipe starts fully hidden on every replay.
            _entrance.Insert(NameplateDelay,
                DOTween.To(() => 0f, value => SetNameplateReveal(value, nameplateWidth), 1f, NameplateDuration)
                    .SetEase(LayerEase));

            // Character: slides in from the right.
            if (withGeneralCharacter && _generalCharacter.gameObject.activeSelf)
            {
                PlayGeneralCharacterEntrance();
            }

            // Title and quote fade in together.
            var labels = new[] { _txtName, _txtQuote };

            // Both labels are set transparent now and fade in together at LabelDelay.
            foreach (var label in labels)
            {
                SetAlpha(label, 0f);
                _entrance.Insert(LabelDelay, label.DOFade(1f, LabelDuration).SetEase(LabelEase));
            }

            // Promo: container opacity 0 → 1 and scale .94 → 1.
            if (_promo.gameObject.activeSelf)
            {
                // Only animated when ApplyPromo left the promo active, which ApplyTexts ensures
                // before every entrance.
                _promoCanvasGroup.alpha = 0f;
                _promo.localScale = Vector3.one * PromoEntryScale;
                _entrance.Insert(PromoDelay,
                    _promoCanvasGroup.DOFade(1f, PromoDuration).SetEase(LayerEase));
                _entrance.Insert(PromoDelay,
                    _promo.DOScale(1f, PromoDuration).SetEase(LayerEase));
            }
        }

        /// <summary>
        /// Right padding is width × (1 − reveal). With a width of 400, a reveal of 0.25 masks 300
        /// units and a reveal of 1 masks none.
        /// </summary>
        private void SetNameplateReveal(float reveal, float width)
        {
            // Padding from the right shrinks both edges inward, so the visible
            // asset only loses width from the original right side.
            _nameplateMask.padding = new Vector4(0f, 0f, width * (1f - reveal), 0f);
        }

        // Pins or unpins a pool's eight suffix images in the texture cache.
        private void SetPoolPinned(string suffix, bool pinned)
        {
            // An empty suffix means no pool, so OnDestroy and Unload can pass an unset suffix
            // safely.
            if (string.IsNullOrEmpty(suffix))
            {
                return;
            }

            foreach (var prefix in PoolKeyPrefixes)
            {
                // Uses the same prefix-plus-suffix key that Show loads.
                TextureCacheData.Inst.SetPinned(prefix + suffix, pinned);
            }
        }

        /// <summary>
        /// Color is a struct, so it is copied, changed and assigned back.
        /// </summary>
        private static void SetAlpha(Graphic graphic, float alpha)
        {
            var color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }

        // Evaluates a cubic-bezier curve, solving bezier-x == t by bisection.
        private static EaseFunction CubicBezier(float x1, float y1, float x2, float y2)
        {
            return (time, duration, overshootOrAmplitude, period) =>
            {
                // Normalizes time to 0..1. A zero or negative duration jumps straight to the end
                // of the curve.
                var t = duration > 0f ? Mathf.Clamp01(time / duration) : 1f;
                var lower = 0f;
                var upper = 1f;
                var solved = t;

                // Twenty halvings narrow the parameter to within 2^-20 of the one whose x equals
                // t. This relies on x rising with the parameter, which holds when x1 and x2 lie in
                // 0..1, as in every curve here.
                for (var i = 0; i < 20; i++)
                {
                    solved = (lower + upper) * 0.5f;

                    if (BezierAxis(solved, x1, x2) < t)
                    {
                        lower = solved;
                    }
                    else
                    {
                        upper = solved;
                    }
                }

                // The y value at that parameter is the eased progress returned to DOTween.
                return BezierAxis(solved, y1, y2);
            };
        }

        /// <summary>
        /// One axis of a cubic Bezier with its end points fixed at 0 and 1. For example, t 0.5 with
        /// p1 0.12 and p2 0.22 gives 0.045 + 0.0825 + 0.125 = 0.2525.
        /// </summary>
        private static float BezierAxis(float t, float p1, float p2)
        {
            var inverse = 1f - t;

            return 3f * inverse * inverse * t * p1
                + 3f * inverse * t * t * p2
                + t * t * t;
        }
    }
}
