/*
 * Drives one skin cell in a skin list. It fills the cell from a SkinItemData or an
 * AppearanceItemData, builds equipped and lock overlay images at runtime, and moves and scales the
 * cell between its selected and unselected poses. Initialize must run first: it hooks the movement
 * module's completion event and forwards button clicks, as the cell's Index, to the callback set
 * by OnSelectionChanged. DoMovement sets _isMoving, starts the character movement and a coroutine
 * that waits for the skin animation. While _isMoving is set, SelectCell keeps the cell small; once
 * the animation ends, the coroutine reapplies the last selection and raises the event that closes
 * the set-skin block.
 */
using System;
using System.Collections;
using DG.Tweening;
using FancyScrollView;
using UnityEngine;
using UnityEngine.UI;
using Utility.Localization;
using Utility.Singleton;

namespace Utility
{
    /// <summary>
    /// 職業皮膚項目。
    /// </summary>
    public class SkinItemActor : MonoBehaviour
    {
        /// <summary>
        /// Caches the Idle state hash so Animator.Play does not hash the string on every call.
        /// </summary>
        private static class AnimatorHash
        {
            public static readonly int Idle = Animator.StringToHash("Idle");
        }

        //捲過去以後的狀態的height
        private const float SelectY = -110;
        //未捲過去資訊的高度
        private const float UnselectY = -116.6f;
        /// <summary>
        /// Uniform scale of the selected cell versus any other; SelectCell tweens from 0.9 to 1.0
        /// over SelectScaleDuration seconds.
        /// </summary>
        private const float SelectScale = 1.0f;
        private const float UnselectScale = 0.9f;
        private const float SelectScaleDuration = 0.2f;
        /// <summary>
        /// Pause after the skin animation ends, before WaitForAnimation raises CloseSetSkinBlock.
        /// </summary>
        private const float CloseBlockDelaySeconds = 0.2f;
        /// <summary>
        /// Animator state that WaitForAnimation replays from its start and then polls until its
        /// normalized time reaches 1.
        /// </summary>
        private const string SkinAnimationStateName = "skinAnimation";

        [SerializeField] private Animator _animator;
        [SerializeField] private Text _message;
        [SerializeField] private Image _image;
        [SerializeField] private GameObject _imageNoHaving;
        [SerializeField] private Button _button;
        [SerializeField] private Character _moveTarget; // 用來控制角色移動的UI物件

        //imgSkinSelect
        public GameObject SkinSelect;
        //imgSkinNoSelect
        public GameObject SkinNoSelect;

        //皮肤圖像
        [SerializeField] private Image _imgSkinIcon;
        /// <summary>主選單格子（有立繪）</summary>
        [SerializeField] private LobbySkinCell _lobbySkinCell;

        /// <summary>
        /// Position of this cell, passed to the selection callback on click; it is set from outside
        /// this class.
        /// </summary>
        public int Index; 

        /// <summary>當角色正在播放移動動畫時為 true</summary>
        private bool _isMoving;
        /// <summary>
        /// Last value handed to SelectCell, kept so WaitForAnimation can reapply it after the
        /// animation.
        /// </summary>
        private bool _isSelect;
        /// <summary>
        /// Set by OnSelectionChanged; a later call replaces the earlier callback rather than adding
        /// to it.
        /// </summary>
        private Action<int> _onSelectionChanged;
        /// <summary>用於忽略過期的 Addressables 完整圖請求</summary>
        private int _currentFullBodyRequestId;

        /// <summary>
        /// Layout of the runtime-built overlays, given as anchored positions and size deltas
        /// relative to the parent of SkinSelect.
        /// </summary>
        private static readonly Vector2 EquippedMarkSize = new Vector2(171f, 63f);
        private static readonly Vector2 EquippedTextSize = new Vector2(96.4f, 28f);
        private static readonly Vector2 EquippedTextOffset = new Vector2(8.9f, 7.4f);
        private static readonly Color EquippedTextColor = new Color(
            0.20784314f,
            0.20784314f,
            0.20784314f,
            1f);
        private static readonly Vector2 EquippedMarkPosition = new Vector2(60f, 175f);
        private static readonly Vector2 LockMarkPosition = new Vector2(0f, 60f);
        private static readonly Vector2 LockMarkSize = new Vector2(68f, 72f);
        private static readonly Color NotOwnedTintColor = new Color(0.54901963f, 0.54901963f, 0.54901963f, 1f);
        /// <summary>
        /// Key passed to FallbackText.Get for the equipped label, with the fallback strings
        /// supplied at the call.
        /// </summary>
        private const string LocKeyEquipped = "8399";
        private const string EquippedMarkName = "img_Equipped";
        private const string EquippedTextName = "txt_Equipped";
        private const string LockMarkName = "img_Lock";
        private const int EquippedTextFontSize = 26;

        /// <summary>
        /// Overlay objects made by CreateMarks; until then they are null, and SetEquipped and
        /// SetLocked do nothing.
        /// </summary>
        private GameObject _equippedMark;
        private Text _equippedText;
        private GameObject _lockMark;

        /// <summary>
        /// Stops the animation wait and any scale tween, and clears _isMoving. Without the reset, a
        /// re-enabled cell would keep skipping SelectCell's poses because of a stale flag.
        /// </summary>
        private void OnDisable()
        {
            StopAllCoroutines();
            transform.DOKill();
            _isMoving = false;
        }

        public void OnSelectionChanged(Action<int> callback)
        {
            _onSelectionChanged = callback;
        }

        public void Initialize()
        {
            // Every cell starts at the unselected height; SelectCell moves it to SelectY when it
            // is chosen.
            transform.localPosition = new Vector3(transform.localPosition.x, UnselectY, 0);
            _animator.Play(AnimatorHash.Idle);
            _moveTarget.FindModule<CharacterMovement>().Initialization();
            // Earlier listeners are cleared before one is added, so repeated Initialize calls
            // leave a single completion handler.
            _moveTarget.GetComponent<CharacterMovement>()?.OnComplete.RemoveAllListeners();
            _moveTarget.GetComponent<CharacterMovement>()?.OnComplete.AddListener((character) =>
            {
                // Reacts only to completions of a movement this cell started through DoMovement,
                // and clears the flag after handling it.
                if (_isMoving)
                {
                    OnMovementComplete();
                    _isMoving = false;
                }
            });
            // Index is read when the click happens, not when the listener is added.
            _button.onClick.AddListener(() =>
            {
                _onSelectionChanged?.Invoke(Index);
            });
        }

        /// <summary>
        /// Builds the equipped badge with its label and the lock icon as hidden siblings of
        /// SkinSelect. Each mark is made at most once: a later call leaves an existing mark as it
        /// is. A null sprite skips that mark, so a later call can still create it. Returns at once
        /// when SkinSelect is not assigned.
        /// </summary>
        public void CreateMarks(Sprite equippedSprite, Sprite lockSprite)
        {
            if (SkinSelect == null)
                return;

            Transform parent = SkinSelect.transform.parent;
            if (_equippedMark == null && equippedSprite != null)
            {
                Image equippedMark = CreateImage(parent, EquippedMarkName, equippedSprite,
                    EquippedMarkPosition, EquippedMarkSize);
                _equippedMark = equippedMark.gameObject;

                // The label is a child of the badge, so it moves and hides with it, offset by
                // EquippedTextOffset from the badge's anchor.
                GameObject textObject = new GameObject(EquippedTextName,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                textObject.layer = parent.gameObject.layer;
                RectTransform textRect = textObject.transform as RectTransform;
                textRect.SetParent(equippedMark.transform, false);
                textRect.anchoredPosition = EquippedTextOffset;
                textRect.sizeDelta = EquippedTextSize;

                _equippedText = textObject.GetComponent<Text>();
                // Borrows the font of _message so the label matches the cell text; with no
                // _message the font stays null.
                _equippedText.font = _message != null ? _message.font : null;
                _equippedText.fontSize = EquippedTextFontSize;
                _equippedText.color = EquippedTextColor;
                _equippedText.alignment = TextAnchor.MiddleCenter;
                // Overflow in both directions lets a longer translation spill past the 96.4 by 28
                // box instead of wrapping or being cut.
                _equippedText.horizontalOverflow = HorizontalWrapMode.Overflow;
                _equippedText.verticalOverflow = VerticalWrapMode.Overflow;
                // Neither overlay takes raycasts, so clicks still reach the cell's button.
                _equippedText.raycastTarget = false;
                _equippedMark.SetActive(false);
            }

            if (_lockMark == null && lockSprite != null)
            {
                Image lockMark = CreateImage(parent, LockMarkName, lockSprite, LockMarkPosition, LockMarkSize);
                _lockMark = lockMark.gameObject;
                _lockMark.SetActive(false);
            }
        }

        /// <summary>
        /// Shows or hides the badge, and sets the label text only when showing it, so the current
        /// language is read each time the cell is marked equipped. Both fill methods call this with
        /// false, so marking a cell equipped must come after them.
        /// </summary>
        public void SetEquipped(bool equipped)
        {
            if (_equippedMark == null)
                return;

            _equippedMark.SetActive(equipped);
            if (equipped && _equippedText != null)
            {
                _equippedText.text = FallbackText.Get(LocKeyEquipped, "使用中", "使用中", "In Use");
            }
        }

        /// <summary>
        /// 播放角色移動動畫。
        /// </summary>
        public void DoMovement()
        {
            // Skipped when this object is switched off, where the coroutine below could not run.
            if (!gameObject.activeSelf)
                return;

            // The cell shrinks to the unselected scale at once. With _isMoving set, SelectCell
            // keeps it small until the movement module's OnComplete handler or OnDisable clears
            // the flag.
            transform.localScale = new Vector3(UnselectScale, UnselectScale, UnselectScale);
            _animator.Play(AnimatorHash.Idle);
            _isMoving = true;
            _moveTarget.GetComponent<CharacterMovement>()?.DoMovement();
            StartCoroutine(WaitForAnimation(_animator, SkinAnimationStateName));
        }

        /// <summary>
        /// Cancels the animation wait, and with it the pending CloseSetSkinBlock event, then resets
        /// the movement module. _isMoving is left unchanged.
        /// </summary>
        public void DoResetMoudle()
        {
            StopAllCoroutines();
            _moveTarget.GetComponent<CharacterMovement>()?.ResetModule();
        }

        /// <summary>
        /// Forwards to the movement module; no state on this cell changes.
        /// </summary>
        public void DoOutMovement()
        {
            _moveTarget.GetComponent<CharacterMovement>()?.DoOutMovement();
        }

        /// <summary>
        /// 變更選中狀態。instant=true 時不播放選擇縮放動畫。
        /// </summary>
        public void SelectCell(bool selected, bool instant = false)
        {
            // The selection is recorded and any running tween is killed before the early return
            // below. A choice made during movement is therefore kept, and WaitForAnimation replays
            // it.
            _isSelect = selected;
            transform.DOKill();
            // Resets to the unselected scale first, so a moving cell that returns just below is
            // left small.
            transform.localScale = new Vector3(UnselectScale, UnselectScale, UnselectScale);

            // While moving, position and the SkinSelect and SkinNoSelect toggles are left alone;
            // WaitForAnimation has already shown SkinNoSelect.
            if (_isMoving)
                return;

            if (selected)
            {
                if (instant)
                {
                    transform.localScale = new Vector3(SelectScale, SelectScale, SelectScale);
                }
                else
                {
                    // Grows from 0.9 to 1.0 over 0.2 seconds; the DOKill above stops an earlier
                    // tween from fighting this one.
                    transform.DOScale(new Vector3(SelectScale, SelectScale, SelectScale), SelectScaleDuration);
                }
                // A selected cell sits at -110, which is 6.6 units above the unselected -116.6.
                transform.localPosition = new Vector3(transform.localPosition.x, SelectY, 0);
                SkinSelect.SetActive(true);
                SkinNoSelect.SetActive(false);
                return;
            }

            transform.localScale = new Vector3(UnselectScale, UnselectScale, UnselectScale);
            transform.localPosition = new Vector3(transform.localPosition.x, UnselectY, 0);
            SkinSelect.SetActive(false);
            SkinNoSelect.SetActive(true);
        }

        /// <summary>
        /// Fills the cell from a SkinItemData. It clears the name, then shows the not-owned cover
        /// and lock and dims the icon when the skin is not owned, and hides the badge. It then
        /// requests the full-body sprite and looks up the name. The item's Message is not read; the
        /// name comes from SkinTable.
        /// </summary>
        public void UpdateContent(SkinItemData itemData)
        {
            _message.text = "";
            _imageNoHaving.SetActive(!itemData.Having);
            SetEquipped(false);
            SetLocked(!itemData.Having);
            if (_imgSkinIcon != null)
            {
                // Owned skins are reset to white, so a reused cell loses a tint left by an earlier
                // unowned skin.
                _imgSkinIcon.color = itemData.Having ? Color.white : NotOwnedTintColor;
            }

            // The cover's label is found by child name; if no child has that name, its text is
            // left untouched.
            var textTransform = _imageNoHaving.transform.Find("Text (Legacy)");
            Text text = textTransform?.GetComponent<Text>();
            if (text != null)
            {
                text.text = LocalizationMGR.Inst.GetLocalizedString("8160");
            }

            // Cleared first so the previous skin's image does not show while the new one loads.
            _imgSkinIcon.sprite = null;
            // 避免快速捲動時舊非同步結果覆蓋當前 cell
            int requestId = ++_currentFullBodyRequestId;
            ResourceService.Inst.GetSkinFullBodySprite($"{itemData.SkinID}", sprite =>
            {
                // Example: if the cell is refilled twice quickly, the requests get ids 5 and 6.
                // When sprite 5 arrives late, the counter is already 6, so that sprite is dropped.
                if (requestId != _currentFullBodyRequestId)
                    return;
                _imgSkinIcon.sprite = sprite;
            });

            // Centers the icon on the character's avatar point; when no character item is found,
            // the previous position stays.
            var characterItem = ResourceService.Inst.GetCharacterItem(itemData.CharacterID);
            if (characterItem != null)
                _imgSkinIcon.GetComponent<RectTransform>().localPosition =
                    new Vector3(characterItem.AvatarCenterX, characterItem.AvatarCenterY);

            // The name stays empty when the skin ID is missing from SkinTable.
            var skinInfo = SkinTable.Inst.FindDataByID($"{itemData.SkinID}");
            if (skinInfo != null)
                _message.text = LocalizationMGR.Inst.GetLocalizedString($"{skinInfo.SKIN_LANGUAGE_ID}");
        }

        /// <summary>
        /// Same flow as UpdateContent, except the name comes from the item and the cover label
        /// prefers the item's ObtainText. The sprite is loaded for iconSkinId and positioned for
        /// characterId, both given by the caller.
        /// </summary>
        public void UpdateAppearanceContent(AppearanceItemData item, int characterId, int iconSkinId)
        {
            _message.text = item.Name ?? string.Empty;
            _imageNoHaving.SetActive(!item.Owned);
            SetEquipped(false);
            SetLocked(!item.Owned);
            if (_imgSkinIcon != null)
            {
                _imgSkinIcon.color = item.Owned ? Color.white : NotOwnedTintColor;
            }

            var textTransform = _imageNoHaving.transform.Find("Text (Legacy)");
            Text text = textTransform?.GetComponent<Text>();
            if (text != null)
            {
                // A null or empty ObtainText falls back to the same localized string that
                // UpdateContent uses.
                text.text = string.IsNullOrEmpty(item.ObtainText)
                    ? LocalizationMGR.Inst.GetLocalizedString("8160")
                    : item.ObtainText;
            }

            _imgSkinIcon.sprite = null;
            // Shares its counter with UpdateContent, so switching between the two fill methods
            // also drops stale sprites.
            int requestId = ++_currentFullBodyRequestId;
            ResourceService.Inst.GetSkinFullBodySprite($"{iconSkinId}", sprite =>
            {
                if (requestId != _currentFullBodyRequestId)
                    return;
                _imgSkinIcon.sprite = sprite;
            });

            var characterItem = ResourceService.Inst.GetCharacterItem(characterId);
            if (characterItem != null)
                _imgSkinIcon.GetComponent<RectTransform>().localPosition =
                    new Vector3(characterItem.AvatarCenterX, characterItem.AvatarCenterY);
        }

        /// <summary>
        /// Does nothing until CreateMarks has built the lock icon.
        /// </summary>
        private void SetLocked(bool locked)
        {
            if (_lockMark != null)
            {
                _lockMark.SetActive(locked);
            }
        }

        /// <summary>
        /// Creates an Image under parent that takes no raycasts, is drawn last among its siblings,
        /// and sits on the parent's layer.
        /// </summary>
        private static Image CreateImage(Transform parent, string name, Sprite sprite,
            Vector2 position, Vector2 size)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            obj.layer = parent.gameObject.layer;

            RectTransform rect = obj.transform as RectTransform;
            // With worldPositionStays false, the anchored position and size set next are read
            // relative to the new parent.
            rect.SetParent(parent, false);
            rect.SetAsLastSibling();
            rect.anchoredPosition = position;
            rect.sizeDelta = size;

            Image image = obj.GetComponent<Image>();
            image.sprite = sprite;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// 偵測 skinAnimation 播放完畢，恢復 idle 狀態
        /// </summary>
        private IEnumerator WaitForAnimation(Animator animator, string stateName)
        {
            // The cell shows its unselected frame while the skin animation plays.
            SkinSelect.SetActive(false);
            SkinNoSelect.SetActive(true);

            // 從頭開始播放 skinAnimation
            animator.Play(stateName, 0, 0f);
            yield return null; // 等一幀讓 Animator 切換狀態

            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);

            // The loop ends when the state reaches normalized time 1 or the Animator leaves it. If
            // the state is not current after the first frame, the loop ends at once.
            while (info.IsName(stateName) && info.normalizedTime < 1f)
            {
                yield return null;
                info = animator.GetCurrentAnimatorStateInfo(0);
            }

            // Reapplies the remembered selection without a tween. While _isMoving is still set,
            // this only resets the scale.
            SelectCell(_isSelect, true);
            yield return new WaitForSeconds(CloseBlockDelaySeconds);
            // Raised after the 0.2 second pause; stopping the coroutine through OnDisable or
            // DoResetMoudle skips it.
            LobbyCharacterEvent.Trigger(LobbyCharacterEventType.CloseSetSkinBlock);
        }

        /// <summary>
        /// 移動動畫完成後呼叫。
        /// </summary>
        private void OnMovementComplete()
        {
        }
    }
}
