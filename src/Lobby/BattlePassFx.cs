/*
 * Loops a DOTween animation on a UI Image, picked by _mode: a horizontal sweep, a grow-and-shrink
 * twinkle, or a move-rotate-fade fly. The first time the component is enabled, it records the
 * rect's position, scale and rotation and the image color. Each time it is enabled, it builds the
 * chosen sequence, loops it forever after _delay, ties it to the GameObject and hands it to a
 * parent BaseUIController if one is found. On disable, the sequence is killed and the recorded
 * values are written back, so every enable starts from the same base pose. All timings are
 * fractions of _period.
 */
#nullable disable

using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Lobby
{
    /// <summary>
    /// Pass 보상 이미지에 반복 FX 를 입히는 컴포넌트.
    /// 인스펙터에서 _mode 로 스위프 / 반짝임 / 날아가기 패턴을 고른다 (기본 반짝임).
    /// DOTween 시퀀스를 무한 반복해 재생 (별도 코루틴 X).
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class BattlePassFx : MonoBehaviour
    {
        public enum FxMode
        {
            /// <summary>이미지를 좌우로 가로지름.</summary>
            Sweep,
            /// <summary>기본: 키워지며 차오르며 흐려짐 — 받은 Pass 보상이 반짝이며 사라짐.</summary>
            Twinkle,
            /// <summary>이미지가 이동하며 회전하고 흐려짐 — 우편 수령처럼.</summary>
            Fly
        }


        [SerializeField] private FxMode _mode = FxMode.Twinkle;
        [SerializeField] private float _delay;
        [SerializeField] private float _period = 2.0f;
        /// <summary>
        /// Sweep reads x as the start X and y as the end X of the pass, while Fly adds the whole
        /// vector to the original position as an offset.
        /// </summary>
        [SerializeField] private Vector2 _move;
        /// <summary>
        /// Read only by Fly, as the final tilt in degrees, applied clockwise.
        /// </summary>
        [SerializeField] private float _angle;

        private RectTransform _rect;
        private Image _image;
        private Vector2 _originPos;
        private Vector3 _originScale;
        private Quaternion _originRot;
        private Color _originColor;
        private Sequence _sequence;
        private bool _isCached;

        private void OnEnable()
        {
            Cache();
            Play();
        }

        private void OnDisable()
        {
            // The tween is killed before Restore so it cannot write over the restored values on a
            // later update.
            _sequence?.Kill();
            _sequence = null;
            Restore();
        }

        private void Cache()
        {
            // Originals are captured only once, while no tween has touched the rect yet.
            if (_isCached) return;
            _rect = (RectTransform)transform;
            _image = GetComponent<Image>();
            _originPos = _rect.anchoredPosition;
            _originScale = _rect.localScale;
            _originRot = _rect.localRotation;
            _originColor = _image.color;
            _isCached = true;
        }

        private void Restore()
        {
            // Skips the restore when Cache never ran or the rect has already been destroyed.
            if (!_isCached || _rect == null) return;
            _rect.anchoredPosition = _originPos;
            _rect.localScale = _originScale;
            _rect.localRotation = _originRot;
            _image.color = _originColor;
        }

        private void Play()
        {
            _sequence?.Kill();
            // Because alpha starts at zero, the image stays invisible through the initial _delay.
            _image.color = new Color(_originColor.r, _originColor.g, _originColor.b, 0f); // 항상 비우고 시작해 재생 오염 방지
            switch (_mode)
            {
                case FxMode.Sweep: _sequence = BuildSweep(); break;
                case FxMode.Fly: _sequence = BuildFly(); break;
                default: _sequence = BuildTwinkle(); break;
            }
            // A loop count of -1 repeats the sequence without end, and SetLink kills it along with
            // the GameObject.
            _sequence.SetDelay(_delay).SetLoops(-1).SetLink(gameObject);
            // The true argument lets the lookup find inactive parents too.
            GetComponentInParent<BaseUIController>(true)?.RegisterManagedTween(_sequence);
        }

        // ────────── 스위프: 이미지를 가로지름 ──────────

        private Sequence BuildSweep()
        {
            float p = _period;
            Sequence seq = DOTween.Sequence()
                .AppendCallback(() => _rect.anchoredPosition = new Vector2(_move.x, _originPos.y))
                .AppendInterval(0.018f * p)
                .Append(_rect.DOAnchorPosX(_move.y, 0.225f * p).SetEase(Ease.InOutSine))
                .Insert(0.018f * p, _image.DOFade(0.85f * _originColor.a, 0.036f * p))
                .Insert(0.243f * p, _image.DOFade(0f, 0.036f * p));
            // Pads one loop to at least p. With p = 2, the fade-out starts at 0.486 and ends at
            // 0.558, so 1.442 of idle time is appended.
            return seq.AppendInterval(Mathf.Max(0f, p - seq.Duration()));
        }

        // ────────── 반짝임: 가운데서 부풀며 차오르고 흐려짐 (기본) ──────────

        private Sequence BuildTwinkle()
        {
            float p = _period;
            // The segments add up to 0.12 + 0.12 + 0.14 + 0.62 = 1.0 of p, so each loop lasts
            // exactly one period.
            return DOTween.Sequence()
                .AppendCallback(() =>
                {
                    // This snaps back to the small, tilted start pose at the top of every loop.
                    _rect.localScale = _originScale * 0.15f;
                    _rect.localRotation = _originRot * Quaternion.Euler(0f, 0f, 12f);
                })
                .Append(_rect.DOScale(_originScale * 1.25f, 0.12f * p).SetEase(Ease.OutQuad))
                .Join(_image.DOFade(_originColor.a, 0.12f * p))
                .Join(_rect.DOLocalRotateQuaternion(_originRot, 0.12f * p))
                .Append(_rect.DOScale(_originScale * 0.75f, 0.12f * p).SetEase(Ease.InOutSine))
                .Join(_image.DOFade(0.8f * _originColor.a, 0.12f * p))
                .Append(_rect.DOScale(_originScale * 0.12f, 0.14f * p).SetEase(Ease.InQuad))
                .Join(_image.DOFade(0f, 0.14f * p))
                .Join(_rect.DOLocalRotateQuaternion(_originRot * Quaternion.Euler(0f, 0f, -16f), 0.14f * p))
                .AppendInterval(0.62f * p);
        }

        // ────────── 날아가기: 이동하며 회전하고 흐려짐 (우편 수령 느낌) ──────────

        private Sequence BuildFly()
        {
            float p = _period;
            Sequence seq = DOTween.Sequence()
                .AppendCallback(() =>
                {
                    _rect.anchoredPosition = _originPos;
                    _rect.localScale = _originScale * 0.82f;
                    _rect.localRotation = _originRot * Quaternion.Euler(0f, 0f, 8f);
                })
                .Append(_image.DOFade(0.3f * _originColor.a, 0.13f * p))
                .Insert(0f, _rect.DOAnchorPos(_originPos + _move, 0.84f * p).SetEase(Ease.OutSine))
                .Insert(0f, _rect.DOScale(_originScale * 1.08f, 0.84f * p))
                .Insert(0f, _rect.DOLocalRotateQuaternion(_originRot * Quaternion.Euler(0f, 0f, -_angle), 0.84f * p))
                .Insert(0.6f * p, _image.DOFade(0f, 0.24f * p));
            // Motion spans 0.84p and the fade-out ends at 0.84p, so with p = 2 a pad of 0.32 is
            // added.
            return seq.AppendInterval(Mathf.Max(0f, p - seq.Duration()));
        }
    }
}
