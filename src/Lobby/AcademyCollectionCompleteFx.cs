/*
 * Drives a looping celebration effect on a UI element: six spark stars twinkle at fixed percentage
 * positions inside this RectTransform, and an optional diagonal shine band sweeps across a
 * separate root. Awake builds the child Images and caches the ancestor CanvasGroups. Tick then
 * recomputes every star and the shine from one clock based on unscaled time, so the effect keeps
 * running while timeScale is zero. Play sets a row index that shifts the clock by 0.37 s per row
 * and rotates the star sizes, so neighbouring rows do not flash in step. The shine root is
 * switched on and off together with this component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
	[RequireComponent(typeof(RectTransform))]
	public class AcademyCollectionCompleteFx : MonoBehaviour
	{
		/// <summary>
		/// Length in seconds of one full cycle; the stars and the shine both wrap their phase with
		/// it.
		/// </summary>
		private const float Period = 5f;
		private const float RowPhase = 0.37f;
		private const float StarDelay = 0.3f;
		/// <summary>
		/// Each star starts 0.15 s after the previous one, on top of the 0.3 s base delay; for
		/// example, star 2 is offset by 0.6 s.
		/// </summary>
		private const float StarStep = 0.15f;
		private const float ShineWidth = 0.18f;
		private const float ShineHeight = 2f;
		private const float ShineAngle = -20f;
		private const float ShineCoreAlpha = 0.53f;
		private const float ShineFromLeft = -0.45f;
		private const float ShineToLeft = 1.25f;
		/// <summary>
		/// Shine timings are fractions of Period. With 5 s, the shine appears at 0.09 s, is fully
		/// faded in at 0.27 s, stops moving at 1.215 s and is gone at 1.395 s.
		/// </summary>
		private const float ShineMoveStart = 0.018f;
		private const float ShineFadeInEnd = 0.054f;
		private const float ShineMoveEnd = 0.243f;
		private const float ShineFadeOutEnd = 0.279f;
		private const float ShinePeakAlpha = 0.85f;
		private const int ShineTextureWidth = 64;

		/// <summary>
		/// Star centres as percentages of the box, with x measured from the left edge and y
		/// measured down from the top; for a 200 x 100 box, star 1 sits at (47.2, -84).
		/// </summary>
		private static readonly Vector2[] StarPositions = new Vector2[6]
		{
			new Vector2(6f, 18f),
			new Vector2(23.6f, 84f),
			new Vector2(41.2f, 18f),
			new Vector2(58.8f, 84f),
			new Vector2(76.4f, 18f),
			new Vector2(94f, 84f)
		};
		private static readonly float[] StarSizes = new float[6] { 32f, 44f, 36f, 48f, 34f, 42f };
		/// <summary>
		/// Star keyframes packed as (phase, alpha, scale, angle). A star fades in to 0.95 while
		/// growing from 0.55 to 1.15, then fades out and shrinks back, turning from 6 to -6 degrees
		/// because ApplyStar negates the angle.
		/// </summary>
		private static readonly Vector4[] StarKeys = new Vector4[3]
		{
			new Vector4(0f, 0f, 0.55f, -6f),
			new Vector4(0.144f, 0.95f, 1.15f, 0f),
			new Vector4(0.36f, 0f, 0.55f, 6f)
		};

		[SerializeField]
		private Sprite _spark;

		[SerializeField]
		private RectTransform _shineRoot;

		private static Sprite _shineSprite;

		private RectTransform[] _stars = new RectTransform[6];

		private Image[] _starImages = new Image[6];

		private RectTransform _shine;

		private Image _shineImage;

		private RectTransform _rect;

		private CanvasGroup[] _parentGroups;

		private int _rowIndex;

		private float _startTime;

		private void Awake()
		{
			_rect = (RectTransform)base.transform;
			// Ancestor groups are read only once, here. Update skips all work while any of them
			// has alpha 0, and groups added to the hierarchy later are not seen.
			_parentGroups = GetComponentsInParent<CanvasGroup>(includeInactive: true);
			for (int i = 0; i < _stars.Length; i++)
			{
				_starImages[i] = CreateImage($"fx_Star{i}", base.transform, _spark);
				_stars[i] = _starImages[i].rectTransform;
				_stars[i].anchorMax = (_stars[i].anchorMin = new Vector2(0f, 1f));
				_stars[i].pivot = new Vector2(0.5f, 0.5f);
			}
			if (_shineRoot != null)
			{
				_shineImage = CreateImage("fx_Shine", _shineRoot, ShineSprite());
				_shine = _shineImage.rectTransform;
				_shine.anchorMax = (_shine.anchorMin = new Vector2(0f, 0.5f));
				_shine.pivot = new Vector2(0f, 0.5f);
				_shine.localEulerAngles = new Vector3(0f, 0f, 20f);
			}
			// Starts the clock on first wake, so the effect runs even if Play is never called.
			_startTime = Time.unscaledTime;
		}

		private void OnEnable()
		{
			if (_shineRoot != null)
			{
				_shineRoot.gameObject.SetActive(true);
			}
			if (_rect != null)
			{
				// Poses the effect at once, so the values from before the disable are not shown
				// until the next Update.
				Tick();
			}
		}

		private void OnDisable()
		{
			if (_shineRoot != null)
			{
				_shineRoot.gameObject.SetActive(false);
			}
		}

		private void Update()
		{
			for (int i = 0; i < _parentGroups.Length; i++)
			{
				if (_parentGroups[i] != null && _parentGroups[i].alpha <= 0f)
				{
					return;
				}
			}
			Tick();
		}

		/// <summary>
		/// Restarts the cycle for the given row. If Awake has not run yet, only the row and start
		/// time are stored, and the first Tick happens once the object is active.
		/// </summary>
		public void Play(int index)
		{
			_rowIndex = index;
			_startTime = Time.unscaledTime;
			if (_rect != null)
			{
				Tick();
			}
		}

		private void Tick()
		{
			// The clock goes negative for later rows right after Play, and Mathf.Repeat wraps it
			// back into the period; for example, row 2 at 0.2 s gives -0.54 s, which wraps to 4.46
			// s.
			float clock = Time.unscaledTime - _startTime - (float)_rowIndex * RowPhase;
			Vector2 size = _rect.rect.size;
			for (int i = 0; i < _stars.Length; i++)
			{
				ApplyStar(i, clock, size);
			}
			if (_shine != null)
			{
				ApplyShine(clock);
			}
		}

		private void ApplyStar(int index, float clock, Vector2 box)
		{
			// Example: star 2 at clock 1.32 s gives (1.32 - 0.6) / 5 = 0.144, exactly the second
			// key. Segment 1 therefore starts with alpha 0.95, scale 1.15 and angle 0.
			float phase = Mathf.Repeat(clock - (StarDelay + (float)index * StarStep), Period) / Period;
			// Only two segments exist: before 0.144 the star runs from key 0 to key 1, and
			// afterwards from key 1 to key 2.
			int segment = ((!(phase < StarKeys[1].x)) ? 1 : 0);
			Vector4 from = StarKeys[segment];
			Vector4 to = StarKeys[segment + 1];
			// From phase 0.36 onward t stays at 1, so the star holds alpha 0 for the rest of the
			// period.
			float t = ((phase >= to.x) ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from.x, to.x, phase)));
			// Sizes rotate by two slots per row; for example, row 1 star 0 takes 36 instead of 32.
			float starSize = StarSizes[(index + _rowIndex * 2) % StarSizes.Length];
			RectTransform star = _stars[index];
			Vector2 position = StarPositions[index];
			star.sizeDelta = new Vector2(starSize, starSize);
			// Anchors are at the top-left corner, so y is negated to go downward.
			star.anchoredPosition = new Vector2(box.x * position.x / 100f, (0f - box.y) * position.y / 100f);
			star.localEulerAngles = new Vector3(0f, 0f, 0f - Mathf.Lerp(from.w, to.w, t));
			float scale = Mathf.Lerp(from.z, to.z, t);
			star.localScale = new Vector3(scale, scale, 1f);
			SetAlpha(_starImages[index], Mathf.Lerp(from.y, to.y, t));
		}

		private void ApplyShine(float clock)
		{
			float phase = Mathf.Repeat(clock, Period) / Period;
			Vector2 size = _shineRoot.rect.size;
			// InverseLerp clamps, so travel is 0 before the move and 1 after it; during the
			// fade-out the band rests at its end position.
			float travel = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ShineMoveStart, ShineMoveEnd, phase));
			float a;
			if (phase < ShineMoveStart || phase >= ShineFadeOutEnd)
			{
				a = 0f;
			}
			else if (phase < ShineFadeInEnd)
			{
				a = ShinePeakAlpha * Mathf.InverseLerp(ShineMoveStart, ShineFadeInEnd, phase);
			}
			else if (phase < ShineMoveEnd)
			{
				a = ShinePeakAlpha;
			}
			else
			{
				a = ShinePeakAlpha * (1f - Mathf.InverseLerp(ShineMoveEnd, ShineFadeOutEnd, phase));
			}
			// The band is 18% of the root's width and twice its height, so the tilted strip spans
			// the whole height.
			_shine.sizeDelta = new Vector2(size.x * ShineWidth, size.y * ShineHeight);
			// With the pivot on the left edge, x runs from -0.45 to 1.25 of the root width,
			// starting left of the root and ending past its right edge.
			_shine.anchoredPosition = new Vector2(size.x * Mathf.Lerp(ShineFromLeft, ShineToLeft, travel), 0f);
			SetAlpha(_shineImage, a);
		}

		private Image CreateImage(string name, Transform parent, Sprite sprite)
		{
			GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image))
			{
				layer = base.gameObject.layer
			};
			go.transform.SetParent(parent, worldPositionStays: false);
			Image image = go.GetComponent<Image>();
			image.sprite = sprite;
			image.raycastTarget = false;
			// New images start white and fully transparent, so nothing shows before the first
			// Tick. Raycasting is off, so they do not catch pointer events.
			image.color = new Color(1f, 1f, 1f, 0f);
			return image;
		}

		private static void SetAlpha(Image image, float alpha)
		{
			// Skips the write when the alpha already matches; any write also resets RGB to white.
			if (!Mathf.Approximately(image.color.a, alpha))
			{
				image.color = new Color(1f, 1f, 1f, alpha);
			}
		}

		private static Sprite ShineSprite()
		{
			// One sprite is built lazily and shared by every instance through the static field.
			if (_shineSprite != null)
			{
				return _shineSprite;
			}
			Texture2D texture = new Texture2D(ShineTextureWidth, 1, TextureFormat.RGBA32, mipChain: false)
			{
				wrapMode = TextureWrapMode.Clamp,
				filterMode = FilterMode.Bilinear,
				name = "academy_shine"
			};
			for (int i = 0; i < ShineTextureWidth; i++)
			{
				// Applies a triangle falloff across the 64 pixels: 0 at both ends, peaking near
				// the middle. For example, pixel 31 gives 0.984, which is about 0.52 alpha.
				float falloff = 1f - Mathf.Abs((float)i / 63f * 2f - 1f);
				texture.SetPixel(i, 0, new Color(1f, 1f, 1f, ShineCoreAlpha * falloff));
			}
			// Uploads the pixels and drops the CPU copy, so the texture cannot be written to
			// afterwards.
			texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
			_shineSprite = Sprite.Create(texture, new Rect(0f, 0f, ShineTextureWidth, 1f), new Vector2(0.5f, 0.5f));
			return _shineSprite;
		}
	}
}
