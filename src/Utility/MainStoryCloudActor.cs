/*
 * Plays the cloud transition for the main story and shows the next chapter's title above it, with
 * an optional lock icon and hint. Six cloud RectTransforms are either snapped to their serialized
 * start or end local positions, or moved there with DOTween. Every move first kills the running
 * cloud tweens. SetNextTitle and SetLockState configure the title text. The lock node is built in
 * code on the first locked call, and ApplyHintPadding widens the title layout's bottom padding
 * while a hint is shown. PlayCloudAnimationAsync moves the clouds, fades out any visible lock,
 * then waits a fixed time before calling back.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 雲朵動畫
    /// </summary>
    public class MainStoryCloudActor : MonoBehaviour
    {
        /// <summary>
        /// Each cloud is paired by name with a start position, an end position and a duration.
        /// ResetCloudAnimation, EndCloudAnimation and PlayCloudAnimationAsync use these fields
        /// without null checks, so all six must be assigned.
        /// </summary>
        [SerializeField] private RectTransform _rectLeft1;
        [SerializeField] private RectTransform _rectLeft2;
        [SerializeField] private RectTransform _rectLeft3;
        [SerializeField] private RectTransform _rectRight1;
        [SerializeField] private RectTransform _rectRight2;
        [SerializeField] private RectTransform _rectRight3;

        [SerializeField]
        private Vector2 _cloudStartPos_Left1;
        [SerializeField]
        private Vector2 _cloudStartPos_Left2;
        [SerializeField]
        private Vector2 _cloudStartPos_Left3;
        [SerializeField]
        private Vector2 _cloudStartPos_Right1;
        [SerializeField]
        private Vector2 _cloudStartPos_Right2;
        [SerializeField]
        private Vector2 _cloudStartPos_Right3;

        [SerializeField]
        private Vector2 _cloudEndPos_Left1;
        [SerializeField]
        private Vector2 _cloudEndPos_Left2;
        [SerializeField]
        private Vector2 _cloudEndPos_Left3;
        [SerializeField]
        private Vector2 _cloudEndPos_Right1;
        [SerializeField]
        private Vector2 _cloudEndPos_Right2;
        [SerializeField]
        private Vector2 _cloudEndPos_Right3;

        /// <summary>
        /// Each value is passed to DOLocalMove as the tween duration in seconds, so a larger value
        /// makes that cloud slower.
        /// </summary>
        [SerializeField] private float _speed_Left1 = 1f;
        [SerializeField] private float _speed_Left2 = 1f;
        [SerializeField] private float _speed_Left3 = 1f;

        [SerializeField] private float _speed_Right1 = 1f;
        [SerializeField] private float _speed_Right2 = 1f;
        [SerializeField] private float _speed_Right3 = 1f;

        [Header("Next Chapter Title")]
        [Tooltip("雲上顯示的下一章章節字串（txt_nextTitle）")]
        [SerializeField] private Text _txtNextTitle;

        [Tooltip("章節字串容器（img_nextTitle 的 CanvasGroup）；雲聚顯示、雲散隱藏/淡出")]
        [SerializeField] private CanvasGroup _titleGroup;

        [Header("Next Chapter Lock")]
        [Tooltip("下一章未解鎖時，章節字串左側的鎖頭圖（同關卡 img_lock）")]
        [SerializeField] private Sprite _lockSprite;

        private const string NODE_LOCK_ROOT = "LockRoot";
        /// <summary>
        /// The title uses TITLE_FONT_EN when the localization image suffix equals LOCALE_SUFFIX_EN,
        /// and TITLE_FONT otherwise.
        /// </summary>
        private const int TITLE_FONT = 54;
        private const int TITLE_FONT_EN = 46;
        private const string LOCALE_SUFFIX_EN = "_en";
        // 章節鎖由程式產生為 title 底下的獨立子物件 LockRoot（撐滿 title）：
        //   鎖頭 img_lock 掛在 title 左邊緣外側，提示 txt_lockHint 置中於章節字串正下方。
        private const float LOCK_ICON_SIZE = 64f;
        private const float LOCK_ICON_GAP = 12f;
        private const float LOCK_HINT_GAP = 8f;
        private const int LOCK_HINT_FONT_SIZE = 32;
        private const float LOCK_HINT_HEIGHT = 40f;
        /// <summary>
        /// Stays null until EnsureLockNodes builds LockRoot; being non-null is how the code knows
        /// the lock nodes already exist.
        /// </summary>
        private CanvasGroup _lockGroup;         // LockRoot 節點（含鎖頭 img_lock + 提示 txt_lockHint 兩塊）
        private Text _txtLockHint;              // 章節字串下方的提示文字（LockRoot 的子物件）
        private VerticalLayoutGroup _titleLayout;  // 章節字串容器的版型（有提示時加底邊間距）
        /// <summary>
        /// Captured once, when the layout is first found, so that repeated hint toggles always
        /// return to the same base value.
        /// </summary>
        private int _titleBasePaddingBottom;    // 章節字串容器原始底邊間距（無提示時還原）

        /// <summary>
        /// Despite its name, this is the duration of the lock group's fade-out; the title alpha
        /// itself is set directly.
        /// </summary>
        private const float TitleFadeDuration = 1f;

        /// <summary>
        /// The callback delay runs from the moment the tweens start and does not depend on the
        /// cloud durations. A cloud with a duration above this value is still moving when
        /// onComplete runs.
        /// </summary>
        private float wait = 1.5f;

        /// <summary>
        /// 重置雲朵為初始位置
        /// </summary>
        public void ResetCloudAnimation()
        {
            // Running tweens are killed first; otherwise they would keep moving the clouds away
            // from the snapped positions.
            KillCloudTweens();
            // 左側雲朵恢復初始位置
            _rectLeft1.localPosition = _cloudStartPos_Left1;
            _rectLeft2.localPosition = _cloudStartPos_Left2;
            _rectLeft3.localPosition = _cloudStartPos_Left3;
            // 右側雲朵恢復初始位置
            _rectRight1.localPosition = _cloudStartPos_Right1;
            _rectRight2.localPosition = _cloudStartPos_Right2;
            _rectRight3.localPosition = _cloudStartPos_Right3;
            // Also stops any fade on the title group, so the title is fully visible after the
            // reset.
            SetTitleAlpha(1f);
        }

        /// <summary>
        /// 雲朵直接設為終點位置
        /// </summary>
        public void EndCloudAnimation()
        {
            KillCloudTweens();
            // 左側雲朵移到終點位置
            _rectLeft1.localPosition = _cloudEndPos_Left1;
            _rectLeft2.localPosition = _cloudEndPos_Left2;
            _rectLeft3.localPosition = _cloudEndPos_Left3;
            // 右側雲朵移到終點位置
            _rectRight1.localPosition = _cloudEndPos_Right1;
            _rectRight2.localPosition = _cloudEndPos_Right2;
            _rectRight3.localPosition = _cloudEndPos_Right3;
            SetTitleAlpha(1f);
        }

        /// <summary>
        /// 雲聚動畫：起點 → 終點。
        /// 章節字串顯示，鎖頭淡出；等待 wait 秒後回呼。
        /// </summary>
        /// <param name="onComplete">等待結束時的回呼</param>
        public async System.Threading.Tasks.Task PlayCloudAnimationAsync(System.Action onComplete = null)
        {
            KillCloudTweens();
            // 六塊雲同時播放
            _rectLeft1.DOLocalMove(_cloudEndPos_Left1, _speed_Left1);
            _rectLeft2.DOLocalMove(_cloudEndPos_Left2, _speed_Left2);
            _rectLeft3.DOLocalMove(_cloudEndPos_Left3, _speed_Left3);
            _rectRight1.DOLocalMove(_cloudEndPos_Right1, _speed_Right1);
            _rectRight2.DOLocalMove(_cloudEndPos_Right2, _speed_Right2);
            _rectRight3.DOLocalMove(_cloudEndPos_Right3, _speed_Right3);
            SetTitleAlpha(1f);
            // The lock fades out only if it is currently shown. The completion callback hides
            // LockRoot and removes the hint padding, and it re-checks for null because the object
            // may be destroyed before the fade ends.
            if (_lockGroup != null && _lockGroup.gameObject.activeSelf)
            {
                _lockGroup.DOKill();
                _lockGroup.DOFade(0, TitleFadeDuration).OnComplete(() =>
                {
                    if (_lockGroup != null)
                    {
                        _lockGroup.gameObject.SetActive(false);
                    }
                    ApplyHintPadding(false);
                }
                );
            }

            // The method still returns a Task, and it completes only after this delay and the
            // callback have run.
            await UniTask.WaitForSeconds(wait);
            onComplete?.Invoke();
        }

        /// <summary>
        /// 設定章節字串。
        /// </summary>
        public void SetNextTitle(string title)
        {
            // 只有章節字串實體存在才換字
            if (_txtNextTitle != null)
            {
                _txtNextTitle.text = string.IsNullOrEmpty(title) ? string.Empty : title;
                // The font size is picked again on every call, so switching language and then
                // setting the title applies the matching size.
                _txtNextTitle.fontSize = MonoSingleton<LocalizationMGR>.Inst.CurrentImageSuffix == LOCALE_SUFFIX_EN
                    ? TITLE_FONT_EN : TITLE_FONT;
            }
            // 有章節名時容器顯示；無章節名時隱藏，避免整排為空
            if (_titleGroup != null)
            {
                bool show = !string.IsNullOrEmpty(title);
                // Active state is changed only when it differs, which avoids toggling an object
                // that is already in that state.
                if (_titleGroup.gameObject.activeSelf != show)
                    _titleGroup.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// 設定下一章鎖頭狀態：未解鎖時章節字串左側顯示鎖頭；
        /// scoreHint 有內容時於章節字串正下方顯示提示文字並加底邊間距
        /// （章節字串 VerticalLayoutGroup padding.bottom），無提示則關閉提示與間距。
        /// </summary>
        public void SetLockState(bool locked, string scoreHint)
        {
            // Unlocking never creates the lock nodes; it only hides them if they exist and clears
            // the hint padding.
            if (!locked)
            {
                if (_lockGroup != null)
                {
                    _lockGroup.DOKill();
                    _lockGroup.gameObject.SetActive(false);
                }
                ApplyHintPadding(false);
                return;
            }
            // Returns without showing anything when there is no title text to attach the lock to.
            if (!EnsureLockNodes())
                return;
            // Kills a pending fade-out from PlayCloudAnimationAsync, whose completion would
            // otherwise hide the lock right after it is shown here.
            _lockGroup.DOKill();
            _lockGroup.alpha = 1f;
            _lockGroup.gameObject.SetActive(true);
            bool hasHint = !string.IsNullOrEmpty(scoreHint);
            _txtLockHint.text = hasHint ? scoreHint : string.Empty;
            // The hint object is hidden when there is no text, and the padding follows the same
            // flag so no empty gap is left under the title.
            _txtLockHint.gameObject.SetActive(hasHint);
            ApplyHintPadding(hasHint);
        }

        private void KillCloudTweens()
        {
            if (_rectLeft1 != null) _rectLeft1.DOKill();
            if (_rectLeft2 != null) _rectLeft2.DOKill();
            if (_rectLeft3 != null) _rectLeft3.DOKill();
            if (_rectRight1 != null) _rectRight1.DOKill();
            if (_rectRight2 != null) _rectRight2.DOKill();
            if (_rectRight3 != null) _rectRight3.DOKill();
        }

        /// <summary>
        /// 以程式產生鎖頭節點：LockRoot 掛在 title 底下並撐滿，
        /// img_lock 在 title 左邊緣外側，txt_lockHint 置中於章節字串正下方。
        /// </summary>
        private bool EnsureLockNodes()
        {
            // The nodes are built only once; later locked calls reuse them and only update the
            // hint text.
            if (_lockGroup != null)
                return true;
            if (_txtNextTitle == null)
                return false;
            var lockRoot = new GameObject(NODE_LOCK_ROOT, typeof(RectTransform), typeof(CanvasGroup));
            // worldPositionStays is false, so the anchors and offsets below are taken relative to
            // the title text.
            lockRoot.transform.SetParent(_txtNextTitle.transform, false);
            var rootRect = (RectTransform)lockRoot.transform;
            // Zero offsets with full-range anchors stretch LockRoot over the whole title
            // rectangle.
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;
            _lockGroup = lockRoot.GetComponent<CanvasGroup>();
            // The overlay ignores clicks and raycasts, so the title and the controls under it
            // still receive input.
            _lockGroup.blocksRaycasts = false;
            _lockGroup.interactable = false;

            // The icon is created only when a sprite is assigned, while the hint text is always
            // created.
            if (_lockSprite != null)
            {
                var iconGo = new GameObject("img_lock", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(lockRoot.transform, false);
                var iconRect = (RectTransform)iconGo.transform;
                // Anchored at the title's left-middle with a right-middle pivot, so at x = -12 the
                // icon's right edge sits 12 units left of the title, and the 64×64 icon extends
                // outwards from there.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);  // title 左緣中線
                iconRect.pivot = new Vector2(1f, 0.5f);                            // pivot 右中
                iconRect.anchoredPosition = new Vector2(-LOCK_ICON_GAP, 0f);       // 鎖尾端離 title 左緣 GAP
                iconRect.sizeDelta = new Vector2(LOCK_ICON_SIZE, LOCK_ICON_SIZE);
                var iconImg = iconGo.GetComponent<Image>();
                iconImg.sprite = _lockSprite;
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
            }
            var hintGo = new GameObject("txt_lockHint", typeof(RectTransform), typeof(Text), typeof(Shadow));
            hintGo.transform.SetParent(lockRoot.transform, false);
            var hintRect = (RectTransform)hintGo.transform;
            // Anchored at the bottom centre with a top pivot, so the hint's top edge sits
            // LOCK_HINT_GAP (8) below the title. Its width is 0, and the overflow settings below
            // let the centred text spread out to both sides.
            hintRect.anchorMin = hintRect.anchorMax = new Vector2(0.5f, 0f);       // LockRoot 底端中線
            hintRect.pivot = new Vector2(0.5f, 1f);                                 // pivot 上中（置中於章節字串正下方）
            hintRect.anchoredPosition = new Vector2(0f, -LOCK_HINT_GAP);            // 提示上緣離章節字串底邊 GAP
            hintRect.sizeDelta = new Vector2(0f, LOCK_HINT_HEIGHT);
            _txtLockHint = hintGo.GetComponent<Text>();
            // Copies the title's font so that the hint matches it across languages.
            _txtLockHint.font = _txtNextTitle.font;
            _txtLockHint.fontSize = LOCK_HINT_FONT_SIZE;
            _txtLockHint.alignment = TextAnchor.UpperCenter;                        // 水平置中、貼齊上緣
            _txtLockHint.horizontalOverflow = HorizontalWrapMode.Overflow;          // 長字不斷行，超寬也不裁切
            _txtLockHint.verticalOverflow = VerticalWrapMode.Overflow;
            _txtLockHint.color = new Color(0.21f, 0.21f, 0.21f, 1f);                // 灰色提示文字
            _txtLockHint.raycastTarget = false;
            hintGo.GetComponent<Shadow>().effectColor = Color.white;                // 白色陰影
            return true;
        }

        /// <summary>
        /// 依提示有無設定章節字串容器的底邊間距
        /// （有提示才加高，無提示還原）。
        /// </summary>
        private void ApplyHintPadding(bool hasHint)
        {
            // The layout is looked up lazily from _titleGroup; if there is none, padding is never
            // changed.
            if (_titleLayout == null)
            {
                if (_titleGroup == null)
                    return;
                _titleLayout = _titleGroup.GetComponent<VerticalLayoutGroup>();
                if (_titleLayout == null)
                    return;
                _titleBasePaddingBottom = _titleLayout.padding.bottom;
            }
            // For example, CeilToInt(8 + 40) = 48, so with a hint the bottom padding becomes the
            // base value plus 48; without one it returns to the base value.
            int extra = hasHint ? Mathf.CeilToInt(LOCK_HINT_GAP + LOCK_HINT_HEIGHT) : 0;
            int wantBottom = _titleBasePaddingBottom + extra;
            // Skips the layout rebuild when the padding already has the wanted value.
            if (_titleLayout.padding.bottom == wantBottom)
                return;
            _titleLayout.padding.bottom = wantBottom;
            // Changing padding.bottom on its own does not re-run the layout, so the rebuild is
            // requested explicitly.
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)_titleLayout.transform);
        }

        /// <summary>
        /// 停止章節字串的淡入淡出並直接設定 alpha
        /// </summary>
        private void SetTitleAlpha(float alpha)
        {
            // Does nothing when no title group is assigned, so the reset and end calls work
            // without a title.
            if (_titleGroup == null)
                return;
            _titleGroup.DOKill();
            _titleGroup.alpha = alpha;
        }
    }
}
